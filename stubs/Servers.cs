// Stand-ins for the servers that terminals push their events to: the ZKTeco ADMS push server,
// the Suprema server and the Virdi server (vendor programs that cannot be had here). Each keeps
// its state in memory and has one public method per event a terminal pushes.
using System;

namespace PushServer
{
    public class PushServerService
    {
        public PushServerService(string clientId, int port)
        {
            ClientId = clientId;
            Port = port;
            Running = true;
        }

        public string ClientId { get; }
        public int Port { get; }
        public bool Running { get; private set; }

        public event EventHandler<PushEventArgs> OnPushEvent;

        public void stopService()
        {
            Running = false;
        }

        /// <summary>An attendance record pushed by an ADMS terminal (idEmployees "-1" when its PIN is unknown).</summary>
        public void Push(string idDevice, string serialNumber, string idEmployees, string cardno, DateTime movementDate, int inoutstatus)
        {
            if (!Running) return;
            OnPushEvent?.Invoke(this, new PushEventArgs
            {
                IdDevice = idDevice, SerialNumber = serialNumber, IdEmployees = idEmployees, Cardno = cardno,
                MovementDate = movementDate, Inoutstatus = inoutstatus, ClientId = ClientId
            });
        }
    }

    public class PushEventArgs : EventArgs
    {
        public string IdDevice { get; set; }
        public string IdEmployees { get; set; }
        public DateTime MovementDate { get; set; }
        public string SerialNumber { get; set; }
        public string Cardno { get; set; }
        public string ClientId { get; set; }
        public int Inoutstatus { get; set; }
    }
}

namespace SupremaServer
{
    public delegate void LogEventHandler(object sender, LogEventArgs e);

    public class SupremaServerService
    {
        public event LogEventHandler OnLogEvent;

        /// <summary>A log record sent by a Suprema terminal (TnaEvent 0 entry, 1 exit).</summary>
        public void Log(string ip, string serialNumber, int enrollNumber, DateTime movementDate, int tnaEvent, int verifyMethod)
        {
            OnLogEvent?.Invoke(this, new LogEventArgs
            {
                IP = ip, SerialNumber = serialNumber, EnrollNumber = enrollNumber, MovementDate = movementDate, TnaEvent = tnaEvent, VerifyMethod = verifyMethod
            });
        }
    }

    public class LogEventArgs : EventArgs
    {
        public string IP { get; set; }
        public string SerialNumber { get; set; }
        public DateTime MovementDate { get; set; }
        public int TnaEvent { get; set; }
        public int EnrollNumber { get; set; }
        public int VerifyMethod { get; set; }
    }
}

namespace VirdiServer
{
    public delegate void LogEventHandler(object sender, LogEventArgs e);

    public class VirdiServerService
    {
        public event LogEventHandler OnLogEvent;

        /// <summary>An authentication log sent by a Virdi terminal.</summary>
        public void Log(int terminalId, string userId, DateTime movementDate)
        {
            OnLogEvent?.Invoke(this, new LogEventArgs { TerminalID = terminalId, UserID = userId, MovementDate = movementDate.ToString("yyyy-MM-dd HH:mm:ss") });
        }
    }

    public class LogEventArgs : EventArgs
    {
        public string UserID { get; set; }
        public int TerminalID { get; set; }
        public string MovementDate { get; set; }
    }
}
