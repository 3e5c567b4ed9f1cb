using System;
using System.Threading;

namespace FendaRix.Stubs
{
    /// <summary>
    /// Starts the provider server stand-in on 127.0.0.1 at the port given as the first argument.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            ProviderServer server = new ProviderServer(args.Length > 0 ? int.Parse(args[0]) : 5080);
            server.Start();
            Console.WriteLine($"Provider server listening on {server.Address}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
