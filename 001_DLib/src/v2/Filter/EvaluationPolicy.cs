/*
 * Three members with implicit values 0, 1 and 2, in declaration order.
 */
namespace DLib.v2.Filter
{
    public enum EvaluationPolicy
    {
        Reevaluate,
        EvaluateOnce,
        Isolated
    }
}
