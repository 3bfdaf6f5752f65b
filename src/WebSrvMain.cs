/*
 * Runs the connection side of a small web server. InitServer collects this machine's dotted
 * addresses plus loopback, builds one TcpListener per address and port in the shared Listeners
 * list, and hands that list to StartServer. StartServer starts them and then loops on the calling
 * thread, pumping Windows Forms messages while idle and giving each listener with a pending
 * connection to a new ClientSocketThread. StopServer stops and empties the shared list, which also
 * makes the polling loop return on its next pass.
 */
using System;
using Swf = System.Windows.Forms;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

namespace WebSrv
{
    public class WebSrvMain
    {
        /// <summary>
        /// Listeners the server accepts connections on
        /// </summary>
        public static readonly List<TcpListener> Listeners = new List<TcpListener>();

        /// <summary>
        /// Create global instance and initialise it
        /// </summary>
        private static readonly WebSrvMain m_Instance = new WebSrvMain();
        private static WebSrvMain Instance
        {
            get { return m_Instance; }
        }

        /// <summary>
        /// Addresses used by the last InitServer call, loopback included; it is cleared and
        /// refilled on each call.
        /// </summary>
        public static List<string> AllIP = new List<string>();

        /// <summary>
        /// WebSrvMain Constructor
        /// </summary>
        public WebSrvMain()
        {
        }

        /// <summary>
        /// Get the IP addresses of this computer
        /// </summary>
        /// <returns>return All ip list</returns>
        static List<string> GetAllIP()
        {
            List<string> ipList = new List<string>();
            try
            {

                // Any failure here, such as name resolution, is swallowed below, so the method
                // returns an empty list instead of throwing.
                IPHostEntry IpEntry = Dns.GetHostEntry(Dns.GetHostName());
                foreach (IPAddress tIp in IpEntry.AddressList)
                {
                    String s = tIp.ToString();
                    if (s.IndexOf('.') != s.LastIndexOf('.'))//Just 4 bits of ip address
                    {
                        ipList.Add(s);
                    }
                }

            }
            catch { } // Ignore

            return ipList;
        }


        /// <summary>
        /// Start a thread and wait for a request
        /// </summary>
        /// <param name="listeners"></param>
        private static void StartServer(List<TcpListener> listeners)
        {
            if (listeners == null)
            {
                return;
            }
            if (listeners.Count == 0)
            {
                return;
            }
            try
            {
                if (listeners.Count == 0)
                {
                    return;
                }
                // Start the TcpListener
                foreach (TcpListener newListener in listeners)
                {
                    // A port already bound elsewhere fails here with a SocketException, handled by
                    // the AddressAlreadyInUse branch below.
                    newListener.Start();
                }
                // Let a TcpListener listen on different ports in turn
                for (int i = 0; true; )
                {
                    TcpListener tcpl = null;
                    // StopServer empties this same list, so this check is what ends the loop once
                    // the server is stopped.
                    if (listeners.Count == 0)
                    {
                        return;
                    }

                    foreach (TcpListener mTcpl in listeners)
                    {
                        // Pending only checks for a waiting connection without blocking, so one
                        // thread can poll every listener; the first listener with a pending
                        // connection wins this pass.
                        if (mTcpl.Pending())
                        {
                            tcpl = mTcpl;
                            break;
                        }
                    }
                    if (tcpl == null)
                    {
                        // Nothing is waiting, so queued window messages are processed to keep the
                        // UI responsive while this loop runs.
                        Swf.Application.DoEvents();
                        continue;
                    }

                    ClientSocketThread cst = new ClientSocketThread();
                    // The thread receives the listener with the pending connection, not an
                    // accepted socket.
                    cst.tcpl = tcpl;
                    // Threads are named by a running counter, so the first connection's thread is
                    // "0", the next "1", and so on.
                    Thread t = new Thread(new ThreadStart(cst.HandleThread)); t.Name = (i++).ToString();
                    t.Start();
                }
            }
            catch (SocketException se)
            {
                // Listeners are stopped before the message box so the ports are released while the
                // box is shown.
                StopServer();

                // Display an error if it is most likely 
                // there is already one server running

                if (se.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    Swf.MessageBox.Show("Connection to this port failed.  There is another server is listening on this port.", "Simple web server");
                }
                else
                {
                    Swf.MessageBox.Show(se.Message, "Simple web server");
                }
            }
            catch (System.FormatException)
            {
                StopServer();
                Swf.MessageBox.Show("invalid IP Address", "Simple web server");
            }
            catch (Exception e)
            {
                StopServer();
                Swf.MessageBox.Show("Ah O: " + e.ToString(), "Simple web server");
            }
            StopServer();
        }


        /// <summary>
        /// Start a thread and wait for a request
        /// </summary>
        /// <param name="listener"></param>
        private static void StartServer(TcpListener listener)
        {
            StartServer(new List<TcpListener> { listener });


        }

        /// <summary>
        /// Get the current GMT date time
        /// </summary>
        /// <returns>Text like "Mon, 1 Jan 2024 9:5:7 GMT"</returns>
        internal static string strGMTDateTime()
        {
            // Example: Monday 1 January 2024 at 09:05:07 UTC gives "Mon, 1 Jan 2024 9:5:7 GMT",
            // because day, hour, minute and second are not zero-padded.
            DateTime currentUTCTime = DateTime.Now.ToUniversalTime();
            string sMonth;
            switch (currentUTCTime.Month)
            {
                case 1:
                    sMonth = "Jan";
                    break;
                case 2:
                    sMonth = "Feb";
                    break;
                case 3:
                    sMonth = "Mar";
                    break;
                case 4:
                    sMonth = "Apr";
                    break;
                case 5:
                    sMonth = "May";
                    break;
                case 6:
                    sMonth = "Jun";
                    break;
                case 7:
                    sMonth = "Jul";
                    break;
                case 8:
                    sMonth = "Aug";
                    break;
                case 9:
                    sMonth = "Sep";
                    break;
                case 10:
                    sMonth = "Oct";
                    break;
                case 11:
                    sMonth = "Nov";
                    break;
                case 12:
                    sMonth = "Dec";
                    break;
                default:
                    sMonth = "Martian???";
                    break;
            }
            // DayOfWeek enum names are English, so the first three letters give "Mon", "Tue" and
            // so on.
            return currentUTCTime.DayOfWeek.ToString().Substring(0, 3) + ", "
                + currentUTCTime.Day + " "
                + sMonth + " " + currentUTCTime.Year.ToString()
                + " " + currentUTCTime.Hour + ":"
                + currentUTCTime.Minute + ":" + currentUTCTime.Second + " GMT";

        }


        /// <summary>
        /// Stop a thread we start
        /// </summary>
        public static void StopServer()
        {
            if (Listeners != null)
            {
                if (Listeners.Count > 0)
                {
                    // Walking from the end keeps the remaining indices valid while items are
                    // removed.
                    for (int i = Listeners.Count - 1; i >= 0; i--)
                    {
                        Listeners[i].Stop();
                        Listeners.Remove(Listeners[i]);
                    }
                    Listeners.Clear();
                }
            }
        }

        /// <summary>
        /// Initialize web server
        /// </summary>
        public static void InitServer()
        {
            // Uses port 8011 when no port is given.
            InitServer(8011);

        }

        /// <summary>
        /// Initialize web server
        /// </summary>
        /// <param name="port">Listening port</param>
        public static void InitServer(int port)
        {
            InitServer(new int[] { port });
        }

        /// <summary>
        /// Initialize web server
        /// </summary>
        /// <param name="ports">Listening port list</param>
        public static void InitServer(int[] ports)
        {
            if (ports == null)
            {
                ports = new int[] { 8011 };
            }
            List<string> alllocalip = GetAllIP();
            // Loopback is always added, so at least one listener exists even when address lookup
            // returns nothing.
            alllocalip.Add("127.0.0.1");
            AllIP.Clear();
            AllIP.AddRange(alllocalip);
            foreach (string Ip in alllocalip)
            {
                foreach (int port in ports)
                {
                    TcpListener newListener = new TcpListener(IPAddress.Parse(Ip), port);
                    // Skips an address and port pair already in Listeners, so a repeated address,
                    // a repeated port or a second InitServer call creates no duplicate binding.
                    if (!Listeners.Exists(l => l.LocalEndpoint.Equals(newListener.LocalEndpoint)))
                    {
                        Listeners.Add(newListener);
                    }
                }
            }

            // Blocks the caller in the polling loop until the server is stopped or fails.
            StartServer(Listeners);
        }
    }
}
