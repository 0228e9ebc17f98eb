/*
 * Picks the fastest of several mirror hosts by racing GET requests against each test URL on
 * separate background threads, then keeps the winner's scheme and host in FastDomain. Relative
 * entries from the built-in URL table are later prefixed with FastDomain. TestResult and
 * get_FastUrl share FastDomain and the IsTesting flag, so a caller that arrives during a race
 * waits for its result instead of starting another. FetchText and PostText never throw: they
 * return the response body, or text starting with "异常:" on any failure, so callers check the
 * content. get_Image_List and GetWebAppVersion build on these to load banner images and read
 * version lines.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Net;
using System.IO;
using System.Drawing;
using System.IO.Compression;
using System.Text;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Threading;

namespace SELDABEX
{
    public class NetHelper
    {
        public const string ConnectionError = "^connectError^";
        /// <summary>
        /// Fills csurl with the default test URLs. get_FastUrl calls this only when csurl is empty,
        /// so URLs a caller adds beforehand take the place of these.
        /// </summary>
        protected static void AddDefaultTestUrl() 
        {
            csurl.Add("https://denglu1.mirrorhost.example/jingtaihuiyuan/ht.txt");
            csurl.Add("https://denglu2.mirrorhost.example/jingtaihuiyuan/ht.txt");
            csurl.Add("https://denglu3.mirrorhost.example/jingtaihuiyuan/ht.txt");
            csurl.Add("https://denglu4.mirrorhost.example/jingtaihuiyuan/ht.txt");
        }
        /// <summary>
        /// Name-to-URL table that LoadUrl fills once. The first occurrence of a key wins, so the
        /// repeated UpdateUriAddress line in GetString has no effect.
        /// </summary>
        static Dictionary<string, string> urlList = new Dictionary<string, string>();
        /// <summary>
        /// Separator between key and value in each GetString line.
        /// </summary>
        static string Split_str = "=";
        /// <summary>
        /// Test URLs raced by TestResult when no list is passed. It is public so callers can fill
        /// it before the first get_FastUrl.
        /// </summary>
        public static List<string> csurl = new List<string>();

        /// <summary>
        /// True while a race runs. A second TestResult call that sees it waits, up to 15 polls of
        /// 300 ms (about 4.5 s), for FastDomain rather than starting new threads.
        /// </summary>
        public static bool IsTesting = false;
        static object TestingLock = new object();
        public static string FastDomain = "";

        /// <summary>
        /// url_Reg and url_home return table values unchanged. url_Login and UpdateUriAddress are
        /// relative paths prefixed with FastDomain, so they only form full addresses after a race
        /// has set it. A key missing from the table returns an empty string.
        /// </summary>
        public static   string url_Reg => GetUrl("url_Reg", false);
        public static string url_home => GetUrl("url_home", false);
        public static string url_Exe => GetUrl("url_Exe", false);
        public static string url_Login => GetUrl("url_Login", true);
        public static string UpdateUriAddress => GetUrl("UpdateUriAddress", true);

        static string GetUrl(string Name, bool useFastDomain = true)
        {
            if (urlList.Count < 1) LoadUrl();
            if (urlList.ContainsKey(Name) && urlList[Name] != null)
            {
                if (useFastDomain) return FastDomain + urlList[Name];
                else return urlList[Name];
            }
            else return "";
        }
        /// <summary>
        /// Builds the table as CRLF-separated "key=value" lines for LoadUrl to parse.
        /// </summary>
        static string GetString()
        {
            string urlString = "url_Reg" + Split_str + "http://hy.sitetools.example/jingtaihuiyuan/login.php";
            urlString += "\r\nurl_home" + Split_str + "http://www.sitetools.example/";
            urlString += "\r\nurl_Login" + Split_str + "/jingtaihuiyuan/login.php";
            urlString += "\r\nUpdateUriAddress" + Split_str + "/exegengxin/gxcx2018.7.4/gx.html";
            urlString += "\r\nUpdateUriAddress" + Split_str + "/exegengxin/gxcx2018.7.4/gx.html";
            urlString += "\r\nUpdateUriDefault" + Split_str + "https://denglu1.mirrorhost.example";

            return urlString;
        }

        public static void LoadUrl()
        {
            string urlString = GetString();
            // The split is on the single characters CR and LF, and the empty pieces between them
            // are dropped, so each CRLF yields one line.
            string[] surlS = urlString.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            foreach (string s in surlS)
            {
                // The split happens at every '=', and only parts[0] and parts[1] are kept, so a
                // value containing '=' would be cut at that point.
                string[] parts = s.Split(Split_str.ToCharArray());
                // A line with no '=' cannot form a pair and is skipped.
                if (parts.Length < 2)
                {
                    continue;
                }
                if (!urlList.ContainsKey(parts[0])) urlList.Add(parts[0], parts[1]);
            }
        }
      
        /// <summary>
        /// Races every URL in csurla (csurl by default) and returns FastDomain. A reply counts only
        /// if its body contains tz, which defaults to "111111111". When a race is already running,
        /// the method only waits, and may return an empty string.
        /// </summary>
        public static string TestResult(List<string> csurla = null,string tz="")
        {
            if (tz == "")
            {
                tz = "111111111";
            }
            if (csurla == null)
            {
                csurla = csurl;
            }
            // Best time so far in milliseconds. It starts at int.MaxValue, so the first matching
            // reply always beats it.
            double bestMs = int.MaxValue;
            // The first URL whose reply matched. The wait loop below ends as soon as it is set.
            string firstUrl = "";
            int polls = 0;
            // Reads and sets the flag in one step, so that of two callers arriving together only
            // one runs the race and the other takes the waiting branch.
            bool running;
            lock (TestingLock) { running = IsTesting; IsTesting = true; }
            if (running)
            {
                // Polls at most 15 times, 300 ms apart, and stops early once the running race sets
                // FastDomain.
                while (FastDomain == "" && polls < 15)
                {
                    polls++;
                    Thread.Sleep(300);
                }
                Console.WriteLine(FastDomain);
                return FastDomain;
            }
            else
            {
                // Number of probe threads not yet finished. Each thread decrements it on the way
                // out, whether it matched, gave up or threw.
                int probesLeft = 0;
                try
                {
                    foreach (string urlf in csurla)
                    {
                        Interlocked.Increment(ref probesLeft);
                        // Starts one background thread per URL. The URL is passed as the thread
                        // argument url, so each lambda works on its own address even though the
                        // loop variable changes.
                        Thread probe = new Thread(new ParameterizedThreadStart
                        ((url) =>
                        {
                            int n = 0;
                            try
                            {
                                // Retries a reply that does not match. With n counting attempts, n
                                // = 1, 2 and 3 continue and the fourth attempt breaks, so each URL
                                // gets at most four GETs.
                                while (true)
                                {
                                    n++;
                                    // A new stopwatch is created on each attempt, so only the
                                    // request that matched is timed.
                                    System.Diagnostics.Stopwatch stopw = new System.Diagnostics.Stopwatch();
                                    stopw.Start();
                                    // FetchText reports failures as "异常:" text. That text does not
                                    // contain tz, so a failure counts as a missed attempt rather
                                    // than ending the thread.
                                    string str = FetchText( url.ToString());
                                    Console.WriteLine(str);
                                    if (str.Contains(tz))
                                    {
                                        stopw.Stop();
                                        double elapsedMs = stopw.Elapsed.TotalMilliseconds;//  已执行的总时间
                                        // The first thread to match sets firstUrl, bestMs and
                                        // FastDomain. A later, faster match only updates bestMs and
                                        // FastDomain and leaves firstUrl unchanged.
                                        if (firstUrl == "")
                                        {
                                            if (bestMs > elapsedMs)
                                            {
                                                bestMs = elapsedMs;
                                            }
                                            firstUrl = url.ToString();
                                            Uri uri = new Uri(url.ToString());
                                            FastDomain = uri.Scheme + "://" + uri.Host;
                                            Console.WriteLine(FastDomain + "=" + bestMs.ToString());
                                            Console.WriteLine("");
                                        }
                                        else
                                        {
                                            if (bestMs > elapsedMs)
                                            {
                                                bestMs = elapsedMs;
                                                Uri uri = new Uri(url.ToString());
                                                FastDomain = uri.Scheme + "://" + uri.Host;
                                                Console.WriteLine(url.ToString());
                                                Console.WriteLine("");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A miss goes back round the loop until the fourth
                                        // attempt, then falls through to the break.
                                        if (n < 4) continue;
                                    }
                                    break;
                                }
                            }
                            catch
                            { }
                            // Reached after a match, after four misses, or after an exception, so
                            // the wait loop below can count down in every case.
                            Interlocked.Decrement(ref probesLeft);
                        }
                        ));
                        // Background threads do not keep the process alive if it exits during a
                        // race.
                        probe.IsBackground = true;
                        probe.Start(urlf);
                    }
                }
                catch { }
                int waits = 0;
                // Sleeps at most nine times at 300 ms (2.7 s): on the tenth pass waits reaches
                // 10 and the loop breaks. It also stops early once a URL has matched or every
                // probe has finished.
                while (probesLeft > 0 && firstUrl == "")
                {
                    waits++;
                    if (waits < 10)
                    {
                        Thread.Sleep(300);
                    }
                    else 
                    { 
                        break; 
                    }
                }

                // Resets FastDomain to the host of firstUrl, the first URL that matched. Probe
                // threads still running after this point can still replace it.
                if (firstUrl != "")
                {
                    try
                    {
                        Uri uri = new Uri(firstUrl);
                        FastDomain = uri.Scheme + "://" + uri.Host;
                    }
                    catch { }
                }
                // Clears the flag so that the next call runs a new race instead of waiting.
                IsTesting = false;
                return FastDomain;
            
            }
        }
        /// <summary>
        /// Returns the fastest host and races only when none is known. With any control above 1, a
        /// non-empty FastDomain is returned on the first pass without a new request. An empty one
        /// triggers a single race whose result, possibly empty, is returned. control 1 always
        /// forces a race, values below 1 are raised to 1, and any exception gives "".
        /// </summary>
        public static string get_FastUrl(int control = 10)
        {
            if (control < 1) { control = 1; }
            try
            {
                // Adds the default test URLs only when no test URLs are present.
                if (csurl.Count < 1) AddDefaultTestUrl();
                int n = 0;
                string domain;
                while (true)
                {
                    n++;
                    domain = FastDomain;
                    if (control == 1 || domain == "")
                    {
                        TestResult(csurl);
                        return FastDomain;
                    }
                    if (domain != "" || n >= control)
                    {
                        break;
                    }
                    TestResult(csurl);
                    Thread.Sleep(500);

                }
                return domain;
            }
            catch
            {
                return "";
            }

        }

        /// <summary>
        /// 采用GET方式获取地址内容
        /// </summary>
        /// <param name="baseUri">连接地址</param>
        /// <returns></returns>
        public static string FetchText(string baseUri)
        {
            // Sends a GET with a 30 s connect timeout, a 180 s read/write timeout and no proxy,
            // and returns the body as text. The charset the response declares selects the decoder.
            // On any exception the method returns "异常:" followed by the message instead of
            // throwing.
            HttpWebRequest Request = null;
            try
            {
                // ServicePointManager is process-wide: the connection limit here and the TLS and
                // certificate settings below apply to every later request in the application, not
                // only this one.
                ServicePointManager.DefaultConnectionLimit = int.MaxValue;
                string characterSet = "";
                Request = WebRequest.Create(baseUri) as HttpWebRequest;
                Request.Headers.Set("Accept-Language", "zh-cn");
                Request.Headers.Set("Accept-Encoding", "gzip");
                Request.Accept = "text/html,application/xhtml+xml,application/xml;application/json, text/javascript, */*; q=0.01";
                Request.ServicePoint.ConnectionLimit = 65536;
                Request.ServicePoint.Expect100Continue = false;
                Request.ProtocolVersion = HttpVersion.Version11;
                Request.Timeout = 30000;
                // The read/write timeout is six times the connect timeout: 180 000 ms.
                Request.ReadWriteTimeout = 30000 * 6;
                Request.Method = "GET";
                Request.Proxy = null;  //加快访问速度
                Request.KeepAlive = true;
                
                Request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/71.0.3578.10 Safari/537.36";
                try
                {
                    // Allows TLS 1.0 to 1.2 and installs CheckValidationResult as the certificate
                    // check for all requests.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);
                }
                catch (Exception)
                {
                }
                try
                {
                    ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);
                }
                catch { }
                // GetResponse throws a WebException for error status codes, and the catch below
                // turns it into the "异常:" text.
                HttpWebResponse Response = (HttpWebResponse)Request.GetResponse();
                string str = "";

                try
                {
                    // Declared gb2312, utf-8 and gbk are used as given. Any other charset is
                    // decoded as gb2312.
                    if (Response.CharacterSet == "gb2312" || Response.CharacterSet == "GB2312")
                    {
                        characterSet = "gb2312";
                    }
                    else if (Response.CharacterSet.ToLower() == "utf-8")
                    {
                        characterSet = "utf-8";
                    }
                    else if (Response.CharacterSet.ToLower() == "gbk")
                    {
                        characterSet = "gbk";
                    }
                    else
                    {
                        characterSet = "gb2312";
                    }

                }
                catch { }
                // Decompresses only when the response declares gzip. Any other content encoding is
                // read unchanged.
                if (Response.ContentEncoding.ToLower() == "gzip")
                {
                    using (Stream s = Response.GetResponseStream())
                    {
                        using (GZipStream gzip = new GZipStream(s, CompressionMode.Decompress))
                        {
                            using (StreamReader sr = new StreamReader(gzip, System.Text.Encoding.GetEncoding(characterSet)))
                            {
                                str = sr.ReadToEnd();
                            }
                        }
                    }
                }
                else
                {
                    using (Stream s = Response.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(s, System.Text.Encoding.GetEncoding(characterSet)))
                        {
                            str = sr.ReadToEnd();
                        }
                    }
                }

                return str;
            }
            catch (WebException E)
            {
                return "异常:" + E.Message;
            }
            catch (Exception E)
            {
                return "异常:" + E.Message;
            }
            finally
            {
                // Abort runs on every path and releases the connection. On success the body has
                // already been copied into str.
                if (Request != null) Request.Abort();

            }
        }

        /// <summary>
        /// Sends postDataStr as a form POST using the same timeouts, charset choice and "异常:" error
        /// text as FetchText. The body is written to the request stream before GetResponse is
        /// called.
        /// </summary>
        public static string PostText(string baseUri, string postDataStr)
        {
            HttpWebRequest Request = null;
            try
            {
                ServicePointManager.DefaultConnectionLimit = int.MaxValue;
                string characterSet = "";
                // Form data is encoded as gb2312, so ContentLength counts those encoded bytes, not
                // characters.
                Encoding encoding = Encoding.GetEncoding("gb2312");
                Request = WebRequest.Create(baseUri) as HttpWebRequest;
                Request.ContentType = "application/x-www-form-urlencoded";  
                Request.ServicePoint.ConnectionLimit = 65536;
                Request.ServicePoint.Expect100Continue = false;
                Request.ProtocolVersion = HttpVersion.Version11;
                Request.Timeout = 30000;
                Request.ReadWriteTimeout = 30000 * 6;
                byte[] postData = encoding.GetBytes(postDataStr);
                Request.Method = "post";
                
                Request.Proxy = null;  //加快访问速度
                Request.KeepAlive = true;
                // ContentLength has to be set before GetRequestStream opens the body stream.
                Request.ContentLength = postData.Length;
                Stream s1 = Request.GetRequestStream();
                s1.Write(postData, 0, postData.Length);
                s1.Close();

                Request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/71.0.3578.10 Safari/537.36";
                
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);
                }
                catch (Exception)
                {
                }
                try
                {
                   
                    ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);
                }
                catch { }
                HttpWebResponse Response = (HttpWebResponse)Request.GetResponse();
                string str = "";

                try
                {
                    if (Response.CharacterSet == "gb2312" || Response.CharacterSet == "GB2312")
                    {
                        characterSet = "gb2312";
                    }
                    else if (Response.CharacterSet.ToLower() == "utf-8")
                    {
                        characterSet = "utf-8";
                    }
                    else if (Response.CharacterSet.ToLower() == "gbk")
                    {
                        characterSet = "gbk";
                    }
                    else
                    {
                        characterSet = "gb2312";
                    }

                }
                catch { }
                if (Response.ContentEncoding.ToLower() == "gzip")
                {
                    using (Stream ss = Response.GetResponseStream())
                    {
                        using (GZipStream gzip = new GZipStream(ss, CompressionMode.Decompress))
                        {
                            using (StreamReader sr = new StreamReader(gzip, System.Text.Encoding.GetEncoding(characterSet)))
                            {
                                str = sr.ReadToEnd();
                            }
                        }
                    }
                }
                else
                {
                    using (Stream ss = Response.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(ss, System.Text.Encoding.GetEncoding(characterSet)))
                        {
                            str = sr.ReadToEnd();
                        }
                    }
                }
                
                return str;
            }
            catch (WebException E)
            {
                return "异常:" + E.Message;
            }
            catch (Exception E)
            {
                return "异常:" + E.Message;
            }
            finally
            {
                if (Request != null) Request.Abort();

            }
        }
      
        /// <summary>
        /// 获取地址的图片
        /// </summary>
        /// <param name="baseUri"></param>
        /// <returns>Image</returns>
        public static Stream FetchImageStream(string baseUri)
        {
            // Returns the raw response stream for baseUri, or null on any failure. The stream is
            // still open when it is returned.
            HttpWebRequest Request = null;
            try
            {

                try
                {
                    ServicePointManager.DefaultConnectionLimit = int.MaxValue;
                    Request = WebRequest.Create(baseUri) as HttpWebRequest;
                    // Both timeouts here are 180 000 ms, longer than the 30 s connect timeout in
                    // FetchText.
                    Request.Timeout = 30000 * 6;
                    Request.ReadWriteTimeout = 30000 * 6;
                    Request.Method = "get";
                    Request.Proxy = null;  //加快访问速度
                    Request.ContentType = "application/x-www-form-urlencoded";
                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);
                    }
                    catch { }
                    HttpWebResponse Response = (HttpWebResponse)Request.GetResponse();

                    return Response.GetResponseStream();
                }
                catch (WebException) { }
                catch (Exception) { }

            }
            finally
            {

            }
            return null;
        }


        /// <summary>
        /// Finds the fastest host and reads a list from it whose CRLF lines come in pairs: a key
        /// line followed by an image URL. Each pair becomes a one-entry dictionary mapping the key
        /// to the downloaded Image. Returns null when no host is found or an error occurs outside
        /// the per-image handling.
        /// </summary>
        public static List<Dictionary<string, Image>> get_Image_List()
        {
            List<Dictionary<string, Image>> dicList = new List<Dictionary<string, Image>>();
            string domain = get_FastUrl(10);
            try
            {
                if (domain != "")
                {
                    // A failed fetch returns a single line of error text, so no pair can be read
                    // and the list comes back empty.
                    string images = FetchText(domain + "/exebangzhu/yczmgg.txt");
                    string[] rows = images.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    int n = 0;
                    // n steps by two over the lines. With 5 lines, the pairs (0,1) and (2,3) are
                    // read and the odd last line is ignored.
                    while (n < rows.Length - 1)
                    {

                        try
                        {
                            string imgUrl = rows[n + 1];
                            Stream sm = FetchImageStream(imgUrl);
                            // Image.FromStream throws for a null stream or data that is not an
                            // image. The catch then drops only that pair.
                            Image img = Image.FromStream(sm);
                            Dictionary<string, Image> dic = new Dictionary<string, Image>();
                            dic.Add(rows[n], img);
                            dicList.Add(dic);
                        }
                        catch { }
                        n++;
                        n++;
                    }
                    dicList = glb.RandomSortList(dicList);
                    return dicList;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts a server certificate only when the TLS handshake reported no policy errors.
        /// </summary>
        private static bool CheckValidationResult(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            return errors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Fetches the update list and looks for a line of the form "AppName,version,url". It
        /// returns the version and writes the URL into UpUrl, but only if UpUrl was non-null on
        /// entry. Example: AppName "A" and the line "A,1.2,u" return "1.2" and set UpUrl to "u". A
        /// list of fewer than two lines, or no matching line with three or more fields, returns "".
        /// </summary>
        public static string GetWebAppVersion(string AppName, ref string UpUrl)
        {
            string content = "";

            // UpdateUriAddress is relative to FastDomain. If FastDomain is empty, the request
            // fails and returns a single error line, which the length check below turns into "".
            content = FetchText(UpdateUriAddress);

            string[] lines = content.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length < 2) return "";

            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n].Trim();
                if (line.StartsWith(AppName + ","))
                {
                    // Empty fields are dropped by the split, so "A,,1.2,u" still gives the version
                    // "1.2" and the URL "u".
                    string[] fields = line.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length > 2)
                    {
                        if (UpUrl != null) UpUrl = fields[2];
                        return fields[1];
                    }
                }
            }
            return "";
        }

        
        #region 获取本地IP地址

        /// <summary>
        /// 获取本地IP地址
        /// </summary>
        public static List<string> LocalIpS
        {
            // Collects the IPv4 addresses that DNS reports for this machine's own host name. It
            // returns a single "*" when there are none, and DNS exceptions reach the caller.
            get
            {
                List<string> l = new List<string>();
                IPHostEntry myHost = Dns.GetHostEntry(Dns.GetHostName());
                foreach (IPAddress mIp in myHost.AddressList)
                {
                    // The InterNetwork address family is IPv4, so IPv6 entries are skipped.
                    if (mIp.AddressFamily.ToString() == "InterNetwork")
                    {
                        l.Add(mIp.ToString());
                    }
                }
                if (l.Count < 1) l.Add("*");
                return l;
            }
        }


        #endregion
    }

}
