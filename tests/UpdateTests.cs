/*
 * Update tests run QuatrixUpdate against a separate server whose updates folder they fill with msi
 * files, so checks against the shared server never see those packages. Fetch compares the newest
 * package with the add-in version, Download saves it, and Install is judged by a file appearing in
 * the MSIEXEC_INSTALLED folder. Dispose deletes the download. Each failing step throws
 * QuatrixUpdateException with its own code, and Answer drives Fetch against a one-shot
 * HttpListener to get the code for each malformed reply.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using QuatrixServer;
using Welrovan.Environment;
using Welrovan.Environment.Update;
using Welrovan.Quatrix;
using Xunit;

namespace Welrovan.Tests
{
    [Collection("service")]
    public class UpdateTests
    {
        /// <summary>
        /// A service of their own, so that no package they put up is offered to the add-in's
        /// background check in the other tests.
        /// </summary>
        static Server updateService;
        readonly ServiceFixture service;
        readonly string updates;
        readonly ProductInfo addIn = new ProductInfo(typeof(QOP10NF40.ThisAddIn).Assembly);

        public UpdateTests(ServiceFixture service)
        {
            this.service = service;
            updates = Path.Combine(service.Root, "own-updates");
            // The server field is static, so the first test instance starts it and later instances
            // reuse it. The updates folder is emptied before every test.
            if (updateService == null)
            {
                updateService = new Server("127.0.0.1", ServiceFixture.FreePort(), Path.Combine(service.Root, "own-data"), updates);
                updateService.Start();
            }
            Directory.CreateDirectory(updates);
            foreach (var file in Directory.GetFiles(updates))
                File.Delete(file);
        }

        class Service : IQuatrixRequest
        {
            public string Referer { get; set; }
        }

        QuatrixUpdate Update(string referer = null)
        {
            // The Referer of the request object is the base address the update path is requested
            // from. It defaults to the separate server.
            return new QuatrixUpdate(new Service { Referer = referer ?? updateService.Base }, addIn, "/api/app/update/outlookplugin");
        }

        [Fact]
        public void NewerPackageIsFetchedDownloadedAndInstalled()
        {
            var update = Update();
            // With no package, Fetch returns false and the state is UpToDate. A 1.0.0 package
            // matches the add-in version, so it is not newer; 1.2.3 is.
            Assert.False(update.Fetch());
            Assert.Equal(UpdateStates.UpToDate, update.State);
            File.WriteAllText(Path.Combine(updates, "QOP10NF40-1.0.0.msi"), "same");
            File.WriteAllText(Path.Combine(updates, "QOP10NF40-1.2.3.msi"), "package 1.2.3");
            Assert.True(update.Fetch());
            Assert.Equal(UpdateStates.UpdateAvailable, update.State);
            Assert.Equal(new Version(1, 2, 3), update.ServerVersion);
            update.Download();
            Assert.Equal("package 1.2.3", File.ReadAllText(update.MsiPackege));
            update.Install();
            Assert.Equal(UpdateStates.Updated, update.State);
            Assert.Single(Directory.GetFiles(Path.Combine(service.Root, "installed")));
            update.Dispose();
            Assert.False(File.Exists(update.MsiPackege));
        }

        [Fact]
        public void EachFailingStepHasItsOwnCode()
        {
            var update = Update();
            // Download before any successful Fetch gives 0x4008, and Install before Download gives
            // 0x4006. An empty 2.0.0 package downloads, but installing it fails with 0x4007 and
            // leaves the state at Error.
            Assert.Equal(0x4008, Assert.Throws<QuatrixUpdateException>(() => update.Download()).Code);
            Assert.Equal(0x4006, Assert.Throws<QuatrixUpdateException>(() => update.Install()).Code);
            File.WriteAllText(Path.Combine(updates, "QOP10NF40-2.0.0.msi"), string.Empty);
            Assert.True(update.Fetch());
            update.Download();
            Assert.Equal(0x4007, Assert.Throws<QuatrixUpdateException>(() => update.Install()).Code);
            Assert.Equal(UpdateStates.Error, update.State);

            // Fetch codes by reply: status 204 gives 0x4000, an empty 200 body 0x4002, JSON
            // without url 0x4003, a url that is not absolute 0x4004, and a file name with no
            // version 0x4005.
            Assert.Equal(0x4000, Answer(204, string.Empty));
            Assert.Equal(0x4002, Answer(200, string.Empty));
            Assert.Equal(0x4003, Answer(200, "{\"link\":\"http://host/a-1.0.1.msi\"}"));
            Assert.Equal(0x4004, Answer(200, "{\"url\":\"a-1.0.1.msi\"}"));
            Assert.Equal(0x4005, Answer(200, "{\"url\":\"http://host/latest.msi\"}"));
        }

        /// <summary>
        /// Fetches from a one-shot server giving this answer; returns the error code.
        /// </summary>
        int Answer(int status, string body)
        {
            var listener = new HttpListener();
            var prefix = "http://127.0.0.1:" + ServiceFixture.FreePort();
            listener.Prefixes.Add(prefix + "/");
            listener.Start();
            new Thread(() =>
            {
                // Serves exactly one request. The listener is closed in finally once Fetch has
                // thrown.
                var context = listener.GetContext();
                context.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }).Start();
            try
            {
                var update = Update(prefix);
                var code = Assert.Throws<QuatrixUpdateException>(() => update.Fetch()).Code;
                Assert.Equal(UpdateStates.Error, update.State);
                return code;
            }
            finally
            {
                listener.Close();
            }
        }
    }
}
