// The start: does Unity's part (the frame loop, the scene table, input) and no more.
namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            System.Console.WriteLine("SRRW host");
            return 0;
        }
    }
}
