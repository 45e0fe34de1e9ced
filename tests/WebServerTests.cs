/*
 * Runs the web server once per test process on a free loopback port and sends it raw HTTP
 * requests. A GET request renders each marker in a page through CDPP's OnBaliseFound handlers, and
 * a POST request first raises OnPostRequest with the decoded form fields. Each test writes a page
 * with two markers into its own folder under /FlashDisk/www and removes the folder afterwards.
 * Handlers are added and removed inside try/finally, so one test's handler never runs during
 * another test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using FenvoVik;
using Xunit;

namespace Tests
{
    public class WebServerTests : IDisposable
    {
        const string Dir = "/FlashDisk/www/WebServerTests/";
        /// <summary>
        /// Static, so only the first test instance starts the server and every later test reuses
        /// it.
        /// </summary>
        static bool started;

        public WebServerTests()
        {
            if (!started)
            {
                // A free port, so the tests do not meet a controller running on port 80.
                TcpListener free = new TcpListener(IPAddress.Loopback, 0);
                // Briefly binds port 0 to learn a free port, then releases it for the web server
                // to take.
                free.Start();
                WebServer.Port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                new WebServer().Activate();
                started = true;
            }
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Dir + "page.html", "<p><!--#DALI1_STATUT_ADR05--> | <!--#TEXT_LVL2_some text--></p>");
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }

        static string Ask(string request)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", WebServer.Port))
            {
                byte[] bytes = Encoding.ASCII.GetBytes(request);
                client.GetStream().Write(bytes, 0, bytes.Length);
                // ReadToEnd returns once the server closes the connection, so the whole response
                // comes back in one string.
                return new StreamReader(client.GetStream()).ReadToEnd();
            }
        }

        [Fact]
        public void GetRendersEachMarkerThroughCdpp()
        {
            List<string> ids = new List<string>();
            CustomDynamicPagesProcessor.OnBaliseFoundEventHandler handler = (s, e) =>
            {
                ids.Add(e.BaliseId);
                // A null marker text renders as nothing, so the TEXT marker disappears from the
                // page while the other becomes <b>OK</b>.
                e.BaliseText = e.BaliseId == "DALI1_STATUT_ADR05" ? "<b>OK</b>" : null;
            };
            WebServer.CDPP.OnBaliseFound += handler;
            try
            {
                string answer = Ask("GET /WebServerTests/page.html HTTP/1.1\r\nHost: modulo\r\n\r\n");
                Assert.StartsWith("HTTP/1.1 200 OK\r\nContent-Type: text/html", answer);
                Assert.EndsWith("\r\n\r\n<p><b>OK</b> | </p>", answer);
                // Markers are reported in the order they appear in the page, each one once.
                Assert.Equal(new[] { "DALI1_STATUT_ADR05", "TEXT_LVL2_some text" }, ids);
            }
            finally
            {
                WebServer.CDPP.OnBaliseFound -= handler;
            }
        }

        [Fact]
        public void PostRaisesOnPostRequestThenAnswersThePostedPage()
        {
            OnPostRequestEventArgs posted = null;
            CustomDynamicPagesProcessor.OnPostRequestEventHandler handler = (s, e) => posted = e;
            WebServer.CDPP.OnPostRequest += handler;
            try
            {
                string body = "DALI1_ADRCHANGE_05=a+b%26c&RUN=1";
                string answer = Ask("POST /WebServerTests/page.html HTTP/1.1\r\nHost: modulo\r\nContent-Type: application/x-www-form-urlencoded\r\n"
                    + "Content-Length: " + body.Length + "\r\n\r\n" + body);
                Assert.StartsWith("HTTP/1.1 200 OK", answer);
                // In this test no marker handler is attached, so both markers render empty in the
                // returned page.
                Assert.EndsWith("<p> | </p>", answer);
                // Form decoding turns + into a space and %26 into &.
                Assert.Equal("a b&c", posted.RequestParams["DALI1_ADRCHANGE_05"]);
                Assert.Equal("1", posted.RequestParams["RUN"]);
                // RequestContent keeps the body exactly as sent, before decoding.
                Assert.Equal(body, posted.HttpWebRequest.RequestUri.RequestContent);
            }
            finally
            {
                WebServer.CDPP.OnPostRequest -= handler;
            }
        }

        [Fact]
        public void MissingFileGives404()
        {
            Assert.StartsWith("HTTP/1.1 404 Not Found", Ask("GET /WebServerTests/none.html HTTP/1.1\r\nHost: modulo\r\n\r\n"));
        }

        [Fact]
        public void CustomUriSplitsHostDirAndFile()
        {
            Request request = new Request();
            request.Headers["url"] = "/v1.2/docs/a.html?x=1";
            CustomUri uri = new CustomUri(request);
            Assert.Equal("/v1.2/docs/a.html?x=1", uri.AbsolutePath);
            // Dir drops the leading slash and the file name; File is the last segment of the path
            // without the query string.
            Assert.Equal("v1.2/docs", uri.Dir);
            Assert.Equal("a.html", uri.File);
            request.Headers["host"] = "modulo:8080";
            request.Headers["url"] = null;
            uri = new CustomUri(request);
            // Host and Port are split at the colon; a null url gives an AbsolutePath of "/".
            Assert.Equal("modulo", uri.Host);
            Assert.Equal("8080", uri.Port);
            Assert.Equal("/", uri.AbsolutePath);
        }
    }
}
