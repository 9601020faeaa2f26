/*
 * Checks that HttpRestService turns each failure into null, a default value or false instead of
 * throwing. Every verb is called against a loopback port with no listener, and against a small
 * HttpListener that answers by path. The service is built in the constructor on a TempStore's
 * settings with a signed-in user. Dispose disposes the store after each test, since xUnit makes a
 * new instance per test.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Settings;
using dorvefen.services.rest;
using MvvmCross.Logging;
using Xunit;

namespace dorvefen.Tests.Services
{
    /// <summary>
    /// Port 9 on the loopback has no listener, so every call there fails at once.
    /// </summary>
    [Collection("Global")]
    public class HttpRestServiceTests : System.IDisposable
    {
        private const string Down = "http://127.0.0.1:9/api/Photos/1";

        private readonly TempStore temp = new TempStore();
        private readonly HttpRestService rest;

        public HttpRestServiceTests()
        {
            var settings = temp.NewSettings();
            // Gives the settings a current user before the service is built on them.
            settings.SetLoguedUser(new LoguedUserSettings { Id = 1, Login = "a", IDMSId = "x" });
            rest = new HttpRestService(settings, temp.Store, new MvxConsoleLog());
        }

        public void Dispose()
        {
            temp.Dispose();
        }

        [Fact]
        public async Task EveryVerbTurnsAnUnreachableServerIntoNullOrFalse()
        {
            // The file exists, so the upload fails on the connection, not on a missing file.
            File.WriteAllText(temp.Store.NativePath("p.jpg"), "photo");

            Assert.Null(await rest.Get<string>(Down, true, false));
            // For a value type the failure comes back as default(T), here 0.
            Assert.Equal(0, await rest.Get<int>(Down, false, false));
            Assert.Null(await rest.Post<string, List<int>>(Down, "d", true, false));
            Assert.Null(await rest.Put<string, string>(Down, "d", true, false));
            Assert.False(await rest.Delete(Down, true, false));
            Assert.Null(await rest.UploadFile<List<int>>(Down, temp.Store.NativePath("p.jpg"), false));
        }

        [Fact]
        public async Task AFailedDownloadLeavesTheOldFileAndABlankPathFails()
        {
            var path = temp.Store.NativePath("Site_1/Photos/p.jpg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "old");

            // The failed download must leave the existing file's content, "old", as it was.
            Assert.False(await rest.DownloadFile(Down, path, false));
            Assert.Equal("old", File.ReadAllText(path));
            // A whitespace-only target path also gives false.
            Assert.False(await rest.DownloadFile(Down, " ", false));
        }

        [Fact]
        public async Task ErrorStatusesAndUnreadableBodiesGiveDefaults()
        {
            File.WriteAllText(temp.Store.NativePath("p.jpg"), "photo");
            // Port 0 gets a free port from the OS; it is released at once so that HttpListener can
            // take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var prefix = $"http://127.0.0.1:{port}/";
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                // Background loop that answers each request by path: /missing gets 404, /bad gets
                // broken JSON, /blank gets a single space, and any other path gets [4,5] with 200.
                _ = Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        var context = await listener.GetContextAsync();
                        var path = context.Request.Url.AbsolutePath;
                        context.Response.StatusCode = path == "/missing" ? 404 : 200;
                        var body = Encoding.UTF8.GetBytes(path == "/bad" ? "{ not json" : path == "/blank" ? " " : "[4,5]");
                        await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                        context.Response.Close();
                    }
                });

                Assert.Equal(new List<int> { 4, 5 }, await rest.Get<List<int>>(prefix + "ok", true, false));
                // A 200 status with a body that will not parse as JSON, or a blank body, still
                // gives null.
                Assert.Null(await rest.Get<List<int>>(prefix + "bad", true, false));
                Assert.Null(await rest.Get<List<int>>(prefix + "blank", true, false));
                Assert.Null(await rest.Get<List<int>>(prefix + "missing", true, false));
                Assert.Null(await rest.Post<string, List<int>>(prefix + "bad", "d", true, false));
                Assert.Null(await rest.Post<string, List<int>>(prefix + "missing", "d", true, false));
                Assert.Null(await rest.Put<string, List<int>>(prefix + "missing", "d", true, false));
                Assert.Null(await rest.UploadFile<List<int>>(prefix + "missing", temp.Store.NativePath("p.jpg"), false));
                // Delete goes by status alone: true on 200 and false on 404.
                Assert.True(await rest.Delete(prefix + "ok", true, false));
                Assert.False(await rest.Delete(prefix + "missing", true, false));
                // Stopping ends the loop's IsListening condition before the listener is disposed.
                listener.Stop();
            }
        }
    }
}
