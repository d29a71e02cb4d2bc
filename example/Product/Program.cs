using System;

namespace ExampleProduct
{
    /// <summary>
    /// The product the example packages: greets and echoes its startup arguments.
    /// </summary>
    internal static class Program
    {
        public static void Main(string[] args)
        {
            Console.WriteLine("Hello from Example Product " + string.Join(" ", args));
        }
    }
}
