namespace DLib.Interfaces
{
    /// <summary>
    /// Interface struct - all versions of DColumns must have these members with the declared sematics
    /// </summary>
    public abstract class IDColumn
    {
    }
}
