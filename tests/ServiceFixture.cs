/*
 * Shared fixture for the service test collection. It starts a server on a loopback port chosen by
 * FreePort, under a fresh temp root that holds its data and updates folders. It captures console
 * output in Output, so tests can read what the server prints. It also puts a stubs/msiexec folder
 * first on PATH and points MSIEXEC_INSTALLED at root/installed for the update tests. SignIn
 * returns a logged-in QApi, and Dispose stops the server and removes the root.
 */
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
    /// The stand-in service on a free loopback port, with its own data folder and no updates; the
    /// Windows Installer stand-in on PATH.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public Server Server { get; private set; }
        public string Host { get { return Server.Base; } }
        public string Root { get; private set; }
        public StringWriter Output { get; } = new StringWriter();

        public ServiceFixture()
        {
            int port = FreePort();
            Root = Path.Combine(Path.GetTempPath(), "quatrix-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            // Server and tests write from several threads, so the writer is synchronized. Tests
            // read values the server prints from it.
            Console.SetOut(TextWriter.Synchronized(Output));
            Server = new Server("127.0.0.1", port, Path.Combine(Root, "data"), Path.Combine(Root, "updates"));
            Server.Start();
            // The stubs folder is found by walking four levels up from the folder of the test
            // binaries.
            var msiexec = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "msiexec"));
            System.Environment.SetEnvironmentVariable("PATH", msiexec + Path.PathSeparator + System.Environment.GetEnvironmentVariable("PATH"));
            System.Environment.SetEnvironmentVariable("MSIEXEC_INSTALLED", Path.Combine(Root, "installed"));
        }

        public static int FreePort()
        {
            // Binding to port 0 makes the OS assign an unused port. The port is read back from the
            // endpoint before the probe releases it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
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
            try
            {
                // An IOException while deleting, for example a file still open, is swallowed so
                // disposal does not fail the run.
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }

    static class TextExtensions
    {
        public static string[] Lines(this StringWriter writer)
        {
            // Splits on \n and trims a trailing \r, so both kinds of line ending give the same
            // lines.
            return writer.ToString().Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        }
    }

    /// <summary>
    /// Test classes marked [Collection("service")] share one ServiceFixture instance, and per xUnit
    /// collections they do not run in parallel with each other.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
