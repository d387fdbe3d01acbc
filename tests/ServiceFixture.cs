using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using QuatrixServer;
using Welrovan.Quatrix;
using Xunit;

namespace Welrovan.Tests
{
    /// <summary>
    /// The stand-in service on a free loopback port, with its own data and updates folders.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public Server Server { get; private set; }
        public string Host { get { return Server.Base; } }
        public string Updates { get; private set; }
        public string Root { get; private set; }
        public StringWriter Output { get; } = new StringWriter();

        public ServiceFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = Path.Combine(Path.GetTempPath(), "quatrix-tests-" + port);
            Updates = Path.Combine(Root, "updates");
            Directory.CreateDirectory(Updates);
            Console.SetOut(TextWriter.Synchronized(Output));
            Server = new Server("127.0.0.1", port, Path.Combine(Root, "data"), Updates);
            Server.Start();
        }

        public QApi SignIn(string email = "user@example.com")
        {
            var api = new QApi(Host) { Email = email, Password = "secret" };
            Assert.True(api.Login());
            return api;
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    static class TextExtensions
    {
        public static string[] Lines(this StringWriter writer)
        {
            return writer.ToString().Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
