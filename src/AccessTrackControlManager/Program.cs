/*
 * Starts the control manager window for the client named in the app settings, runs periodic checks
 * on a timer and answers local text requests over TCP. Each tick runs the grant, command,
 * user-deletion and device checks in that order. A tick skips its round entirely while the
 * previous round is still running. A background thread turns each TCP request line into a
 * reflective call on a public method of the manager and writes back one line. The form's message
 * loop keeps the process running while the timer and listener work alongside it.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AccessLogic;

namespace AccessTrackControlManager
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            log4net.Config.XmlConfigurator.Configure();
            AccessControlManager manager = new AccessControlManager(new AccessTrack(ConfigurationManager.AppSettings["clientId"])) { Text = "AccessTrack Control Manager" };

            // pollingSeconds is in seconds, so 30 gives a due time and period of 30000 ms. A
            // missing setting converts to 0, which makes the timer fire once straight away and not
            // again.
            int interval = Convert.ToInt32(ConfigurationManager.AppSettings["pollingSeconds"]) * 1000;
            object round = new object();
            System.Threading.Timer polling = new System.Threading.Timer(state =>
            {
                // Ticks run on thread-pool threads and can overlap. A tick that finds the lock
                // held returns at once instead of waiting.
                if (!Monitor.TryEnter(round)) return;
                try
                {
                    manager.CheckGrant();
                    manager.CheckCommands();
                    manager.DeleteUsersFromDevices();
                    manager.CheckDevices();
                }
                catch (Exception ex)
                {
                    AccessUtils.AccessUtils.Log.Error("Polling", ex);
                }
                finally
                {
                    Monitor.Exit(round);
                }
            }, null, interval, interval);

            StartTcpServer(manager, Properties.Settings.Default.portTCP);
            Application.Run(manager);
            // Keeps the timer referenced until the message loop ends, since an unreferenced timer
            // can be garbage collected and stop firing.
            GC.KeepAlive(polling);
        }

        /// <summary>Answers, on 127.0.0.1 at that port, one request line "Method|arg1|arg2..." per connection with one line.</summary>
        public static TcpListener StartTcpServer(AccessControlManager manager, int port)
        {
            // Listening on loopback means only processes on this machine can connect.
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient accepted;
                    try
                    {
                        // Stopping the returned listener makes this call throw, which ends the
                        // thread.
                        accepted = listener.AcceptTcpClient();
                    }
                    catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                    {
                        return; // the listener was stopped
                    }
                    try
                    {
                        // Handles one request and one reply per connection. A connection closed
                        // before sending a line is treated as an empty request and gets the
                        // unknown-method error.
                        using (TcpClient client = accepted)
                        using (StreamReader reader = new StreamReader(client.GetStream()))
                        using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
                            writer.WriteLine(Answer(manager, reader.ReadLine() ?? ""));
                    }
                    catch (Exception ex) { AccessUtils.AccessUtils.Log.Error("TCP request", ex); }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>The result of the public method of AccessControlManager named in the request (byte[] as Base64, void as OK).</summary>
        public static string Answer(AccessControlManager manager, string request)
        {
            // Example: "Name|5|abc" splits into Name, 5 and abc, so the lookup is for a method
            // named Name with two parameters.
            string[] parts = request.Trim().Split('|');
            // Only public instance methods declared on AccessControlManager itself qualify.
            // Overloads are told apart only by parameter count, the first match wins, and
            // UpdatePushServerLicence is never reachable this way.
            MethodInfo method = typeof(AccessControlManager).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .FirstOrDefault(m => m.Name == parts[0] && m.Name != nameof(AccessControlManager.UpdatePushServerLicence) && m.GetParameters().Length == parts.Length - 1);
            if (method == null) return "ERROR: unknown method " + request;
            object[] args;
            try
            {
                // Each text argument is converted to its parameter's type with the invariant
                // culture, so decimals use a dot. A type Convert.ChangeType cannot produce gives
                // the bad-arguments reply.
                args = method.GetParameters().Select((p, i) => Convert.ChangeType(parts[i + 1], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return "ERROR: bad arguments for " + method.Name;
            }
            try
            {
                object result = method.Invoke(manager, args);
                // A byte[] result is sent as Base64 and a void method as OK. A null result becomes
                // an empty string through Convert.ToString.
                return method.ReturnType == typeof(void) ? "OK" : result is byte[] bytes ? Convert.ToBase64String(bytes) : Convert.ToString(result, CultureInfo.InvariantCulture);
            }
            catch (TargetInvocationException ex)
            {
                // Exceptions thrown inside the method arrive wrapped, and only the inner message
                // is returned, so the TCP thread keeps serving.
                return "ERROR: " + ex.InnerException?.Message;
            }
        }
    }
}
