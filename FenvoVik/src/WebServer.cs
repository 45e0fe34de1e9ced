/*
 * Serves HTTP from a flash directory. Activate starts a background thread that accepts
 * connections, and each socket is read on its own thread by ExtractRequest into a Request.
 * AnswerRequest then builds the reply under one static lock, so only one request at a time touches
 * the shared CDPP processor and the files. HTML pages pass through CDPP.ProcessPage, whose
 * OnBaliseFound handlers fill the <!--#ID--> markers. POST bodies are parsed as form fields and
 * handed to the OnPostRequest handlers before the page is served, and every reply closes the
 * connection.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace FenvoVik
{
    /// <summary>
    /// A request as read from the connection: headers ("host", "url", ...) and body.
    /// </summary>
    public class Request
    {
        /// <summary>
        /// Keys are the lower-cased header names plus "method" and "url" from the request line;
        /// AnswerRequest answers 400 when "method" or "host" is missing.
        /// </summary>
        public Hashtable Headers = new Hashtable();
        /// <summary>
        /// Body decoded as UTF-8; it stays empty without a Content-Length, and for POST it is
        /// parsed as &amp;-separated name=value pairs.
        /// </summary>
        public string Data = "";
    }

    public class ListenerEventArgs : EventArgs
    {
        public Socket Client;
    }

    public class ExtractorEventArgs : EventArgs
    {
        public Socket Client;
        public Request Request;
    }

    public class OnBaliseFoundEventArgs : EventArgs
    {
        /// <summary>
        /// Text between "&lt;!--#" and "--&gt;"; a handler that leaves BaliseText null makes the
        /// marker vanish from the page.
        /// </summary>
        public string BaliseId;
        public string BaliseText;
    }

    public class HttpRequest
    {
        public CustomUri RequestUri;
    }

    public class OnPostRequestEventArgs : EventArgs
    {
        /// <summary>
        /// Url-decoded form fields of the POST body; a repeated name keeps each value under that
        /// name.
        /// </summary>
        public NameValueCollection RequestParams = new NameValueCollection();
        public HttpRequest HttpWebRequest = new HttpRequest();
    }

    public class CustomDynamicPagesProcessor
    {
        public delegate void OnBaliseFoundEventHandler(object sender, OnBaliseFoundEventArgs e);
        public delegate void OnPostRequestEventHandler(object sender, OnPostRequestEventArgs e);
        /// <summary>
        /// Raised once per marker; with several handlers, the last one to write BaliseText wins.
        /// </summary>
        public event OnBaliseFoundEventHandler OnBaliseFound;
        public event OnPostRequestEventHandler OnPostRequest;
        /// <summary>
        /// Address of the client whose request is being answered (requests are answered one at a time).
        /// </summary>
        public string Client;

        /// <summary>
        /// Replaces each marker &lt;!--#ID--&gt; of the page by the BaliseText the OnBaliseFound handlers give it.
        /// </summary>
        internal string ProcessPage(string page)
        {
            // The lazy (.*?) with Singleline lets a marker span lines and stop at the first "-->",
            // so "<!--#a--> x <!--#b-->" gives two markers, "a" and "b".
            return Regex.Replace(page, "<!--#(.*?)-->", delegate (Match m)
            {
                OnBaliseFoundEventArgs e = new OnBaliseFoundEventArgs();
                e.BaliseId = m.Groups[1].Value;
                OnBaliseFound?.Invoke(this, e);
                return e.BaliseText ?? "";
            }, RegexOptions.Singleline);
        }

        internal void PostRequest(OnPostRequestEventArgs e)
        {
            // Runs synchronously inside AnswerRequest's lock and before the page file is read, so
            // changes made by the handlers show in the page sent back.
            OnPostRequest?.Invoke(this, e);
        }
    }

    public class WebServer
    {
        /// <summary>
        /// Static, so handlers can subscribe before Activate; its Client field is rewritten for
        /// each request under the lock.
        /// </summary>
        public static CustomDynamicPagesProcessor CDPP = new CustomDynamicPagesProcessor();
        /// <summary>
        /// Read only by Activate; set it before that call.
        /// </summary>
        public static int Port = 80;

        private const string wwwRoot = "\\FlashDisk\\www\\";
        /// <summary>
        /// Static, so it serialises answers across every WebServer instance.
        /// </summary>
        private static readonly object locker = new object();
        private TcpListener listener;
        private ReceiveRequestDelegate receiveRequest;
        private CompleteRequestDelegate completeRequest;

        /// <summary>
        /// Opens the port and serves in the background: one thread listens, each connection is read on its
        /// own thread, and the requests are answered one at a time.
        /// </summary>
        public void Activate()
        {
            // Assigned before the listener thread starts, because Listen and ExtractRequest call
            // through these delegates.
            receiveRequest = ExtractRequest;
            completeRequest = AnswerRequest;
            listener = new TcpListener(IPAddress.Any, Port);
            listener.Start();
            Thread thread = new Thread(Listen);
            thread.IsBackground = true;
            thread.Start();
        }

        private void Listen()
        {
            // Never exits: an accept failure is logged and the loop accepts again.
            while (true)
            {
                try
                {
                    ListenerEventArgs e = new ListenerEventArgs();
                    e.Client = listener.AcceptSocket();
                    // A fresh e is made on each pass, so each thread captures its own socket.
                    Thread thread = new Thread(delegate () { receiveRequest(this, e); });
                    thread.IsBackground = true;
                    thread.Start();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("WebServer / " + ex.ToString());
                }
            }
        }

        // Reads the request line, the headers (names in lower case) and the body of Content-Length bytes.
        private void ExtractRequest(object sender, ListenerEventArgs e)
        {
            ExtractorEventArgs args = new ExtractorEventArgs();
            args.Client = e.Client;
            args.Request = new Request();
            try
            {
                // A stalled client makes a read throw after 10 s; the catch below then turns the
                // request into a 400.
                e.Client.ReceiveTimeout = 10000;
                e.Client.SendTimeout = 10000;
                // The buffer keeps byte-by-byte ReadLine off the socket, and the body is read from
                // this same stream so bytes buffered past the headers are not lost.
                Stream stream = new BufferedStream(new NetworkStream(e.Client));
                string line = ReadLine(stream);
                // The connection ended before a full first line, so it is closed without a reply.
                if (line == null)
                {
                    e.Client.Close();
                    return;
                }
                string[] parts = line.Split(' ');
                // Headers are read up to the blank line; a line with no colon, or with one at
                // position 0, is ignored, and a repeated header keeps its last value.
                while ((line = ReadLine(stream)) != null && line != "")
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                        args.Request.Headers[line.Substring(0, colon).Trim().ToLower()] = line.Substring(colon + 1).Trim();
                }
                // Stored after the headers, so a header named "method" or "url" is overwritten; a
                // request line without exactly three parts leaves both unset and gets a 400.
                if (parts.Length == 3)
                {
                    args.Request.Headers["method"] = parts[0];
                    args.Request.Headers["url"] = parts[1];
                }
                int length = 0;
                // A missing or unparsable length gives 0 and no body is read; a negative value
                // makes the allocation throw, and the catch answers 400.
                if (args.Request.Headers["content-length"] != null)
                    int.TryParse((string)args.Request.Headers["content-length"], out length);
                byte[] body = new byte[length];
                int got = 0, n;
                // Stops at the full length or at end of stream; a short body keeps only the bytes
                // received.
                while (got < body.Length && (n = stream.Read(body, got, body.Length - got)) > 0)
                    got += n;
                args.Request.Data = Encoding.UTF8.GetString(body, 0, got);
            }
            catch (Exception ex)
            {
                Console.WriteLine("WebServer / " + ex.Message);
                // Without "method" the request is still answered, as a 400.
                args.Request.Headers.Remove("method");
            }
            // Called on the reading thread: connections are read concurrently, but answers wait
            // for the lock.
            completeRequest(this, args);
        }

        /// <summary>
        /// Each byte becomes one char up to '\n', and a trailing '\r' is cut, so "Host: x\r\n"
        /// gives "Host: x"; a last line without '\n' returns null.
        /// </summary>
        private static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
                line.Append((char)b);
            return b < 0 ? null : line.ToString().TrimEnd('\r');
        }

        // GET serves the file under \FlashDisk\www\ (HTML through CDPP); POST raises OnPostRequest first.
        private void AnswerRequest(object sender, ExtractorEventArgs e)
        {
            int status = 200;
            string type = null;
            byte[] content = null;
            lock (locker)
            {
                try
                {
                    // Set under the lock, so handlers see the address of the request being
                    // answered.
                    CDPP.Client = ((IPEndPoint)e.Client.RemoteEndPoint).Address.ToString();
                    string method = (string)e.Request.Headers["method"];
                    string url = (string)e.Request.Headers["url"];
                    // The query is dropped and the path decoded before checking, so
                    // "/a%20b.html?x=1" gives "/a b.html" and "%2E%2E" is caught as "..".
                    string path = url == null ? "" : WebUtility.UrlDecode(url.Split('?')[0]);
                    if ((method != "GET" && method != "POST") || !path.StartsWith("/") || path.Contains("..") || e.Request.Headers["host"] == null)
                        status = 400;
                    else
                    {
                        // Handlers run first, and the POST is then answered with the page at its
                        // URL.
                        if (method == "POST")
                        {
                            OnPostRequestEventArgs args = new OnPostRequestEventArgs();
                            // "a=1&b=x%20y&=z" gives a=1 and b="x y"; fields with no '=' or with
                            // an empty name are skipped.
                            foreach (string field in e.Request.Data.Split('&'))
                            {
                                int eq = field.IndexOf('=');
                                if (eq > 0)
                                    args.RequestParams.Add(WebUtility.UrlDecode(field.Substring(0, eq)), WebUtility.UrlDecode(field.Substring(eq + 1)));
                            }
                            args.HttpWebRequest.RequestUri = new CustomUri(e.Request);
                            CDPP.PostRequest(args);
                        }
                        if (path.EndsWith("/"))
                            path += "Index.html";
                        // "/img/logo.png" maps to "\FlashDisk\www\img\logo.png".
                        string file = wwwRoot + path.Substring(1).Replace('/', '\\');
                        string ext = Path.GetExtension(path).ToLower();
                        if (!File.Exists(file))
                            status = 404;
                        else if (ext == ".html" || ext == ".htm")
                            content = Encoding.UTF8.GetBytes(CDPP.ProcessPage(File.ReadAllText(file)));
                        else
                            content = File.ReadAllBytes(file);
                        type = ContentType(ext);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("WebServer / " + ex.ToString());
                    // Any exception, including one thrown by a handler, gives 500; Send then drops
                    // any content and type already set.
                    status = 500;
                }
            }
            // Sent outside the lock, so a slow client does not hold up other answers.
            Send(e.Client, status, type, content);
        }

        private static string ContentType(string ext)
        {
            switch (ext)
            {
                case ".html":
                case ".htm": return "text/html; charset=utf-8";
                case ".xml": return "text/xml";
                case ".css": return "text/css";
                case ".js": return "application/javascript";
                case ".txt": return "text/plain";
                case ".gif": return "image/gif";
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".ico": return "image/x-icon";
                case ".xls": return "application/vnd.ms-excel";
                default: return "application/octet-stream";
            }
        }

        private static void Send(Socket client, int status, string type, byte[] content)
        {
            // Any status other than 200, 400 or 404 is reported as Internal Server Error.
            string reason = status == 200 ? "OK" : status == 400 ? "Bad Request" : status == 404 ? "Not Found" : "Internal Server Error";
            if (status != 200)
            {
                type = "text/plain";
                // For example, a 404 gets the body "404 Not Found".
                content = Encoding.ASCII.GetBytes(status + " " + reason);
            }
            try
            {
                // Content-Length is taken from the bytes sent, and each connection carries one
                // request, hence Connection: close.
                client.Send(Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: " + type
                    + "\r\nContent-Length: " + content.Length + "\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\n"));
                client.Send(content);
                client.Shutdown(SocketShutdown.Both);
            }
            catch (Exception ex)
            {
                Console.WriteLine("WebServer / " + ex.Message);
            }
            // Reached after the catch as well, so the socket is released even when sending fails.
            client.Close();
        }
    }
}
