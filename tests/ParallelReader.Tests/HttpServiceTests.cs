/*
 * Tests HttpService on the fixed port 5000. A served folder answers with HTML and directory
 * listings, Stop ends serving, a second ServeFiles replaces the first folder, and a taken port
 * makes ServeFiles throw. All the tests share the port, and xUnit runs the tests of one class one
 * after another. Each test stops the service in finally so the port is free for the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ParallelReader.Tests
{
    public class HttpServiceTests
    {
        static async Task<HttpResponseMessage> Get(HttpClient client, string path)
        {
            // The host starts in the background; a few tries give it time.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // Up to 50 failed connections, 100 ms apart, are retried for about five
                    // seconds; the 51st failure is no longer caught and ends the test.
                    return await client.GetAsync("http://localhost:5000/" + path);
                }
                catch (HttpRequestException) when (attempt < 50)
                {
                    await Task.Delay(100);
                }
            }
        }

        [Fact]
        public async Task ServesTheFolderUntilStopped()
        {
            using var folder = new Folder();
            File.WriteAllText(Path.Combine(folder.Directory.FullName, "Zdroj.html"), "<p>stránka</p>");
            folder.Directory.CreateSubdirectory("verze").Create();
            File.WriteAllText(Path.Combine(folder.Directory.FullName, "verze", "a.xml"), "<body/>");
            using var client = new HttpClient();
            var service = new HttpService();

            service.ServeFiles(folder.Directory.FullName);
            try
            {
                var page = await Get(client, "Zdroj.html");
                // The page is served as UTF-8 HTML, so its accented text comes back unchanged.
                Assert.Equal("text/html; charset=UTF-8", page.Content.Headers.GetValues("Content-Type").Single());
                Assert.Equal("<p>stránka</p>", await page.Content.ReadAsStringAsync());
                // A path ending in / asks for the folder listing, which names the file inside.
                var listing = await Get(client, "verze/");
                Assert.True(listing.IsSuccessStatusCode);
                Assert.Contains("a.xml", await listing.Content.ReadAsStringAsync());
            }
            finally
            {
                service.Stop();
            }

            var stopped = false;
            // After Stop, the test polls until a request fails; a request that still succeeds
            // leaves stopped false, and the loop tries again, up to 50 times.
            for (int attempt = 0; attempt < 50 && !stopped; attempt++)
            {
                await Task.Delay(100);
                try
                {
                    await client.GetAsync("http://localhost:5000/Zdroj.html");
                }
                catch (HttpRequestException)
                {
                    stopped = true;
                }
            }
            Assert.True(stopped);
        }

        [Fact]
        public async Task ServingAnotherFolderReplacesTheFirst()
        {
            using var first = new Folder();
            using var second = new Folder();
            File.WriteAllText(Path.Combine(second.Directory.FullName, "Druhy.html"), "druhá");
            using var client = new HttpClient();
            var service = new HttpService();

            service.ServeFiles(first.Directory.FullName);
            try
            {
                // Calling ServeFiles again while serving must switch folders, not fail on the busy
                // port.
                service.ServeFiles(second.Directory.FullName);
                Assert.Equal("druhá", await (await Get(client, "Druhy.html")).Content.ReadAsStringAsync());
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void ServeFilesFailsWhenThePortIsTaken()
        {
            using var folder = new Folder();
            // Holding port 5000 with a plain listener makes ServeFiles fail with an IOException or
            // a subclass of it.
            var listener = new TcpListener(IPAddress.Loopback, 5000);
            listener.Start();
            var service = new HttpService();
            try
            {
                Assert.ThrowsAny<IOException>(() => service.ServeFiles(folder.Directory.FullName));
            }
            finally
            {
                service.Stop();
                listener.Stop();
            }
        }
    }
}
