using System;
using System.Net;
using System.Net.Sockets;
using FendaRix.Stubs;
using Xunit;

namespace FendaRix.Tests
{
    /// <summary>
    /// Starts the provider server on a free port, routes the providers' hosts to it and installs
    /// the ProgID stand-in, as the example does. The tests share the invoice files beside
    /// FendaRix.dll, so they run in one collection, each with its own invoice numbers.
    /// </summary>
    public class ProviderFixture
    {
        /// <summary>
        /// Makes this run's invoice numbers and customer tokens its own.
        /// </summary>
        public static readonly string Run = DateTime.UtcNow.ToString("HHmmssfff");

        public ProviderServer Server { get; }

        public ProviderFixture()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Server = new ProviderServer(port);
            Server.Start();
            Route.Install(Server.Address);
            ProgIdActivation.Install();
        }
    }

    [CollectionDefinition("Providers")]
    public class ProvidersCollection : ICollectionFixture<ProviderFixture>
    {
    }
}
