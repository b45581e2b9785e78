/*
 * Sends single-line requests of the form method|arg|arg to the TCP server that
 * Program.StartTcpServer opens over an AccessControlManager. Each request gets a one-line answer,
 * and one call is also checked for its effect on the device's terminal.
 */
using System.IO;
using System.Net.Sockets;
using AccessTrackControlManager;
using Xunit;

namespace AccessTrack.Tests
{
    public class ProgramTests : ProgramTest
    {
        /// <summary>
        /// Opens a new connection for each request, writes one line and returns the first line of
        /// the answer; AutoFlush sends the line at once, so ReadLine is not left waiting for a
        /// request still sitting in the buffer.
        /// </summary>
        private static string Request(int port, string line)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
            using (StreamReader reader = new StreamReader(client.GetStream()))
            {
                writer.WriteLine(line);
                return reader.ReadLine();
            }
        }

        [Fact]
        public void TcpRequestCallsTheMethodOfTheManagerAndAnswersItsResult()
        {
            string device = AddDevice("ZkTecoC3BioAccessPanel");
            Start();
            int port = FreePort();
            TcpListener listener = Program.StartTcpServer(Manager, port);
            try
            {
                Assert.Equal("True", Request(port, "GrantAccessDevice|" + device + "|1"));
                // The granted request pulsed relay 1 of the terminal exactly once.
                Assert.Equal(1, Terminal(device).RelayPulses[1]);
                Assert.Equal("False", Request(port, "GrantAccessDevice|" + NewId() + "|1"));
                Assert.Equal("OK", Request(port, "CheckDevices"));
                // A relay that is not a number, an unknown method and the licence call with these
                // arguments all come back as an answer starting with ERROR.
                Assert.StartsWith("ERROR", Request(port, "GrantAccessDevice|" + device + "|one"));
                Assert.StartsWith("ERROR", Request(port, "Foo|1"));
                Assert.StartsWith("ERROR", Request(port, "UpdatePushServerLicence|100|100"));
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
