/*
 * Runs the server end to end over loopback. RunningServer finds a free port, starts
 * WebSrvMain.InitServer on a thread that owns a window handle, and stops it by posting StopServer
 * to that thread. Each ServerTests instance rebuilds a test root under the data folder, resets
 * SrvInfo, deletes the log and starts its own server, which Dispose stops. Tests send raw requests
 * and check the status line, headers, body and log.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WebSrv;
using Xunit;

// WebSrvMain and SrvInfo are static, so no two tests may run at once
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebSrv.Tests
{
    /// <summary>
    /// Runs WebSrvMain.InitServer on its own thread, as btnStart_Click does on the window's
    /// thread, and stops it through that thread's message queue, as the Stop button does.
    /// </summary>
    public sealed class RunningServer : IDisposable
    {
        public readonly int Port;
        public readonly Thread ServerThread;
        /// <summary>
        /// Created on the server thread, so BeginInvoke on it runs StopServer there.
        /// </summary>
        private Control m_Pump;

        public RunningServer()
        {
            // Port 0 lets the system pick a free port, which is read and then released for
            // InitServer to bind.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            ManualResetEvent ready = new ManualResetEvent(false);
            ServerThread = new Thread(() =>
            {
                m_Pump = new Control();
                // Reading Handle creates the handle on this thread, and BeginInvoke needs that
                // handle.
                IntPtr handle = m_Pump.Handle;
                // Signalled only once the handle exists, so Stop cannot post a call before then.
                ready.Set();
                WebSrvMain.InitServer(Port);
            });
            ServerThread.IsBackground = true;
            ServerThread.Start();
            ready.WaitOne();
            // Waits at most 100 × 50 ms = 5 s for a listener to appear, then a further 200 ms.
            for (int i = 0; i < 100 && WebSrvMain.Listeners.Count == 0; i++)
            {
                Thread.Sleep(50);
            }
            Thread.Sleep(200);
        }

        /// <summary>
        /// Sends one request to 127.0.0.1 and returns the whole answer
        /// </summary>
        public string Get(string target, string method = "GET")
        {
            using (TcpClient client = new TcpClient("127.0.0.1", Port))
            {
                NetworkStream ns = client.GetStream();
                byte[] request = Encoding.ASCII.GetBytes(method + " " + target + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                ns.Write(request, 0, request.Length);
                // ReadToEnd returns because the server closes the connection after one reply.
                return new StreamReader(ns, Encoding.UTF8).ReadToEnd();
            }
        }

        public bool Stop()
        {
            m_Pump.BeginInvoke(new MethodInvoker(WebSrvMain.StopServer));
            // Returns false if InitServer has not returned within 10 s.
            return ServerThread.Join(10000);
        }

        public void Dispose()
        {
            // Stop runs only if the server is still alive, since a test may already have stopped
            // it.
            if (ServerThread.IsAlive)
            {
                Stop();
            }
        }
    }

    public class ServerTests : IDisposable
    {
        private readonly string m_Root = Path.Combine(RequestProcessor.GetDataFolder(), "wwwtest");
        private readonly string m_Log = Path.Combine(RequestProcessor.GetDataFolder(), "WebSrv.log");
        private readonly RunningServer m_Server;

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh tree, a fresh server
        /// and no log file.
        /// </summary>
        public ServerTests()
        {
            if (Directory.Exists(m_Root))
            {
                Directory.Delete(m_Root, true);
            }
            Directory.CreateDirectory(Path.Combine(m_Root, "sub dir"));
            File.WriteAllText(Path.Combine(m_Root, "sub dir", "a b.txt"), "hello");
            File.Delete(m_Log);
            // A root that starts with a backslash lies under the data folder
            SrvInfo.wwwroot = @"\wwwtest";
            SrvInfo.defaultpage = "index.htm";
            SrvInfo.browdirect = true;
            SrvInfo.writelog = false;
            m_Server = new RunningServer();
        }

        public void Dispose()
        {
            m_Server.Dispose();
        }

        [Fact]
        public void FileIsServedWithTypeLengthAndGmtDate()
        {
            // The query is cut and %20 is decoded, giving 'sub dir\a b.txt'; 'hello' is 5 bytes,
            // hence Content-Length: 5.
            string answer = m_Server.Get("/sub%20dir/a%20b.txt?x=1");

            Assert.StartsWith("HTTP/1.1 200", answer);
            Assert.Contains("Content-Type: text/plain", answer);
            Assert.Contains("Content-Length: 5\r\n", answer);
            Assert.Matches("\r\nDate: [^\r]* GMT\r\n", answer);
            Assert.EndsWith("\r\n\r\nhello", answer);
        }

        [Fact]
        public void FolderAnswersTheFirstHomePageThatExists()
        {
            File.WriteAllText(Path.Combine(m_Root, "sub dir", "default.htm"), "<p>default</p>");
            // index.htm is absent, so the second line, default.htm, is served; Answer trims the
            // \r.
            SrvInfo.defaultpage = "index.htm\r\ndefault.htm";

            string answer = m_Server.Get("/sub%20dir/");

            Assert.Contains("Content-Type: text/html", answer);
            Assert.EndsWith("<p>default</p>", answer);
        }

        [Fact]
        public void FolderWithoutHomePageIsListedOnlyWhenBrowsingIsOn()
        {
            string listing = m_Server.Get("/");
            Assert.StartsWith("HTTP/1.1 200", listing);
            Assert.Contains("href=\"/sub%20dir/\"", listing);

            // Even without the trailing slash, the links must still start with /sub%20dir/.
            Assert.Contains("href=\"/sub%20dir/a%20b.txt\"", m_Server.Get("/sub%20dir"));

            SrvInfo.browdirect = false;
            Assert.StartsWith("HTTP/1.1 403", m_Server.Get("/"));
        }

        [Fact]
        public void MissingPathsAndOtherMethodsAnswerErrors()
        {
            string answer = m_Server.Get("/nothing.htm");
            Assert.StartsWith("HTTP/1.1 404", answer);
            Assert.Contains("<html>", answer);

            Assert.StartsWith("HTTP/1.1 501", m_Server.Get("/", "POST"));
            // This target resolves to the data folder, one level above the root, so it gets 403.
            Assert.StartsWith("HTTP/1.1 403", m_Server.Get("/../WebSrv.exe"));
        }

        [Fact]
        public void RequestsAreLoggedOnlyWhenLoggingIsOn()
        {
            // Logging is off from the constructor, so no log file appears.
            m_Server.Get("/nothing.htm");
            Assert.False(File.Exists(m_Log));

            SrvInfo.writelog = true;
            m_Server.Get("/sub%20dir/a%20b.txt");

            string[] lines = File.ReadAllLines(m_Log);
            Assert.Single(lines);
            Assert.Matches(@" 127\.0\.0\.1:\d+ GET /sub%20dir/a%20b\.txt HTTP/1\.1 200$", lines[0]);
        }

        [Fact]
        public void StopServerEndsInitServer()
        {
            Assert.EndsWith("hello", m_Server.Get("/sub%20dir/a%20b.txt"));

            Assert.True(m_Server.Stop());
            // After StopServer, no listener is kept and the port refuses connections.
            Assert.Empty(WebSrvMain.Listeners);
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", m_Server.Port));
        }
    }
}
