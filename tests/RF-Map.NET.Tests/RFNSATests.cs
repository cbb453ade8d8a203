/*
 * Each test instance starts RFNSA.Server on a loopback port that FreePort found and gives it a
 * fixed key and secret. Uploads go to a fresh temp folder, and Dispose closes the listener. xUnit
 * builds a new instance for every test, so no two tests share a server. The tests call
 * RFNSAAPILogin and UploadRFIReport on RFMapReporting, parse the string each returns as JSON and
 * check what the server echoed back.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using RF_Map2.NET;
using Xunit;

namespace RF_Map2.NET.Tests
{
    /// <summary>
    /// Jobs 7 and 8 through RFMapReporting, against the RFNSA stand-in on a free loopback port
    /// </summary>
    public class RFNSATests : IDisposable
    {
        const string Key = "test-key", Secret = "test-secret";
        /// <summary>
        /// FreePort binds port 0 so the system picks an unused port, reads it and releases it
        /// before the server binds it.
        /// </summary>
        readonly string URL = "http://127.0.0.1:" + FreePort() + "/";
        /// <summary>
        /// Temp with an empty extension yields a bare unique path, and Server.Start creates that
        /// directory.
        /// </summary>
        readonly string Uploads = ReportTests.Temp("");
        readonly HttpListener Server;

        public RFNSATests()
        {
            Server = RFNSA.Server.Start(URL, Key, Secret, Uploads);
        }

        /// <summary>
        /// Closing the listener makes the accept loop's GetContextAsync throw, and the loop then
        /// returns.
        /// </summary>
        public void Dispose() => Server.Close();

        static int FreePort()
        {
            var Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Listener.Stop();
            return Port;
        }

        [Fact]
        public void RFNSAAPILogin_SendsASignedPostAndReturnsTheAnswer()
        {
            JObject Answer = JObject.Parse(new RFMapReporting().RFNSAAPILogin(Key, Secret, URL + "login"));
            Assert.Equal(Key, (string)Answer["api_key"]);
            // The server echoes X-TIMESTAMP as received, so the check expects Unix milliseconds
            // from within the last minute.
            Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (long)Answer["timestamp"], 0, 60000);
        }

        [Fact]
        public void UploadRFIReport_SendsThePdfAndItsFieldsAsASignedPut()
        {
            string Pdf = ReportTests.Temp(".pdf");
            // Eight bytes, including 0 and 255, so any text re-encoding on the way would change
            // the stored copy or the size of 8.
            File.WriteAllBytes(Pdf, new byte[] { 37, 80, 68, 70, 0, 255, 13, 10 });
            JObject Answer = JObject.Parse(new RFMapReporting().UploadRFIReport(Key, Secret, URL + "reports", Pdf, "12", "5.2", "NAD 7", "First issue"));

            Assert.Equal(File.ReadAllBytes(Pdf), File.ReadAllBytes(Path.Combine(Uploads, Path.GetFileName(Pdf))));
            // The arguments "12", "5.2", "NAD 7" and "First issue" must come back as
            // template_version, rfmap_version, nad_version and comment, in that order.
            Assert.Equal((Path.GetFileName(Pdf), 8, "12", "5.2", "NAD 7", "First issue"), ((string)Answer["file"], (int)Answer["size"],
                (string)Answer["template_version"], (string)Answer["rfmap_version"], (string)Answer["nad_version"], (string)Answer["comment"]));
        }

        [Fact]
        public void RFNSARequests_PassOnA401ForAWrongSecretAndThrowWhenNothingListens()
        {
            var Reporting = new RFMapReporting();
            // A wrong secret gets a 401 with a JSON error, and the login returns that body instead
            // of throwing. The server ignores the path, so the bare URL is enough.
            Assert.Equal("Invalid API key or signature", (string)JObject.Parse(Reporting.RFNSAAPILogin(Key, "wrong", URL))["error"]);
            // A second FreePort call gives a port with no listener, so the connection fails and
            // the exception reaches the caller.
            Assert.ThrowsAny<Exception>(() => Reporting.RFNSAAPILogin(Key, Secret, "http://127.0.0.1:" + FreePort() + "/"));
        }
    }
}
