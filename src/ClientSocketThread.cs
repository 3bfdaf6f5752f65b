/*
 * Answers HTTP connections with static files: HandleThread takes a client from the shared
 * listener, reads the request line and skips the headers, then Answer maps the target to a file or
 * folder under the web root and picks a status. Every reply goes through Send before the socket
 * closes. SrvInfo's fields are read again on each request, so a changed setting applies to the
 * next request. With logging on, each answered request appends one line to WebSrv.log under a lock
 * shared by all instances.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace WebSrv
{
    /// <summary>
    /// Takes one pending connection from a listener and answers its HTTP request.
    /// </summary>
    public class ClientSocketThread
    {
        /// <summary>
        /// Must be set before HandleThread runs; AcceptTcpClient blocks on it until a client
        /// arrives or the listener stops.
        /// </summary>
        public TcpListener tcpl;

        /// <summary>
        /// Workers append to the log from several threads at once
        /// </summary>
        private static readonly object m_LogLock = new object();

        /// <summary>
        /// Accept the connection, answer the request and close the connection
        /// </summary>
        public void HandleThread()
        {
            try
            {
                using (TcpClient client = tcpl.AcceptTcpClient())
                {
                    NetworkStream ns = client.GetStream();
                    StreamReader reader = new StreamReader(ns, Encoding.ASCII);
                    // Null means the client closed without sending anything, so it gets no answer
                    // and no log line.
                    string requestLine = reader.ReadLine();
                    if (requestLine == null)
                    {
                        return;
                    }
                    // The headers are read but not used
                    string header = reader.ReadLine();
                    // Ends at the blank line that closes the headers, or at null if the stream
                    // ends first.
                    while (!string.IsNullOrEmpty(header))
                    {
                        header = reader.ReadLine();
                    }

                    int status = Answer(ns, requestLine);

                    if (SrvInfo.writelog)
                    {
                        WriteLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " "
                            + client.Client.RemoteEndPoint + " " + requestLine + " " + status);
                    }
                }
            }
            catch
            {
                // The listener was stopped while waiting in Accept, or the client went away.
                // Nothing may leave a worker thread.
            }
        }

        /// <summary>
        /// Send the answer to a request line and return its status
        /// </summary>
        private static int Answer(Stream ns, string requestLine)
        {
            string[] parts = requestLine.Split(' ');
            // Method, target and version are all needed, so a request line of just 'GET /' gets
            // 400.
            if (parts.Length < 3)
            {
                return SendError(ns, 400, "Bad Request");
            }
            if (parts[0] != "GET")
            {
                return SendError(ns, 501, "Not Implemented");
            }

            //去掉查询串并解码
            string url = parts[1];
            int query = url.IndexOf('?');
            if (query >= 0)
            {
                url = url.Substring(0, query);
            }
            url = Uri.UnescapeDataString(url);

            string baseDir = Path.GetFullPath(SrvInfo.GetBaseDir()).TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            // With root C:\srv\www\, '/../WebSrv.exe' resolves to C:\srv\WebSrv.exe and fails the
            // prefix test below. Appending a separator before the test, together with baseDir's
            // own trailing one, keeps a sibling folder such as C:\srv\www2 from passing.
            string path = Path.GetFullPath(Path.Combine(baseDir,
                url.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
            // A path that climbs out of the web root is not served
            if (!(path + Path.DirectorySeparatorChar).StartsWith(baseDir))
            {
                return SendError(ns, 403, "Forbidden");
            }

            if (Directory.Exists(path))
            {
                //查找主页
                foreach (string line in SrvInfo.defaultpage.Split('\n'))
                {
                    // Trim removes the \r of \r\n-separated lines, and blank lines fail the length
                    // check.
                    string page = line.Trim();
                    string pagePath = Path.Combine(path, page);
                    if (page.Length > 0 && File.Exists(pagePath))
                    {
                        return SendFile(ns, pagePath);
                    }
                }
                // When no home page exists, the folder is listed only if browsing is on; otherwise
                // the answer is 403.
                if (!SrvInfo.browdirect)
                {
                    return SendError(ns, 403, "Forbidden");
                }
                return Send(ns, 200, "OK", "text/html; charset=utf-8", Encoding.UTF8.GetBytes(ListFolder(path, url)));
            }
            if (File.Exists(path))
            {
                return SendFile(ns, path);
            }
            return SendError(ns, 404, "Not Found");
        }

        /// <summary>
        /// HTML list of a folder's subfolders and files
        /// </summary>
        private static string ListFolder(string path, string url)
        {
            // Links are built as prefix plus name, so without the slash, 'a b.txt' inside '/sub
            // dir' would link as /sub%20dira%20b.txt.
            if (!url.EndsWith("/"))
            {
                url += "/";
            }
            // Links are absolute, so they work whether or not the request ended with a slash
            string prefix = string.Join("/", Array.ConvertAll(url.Split('/'), Uri.EscapeDataString));
            StringBuilder html = new StringBuilder();
            html.Append("<html><head><title>" + HttpUtility.HtmlEncode(url) + "</title></head><body><h1>"
                + HttpUtility.HtmlEncode(url) + "</h1><ul>");
            if (url != "/")
            {
                html.Append("<li><a href=\"" + prefix + "../\">../</a></li>");
            }
            foreach (string dir in Directory.GetDirectories(path))
            {
                string name = Path.GetFileName(dir);
                // The name is URL-escaped in the href and HTML-encoded in the text; the trailing
                // slash lets the subfolder's own listing build correct links.
                html.Append("<li><a href=\"" + prefix + Uri.EscapeDataString(name) + "/\">" + HttpUtility.HtmlEncode(name) + "/</a></li>");
            }
            foreach (string file in Directory.GetFiles(path))
            {
                string name = Path.GetFileName(file);
                html.Append("<li><a href=\"" + prefix + Uri.EscapeDataString(name) + "\">" + HttpUtility.HtmlEncode(name) + "</a></li>");
            }
            html.Append("</ul></body></html>");
            return html.ToString();
        }

        private static int SendFile(Stream ns, string path)
        {
            // The type follows the extension, e.g. .txt gives text/plain, and the whole file is
            // read into memory.
            return Send(ns, 200, "OK", MimeMapping.GetMimeMapping(path), File.ReadAllBytes(path));
        }

        private static int SendError(Stream ns, int status, string reason)
        {
            string html = "<html><head><title>" + status + " " + reason + "</title></head><body><h1>"
                + status + " " + reason + "</h1></body></html>";
            return Send(ns, status, reason, "text/html", Encoding.ASCII.GetBytes(html));
        }

        private static int Send(Stream ns, int status, string reason, string contentType, byte[] body)
        {
            // Content-Length counts body bytes, not characters; Connection: close matches the
            // socket being closed after this one reply.
            string head = "HTTP/1.1 " + status + " " + reason + "\r\n"
                + "Date: " + WebSrvMain.strGMTDateTime() + "\r\n"
                + "Server: Simple web server\r\n"
                + "Content-Type: " + contentType + "\r\n"
                + "Content-Length: " + body.Length + "\r\n"
                + "Connection: close\r\n\r\n";
            byte[] bytes = Encoding.ASCII.GetBytes(head);
            ns.Write(bytes, 0, bytes.Length);
            ns.Write(body, 0, body.Length);
            return status;
        }

        private static void WriteLog(string line)
        {
            // The replace collapses a doubled backslash when the data folder already ends in one,
            // as at a drive root.
            string _filename = RequestProcessor.GetDataFolder() + @"\WebSrv.log";
            _filename = _filename.Replace(@"\\", @"\");
            // Concurrent workers would otherwise clash when appending to the same file.
            lock (m_LogLock)
            {
                File.AppendAllText(_filename, line + Environment.NewLine);
            }
        }
    }
}
