using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using PDFMergeCli;
using Xunit;

namespace PDFMergeHelper.Tests
{
    // OCR and setting names against the stand-in AutoOCR server on a free loopback port; the merge's file types
    public class FcProTests : IDisposable
    {
        readonly HttpListener server;
        readonly string address;

        static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public FcProTests()
        {
            int port = FreePort();
            server = AutoOCRServer.Program.Start(port, new[] { "Searchable PDF", "Fast" });
            address = "http://127.0.0.1:" + port + "/";
        }

        public void Dispose()
        {
            server.Close();
        }

        FcPro Client(string addr)
        {
            return new FcPro { Address = addr, User = "user", Pw = "secret" };
        }

        [Fact]
        public void SettingsAreTheServicesOrEmptyWhenUnreachable()
        {
            Assert.Equal(new[] { "Searchable PDF", "Fast" }, Client(address).GetSettings());
            Assert.Empty(Client("http://127.0.0.1:" + FreePort() + "/").GetSettings());
        }

        [Fact]
        public void OcrWritesThePdfWithTheFirstSettingForAnUnknownOne()
        {
            string src = Path.GetTempFileName(), dst = src + ".ocr.pdf";
            File.WriteAllText(src, "%PDF-1.4 scanned page");
            FcPro ocr = Client(address);
            int events = 0;
            ocr.DoEvents += () => events++;

            Assert.Equal("", ocr.PerformOCR(src, dst, "No such setting"));
            Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(dst));
            Assert.True(events > 0);
        }

        [Fact]
        public void OcrReportsUnreachableServiceAndFailedJob()
        {
            string src = Path.GetTempFileName();
            File.WriteAllText(src, "not a pdf");
            Assert.Equal("Failed to connect the AutoOCR service", Client("http://127.0.0.1:" + FreePort() + "/").PerformOCR(src, src + ".pdf", "Fast"));
            Assert.Equal("OCR error: Failed", Client(address).PerformOCR(src, src + ".pdf", "Fast"));
            Assert.False(File.Exists(src + ".pdf"));
            File.WriteAllText(src, "%PDF-1.4 scanned page");
            Assert.NotEqual("", Client(address).PerformOCR(src, Path.Combine(src + ".missing", "out.pdf"), "Fast"));
        }

        [Fact]
        public void ExtensionsAreSortedLowerCaseWithPdf()
        {
            string[] exts = Client(address).GetExtensions();
            Assert.Contains(".pdf", exts);
            Assert.Equal(exts.Select(e => e.ToLowerInvariant()).OrderBy(e => e, StringComparer.Ordinal), exts);
            Assert.All(exts, e => Assert.StartsWith(".", e));
        }
    }
}
