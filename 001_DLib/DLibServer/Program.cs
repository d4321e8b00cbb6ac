namespace DLibServer
{
    internal static class Program
    {
        private static void Main()
        {
        }
    }
}
