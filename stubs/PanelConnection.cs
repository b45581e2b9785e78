// Stand-in for the parking-lot display panel SDK (PanelDeviceConnection): a panel is a TCP
// endpoint at ip:port; the stand-in connects to it for real and reports connect, disconnect and errors.
using System;
using System.Net.Sockets;

namespace PanelDeviceConnection
{
    public class PanelConnection
    {
        private readonly int _port;
        private TcpClient _client;

        public PanelConnection(string ipPanel, int port)
        {
            IpPanel = ipPanel;
            _port = port;
        }

        public string IpPanel { get; }

        public event EventHandler OnConnect;
        public event EventHandler OnDisconnect;
        public event EventHandler OnError;

        public bool Ping()
        {
            try
            {
                using (TcpClient probe = new TcpClient()) return probe.ConnectAsync(IpPanel, _port).Wait(1000) && probe.Connected;
            }
            catch { return false; }
        }

        public void ConnectPanel()
        {
            try
            {
                _client = new TcpClient();
                if (!_client.ConnectAsync(IpPanel, _port).Wait(1000)) throw new TimeoutException();
                OnConnect?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
                _client = null;
                OnError?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Disconnect()
        {
            _client?.Close();
            _client = null;
            OnDisconnect?.Invoke(this, EventArgs.Empty);
        }
    }
}
