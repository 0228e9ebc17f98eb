/*
 * Tests NetHelper's static members against LocalServer, an HttpListener on a free loopback port. A
 * background thread counts each request and writes back whatever the handler returns. The test
 * class saves csurl and FastDomain when it is made and restores them in Dispose, because each test
 * rewrites these statics. The cases cover choosing and keeping a mirror, the address table,
 * charset and gzip decoding, failure text, the banner list, update versions and local IPv4
 * addresses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SELDABEX.Tests
{
    // A small HTTP server on 127.0.0.1 that answers each request with the bytes handle gives.
    class LocalServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        public int Hits;

        public LocalServer(Func<HttpListenerRequest, HttpListenerResponse, byte[]> handle)
        {
            Url = "http://127.0.0.1:" + FreePort();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    // GetContext throws once Dispose closes the listener, and that ends the
                    // thread.
                    try { c = listener.GetContext(); } catch { return; }
                    // Interlocked is used because the test thread reads Hits while this thread
                    // raises it.
                    Interlocked.Increment(ref Hits);
                    byte[] body = handle(c.Request, c.Response);
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Binding port 0 makes the system pick a free port, and stopping the listener frees it
        /// again. The caller then either serves on that port or uses it as an address that nothing
        /// answers.
        /// </summary>
        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    public class NetHelperTests : IDisposable
    {
        readonly List<string> savedCsurl = new List<string>(NetHelper.csurl);
        readonly string savedFastDomain = NetHelper.FastDomain;

        public void Dispose()
        {
            NetHelper.csurl.Clear();
            NetHelper.csurl.AddRange(savedCsurl);
            NetHelper.FastDomain = savedFastDomain;
        }

        /// <summary>
        /// The declared charset in Content-Type is what lets the client decode the body, and the
        /// body is encoded with that same charset.
        /// </summary>
        static byte[] Text(HttpListenerResponse r, string text, string charset)
        {
            r.ContentType = "text/plain; charset=" + charset;
            return Encoding.GetEncoding(charset).GetBytes(text);
        }

        [Fact]
        public void FastestMirrorIsTheOneThatAnswersTheMarkerAndIsKept()
        {
            using (LocalServer mirror = new LocalServer((q, r) => Text(r, "ok 111111111", "utf-8")))
            {
                NetHelper.FastDomain = "";
                NetHelper.csurl.Clear();
                NetHelper.csurl.Add("http://localhost:" + LocalServer.FreePort() + "/ht.txt");
                NetHelper.csurl.Add(mirror.Url + "/ht.txt");
                Assert.Equal("http://127.0.0.1", NetHelper.get_FastUrl());
                int hits = mirror.Hits;
                // The second call leaves Hits unchanged, so the chosen domain is expected to be
                // kept rather than measured again.
                Assert.Equal("http://127.0.0.1", NetHelper.get_FastUrl());
                Assert.Equal(hits, mirror.Hits);
            }
        }

        [Fact]
        public void UrlTableGivesFixedAddressesAndPathsAfterFastDomain()
        {
            // Login and update addresses are expected to follow FastDomain, while the registration
            // and home addresses stay fixed and url_Exe is empty.
            NetHelper.FastDomain = "http://127.0.0.1:8080";
            Assert.Equal("http://hy.sitetools.example/jingtaihuiyuan/login.php", NetHelper.url_Reg);
            Assert.Equal("http://www.sitetools.example/", NetHelper.url_home);
            Assert.Equal("http://127.0.0.1:8080/jingtaihuiyuan/login.php", NetHelper.url_Login);
            Assert.Equal("http://127.0.0.1:8080/exegengxin/gxcx2018.7.4/gx.html", NetHelper.UpdateUriAddress);
            Assert.Equal("", NetHelper.url_Exe);
        }

        [Fact]
        public void FetchAndPostDecodeTheDeclaredCharsetAndGzip()
        {
            using (LocalServer web = new LocalServer((q, r) =>
            {
                if (q.Url.AbsolutePath == "/gb") return Text(r, "网站错误", "gb2312");
                if (q.Url.AbsolutePath == "/utf8") return Text(r, "网站错误", "utf-8");
                if (q.Url.AbsolutePath == "/gzip")
                {
                    MemoryStream m = new MemoryStream();
                    // Text also sets Content-Type. The UTF-8 bytes of its two characters number 2
                    // × 3 = 6, which is the count written. Disposing the GZipStream before ToArray
                    // writes the gzip trailer.
                    using (GZipStream g = new GZipStream(m, CompressionMode.Compress)) g.Write(Text(r, "压缩", "utf-8"), 0, 6);
                    r.AddHeader("Content-Encoding", "gzip");
                    return m.ToArray();
                }
                r.ContentType = "text/plain; charset=gb2312";
                // Any other path echoes the posted bytes labelled gb2312, so the assert holds only
                // when PostText's encoded body reads back as the same text in gb2312.
                return new BinaryReader(q.InputStream).ReadBytes((int)q.ContentLength64);
            }))
            {
                Assert.Equal("网站错误", NetHelper.FetchText(web.Url + "/gb"));
                Assert.Equal("网站错误", NetHelper.FetchText(web.Url + "/utf8"));
                Assert.Equal("压缩", NetHelper.FetchText(web.Url + "/gzip"));
                Assert.Equal("name=服务&v=1", NetHelper.PostText(web.Url + "/post", "name=服务&v=1"));
            }
        }

        [Fact]
        public void FailuresComeBackAsText()
        {
            // A 404 reply, and below it a port with no listener, must both come back as text
            // starting with 异常: rather than as an exception.
            using (LocalServer web = new LocalServer((q, r) => { r.StatusCode = 404; return new byte[0]; }))
            {
                Assert.StartsWith("异常:", NetHelper.FetchText(web.Url + "/none"));
                Assert.StartsWith("异常:", NetHelper.PostText("http://127.0.0.1:" + LocalServer.FreePort() + "/", "a=1"));
            }
        }

        [Fact]
        public void ImageListHoldsEachBannerThatLoads()
        {
            MemoryStream png = new MemoryStream();
            using (Bitmap b = new Bitmap(3, 2)) b.Save(png, ImageFormat.Png);
            // web is declared first so that the handler can read web.Url. The handler runs only
            // for requests, which start after the constructor has returned and web is set.
            LocalServer web = null;
            using (web = new LocalServer((q, r) =>
            {
                if (q.Url.AbsolutePath == "/exebangzhu/yczmgg.txt")
                    return Text(r, "a\r\n" + web.Url + "/a.png\r\nb\r\n" + web.Url + "/b.png\r\nc\r\n" + web.Url + "/c.png\r\n", "utf-8");
                // b.png answers 404, so only a and c are expected in the list, each as the 3×2 PNG
                // above.
                if (q.Url.AbsolutePath == "/b.png") r.StatusCode = 404;
                return q.Url.AbsolutePath == "/b.png" ? new byte[0] : png.ToArray();
            }))
            {
                NetHelper.FastDomain = web.Url;
                List<Dictionary<string, Image>> list = NetHelper.get_Image_List();
                Assert.Equal(new[] { "a", "c" }, list.Select(d => d.Keys.Single()).OrderBy(k => k));
                Assert.All(list, d => Assert.Equal(3, d.Values.Single().Width));
            }
        }

        [Fact]
        public void UpdateVersionComesFromTheAppsLine()
        {
            // Each line of gx.html reads name,version,url, and other paths answer with an empty
            // body.
            using (LocalServer web = new LocalServer((q, r) =>
                Text(r, q.Url.AbsolutePath == "/exegengxin/gxcx2018.7.4/gx.html" ? "Other,1.0,u0\r\nSolteFen,2.3,http://up.example/s.zip\r\n" : "", "utf-8")))
            {
                NetHelper.FastDomain = web.Url;
                string upUrl = "";
                Assert.Equal("2.3", NetHelper.GetWebAppVersion("SolteFen", ref upUrl));
                Assert.Equal("http://up.example/s.zip", upUrl);
                // An app with no line is expected to give an empty version.
                Assert.Equal("", NetHelper.GetWebAppVersion("Missing", ref upUrl));
            }
        }

        [Fact]
        public void LocalIpsAreThisMachinesIPv4Addresses()
        {
            List<string> ips = NetHelper.LocalIpS;
            Assert.NotEmpty(ips);
            Assert.All(ips, ip => Assert.Equal(AddressFamily.InterNetwork, IPAddress.Parse(ip).AddressFamily));
        }
    }
}
