// Stand-in for the vendor SDK layer DeviceConnections (ZKTeco, Suprema, Virdi, Anviz, Kimaldi,
// LPR cameras, people counters, LED panels): the terminals themselves cannot be had here.
// One DeviceConnection is one terminal kept in memory. Connecting opens a real TCP connection
// to Ip:Port; each physical act (a finger, a card, a key, a plate ...) is a public method that
// raises the event a real terminal would raise.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace DeviceConnections
{
    public class DeviceConnection
    {
        public enum DevicesType
        {
            Anviz, ColossusPCBOX, ControlCardKimaldi, DEVTYPE_BIOMETRIC, DEVTYPE_CACCESS3, InbioArc, InbioFaceStation, InbioPro,
            KDEV_ID20, KDEV_ID30, Kimaldi24Combined, Kimaldi64Combined, Kimaldi8Op16Ip, Kimaldi8Op8Ip, KimaldiKeyboard,
            Multiscan, MultiscanGefran, PCBoxTV, Suprema, SupremaBioMini, SupremaBioentryPlus, SupremaBiolite, SupremaBioliteN2,
            SupremaBiostar1, SupremaBiostar2, SupremaBiostationA2, SupremaBiostationL2, SupremaDuoS, SupremaFaceStation2,
            SupremaFingerCardController, SupremaSecuredoorBnt20, SupremaSecuredoorBnt200, SupremaSlave, SupremaSync, SupremaXpass,
            UHFIndusthinoAR88L, USB100LPR, USB100PeopleCounter, Virdi208, VirdiAC25Inox, VirdiServerBiometric, ZKInbioEntryAccess,
            ZkTecoC3BioAccessPanel, _DEV_C3, _DEV_INBIO160_INBIO260,
            // the Kimaldi keyboard reader under the name UnregisterEvents gives it
            Kimaldi32Combined = KimaldiKeyboard
        }

        public enum TimeTrackDevicesType { None, ColossusPCBOX, K_ID20, K_ID30, LPRACCESS, Virdi }

        public string IdDevice { get; set; }
        public string Name { get; set; }
        public bool Enable { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        public string CommunicationLogin { get; set; }
        public string CommunicationPassword { get; set; }
        public DevicesType DeviceType { get; set; }
        public TimeTrackDevicesType TimeTrackDeviceType { get; set; }
        public bool IsAdms { get; set; }
        public bool IsIntegrated { get; set; }
        public bool NeedCardConversion { get; set; }
        public int DeviceTimeZone { get; set; }
        public string IdAnviz { get; set; }
        public bool Connected { get; set; }
        public string LastErrorString { get; private set; } = "";
        public Hashtable DigitalInput { get; } = new Hashtable();

        public PushServer.PushServerService _pushServer;
        public SupremaServer.SupremaServerService _supremaServer;
        public VirdiServer.VirdiServerService _virdiServer;

        // what the terminal holds
        public DataTable Users { get; } = NewUsersTable();
        public List<string> Logs { get; } = new List<string>();
        public Dictionary<string, string> Settings { get; } = new Dictionary<string, string>();
        public Dictionary<int, int> RelayPulses { get; } = new Dictionary<int, int>();
        public Dictionary<int, string> LedWindows { get; } = new Dictionary<int, string>();
        public string LcdText { get; private set; } = "";
        public DateTime? ClockSetAt { get; private set; }
        public int Restarts { get; private set; }
        public string CurrentImage { get; private set; } = "";
        private readonly List<Action> _pendingInbio = new List<Action>();
        private readonly object _waitLock = new object();
        private string _cardPresented;
        private byte[] _fingerPlaced;

        public event EventHandler<string> OnConnect;
        public event EventHandler<string> OnDisconnect;
        public event EventHandler<string> OnErrorConnectingDevice;
        public event EventHandler<ActiveTagReceivedEventArgs> onReceiveNewActiveTag;
        public event EventHandler<ActiveTagCumulativeListReceivedEventArgs> onReceiveNewCumulativeListActiveTag;
        public event EventHandler<ActiveCumulativeListUpdateRecievedEventArgs> onReceiveUpdatesMembersCumulativeListActiveTag;
        public event EventHandler<CardVerifyKimaldiEventArgs> OnVerifyCardKimaldi;
        public event EventHandler OnKimaldiButtonClick;
        public event EventHandler<KimaldiOnDigitalInputEventArgs> OnKimaldiDigitalInput;
        public event EventHandler<KimaldiKeyEventArgs> OnKimaldiKey;
        public event EventHandler<DoorStatusEventArgs> OnDoorStatusChanged;
        public event EventHandler<DeviceConnVerifyEventArgs> OnVerifyUser;
        public event EventHandler<DeviceConnVerifyEventArgs> OnVerifyUserAnviz;
        public event EventHandler OnInbioEventTrigger;
        public event EventHandler<ActiveTagReceivedEventArgs> OnTagUHFReceived;
        public event EventHandler OnUHFReaderSchedule;
        public event EventHandler<LprPlateReceived> OnLprPlateReceived;
        public event EventHandler<CountPeopleReceived> OnCountPeopleReceived;

        private static DataTable NewUsersTable()
        {
            DataTable t = new DataTable("users");
            t.Columns.Add("dwEnrollNumber", typeof(int));
            foreach (string c in new[] { "name", "password", "card", "timeZone" }) t.Columns.Add(c, typeof(string));
            t.Columns.Add("privilege", typeof(int));
            t.Columns.Add("customID", typeof(int));
            t.Columns.Add("doors", typeof(int));
            t.Columns.Add("enabled", typeof(bool));
            foreach (string c in new[] { "fingers", "faces", "palm" }) t.Columns.Add(c, typeof(DataTable));
            t.PrimaryKey = new[] { t.Columns["dwEnrollNumber"] };
            return t;
        }

        /// <summary>A table of templates as the terminal reports them (fingers, faces, palm).</summary>
        public static DataTable NewTemplatesTable()
        {
            DataTable t = new DataTable("templates");
            t.Columns.Add("index", typeof(int));
            t.Columns.Add("template", typeof(string));
            t.Columns.Add("tmpLength", typeof(int));
            return t;
        }

        #region connection
        public void InitSDK()
        {
            Settings["sdk"] = "initialized";
        }

        public bool ConnectEthernet()
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    if (!client.ConnectAsync(Ip, Port).Wait(1000)) throw new TimeoutException("sem resposta em " + Ip + ":" + Port);
                }
                Connected = true;
                OnConnect?.Invoke(this, IdDevice);
            }
            catch (Exception ex)
            {
                Connected = false;
                LastErrorString = (ex.InnerException ?? ex).Message;
                OnErrorConnectingDevice?.Invoke(this, IdDevice);
            }
            return Connected;
        }

        /// <summary>Serial readers are reached through a serial-to-Ethernet converter at Ip:Port.</summary>
        public bool ConnectCOM() => ConnectEthernet();

        public void Disconnect()
        {
            Connected = false;
            OnDisconnect?.Invoke(this, IdDevice);
        }

        public bool Restart()
        {
            if (!Connected) return false;
            Restarts++;
            return true;
        }

        public void StartRealTimeReads()
        {
            Settings["realTime"] = Connected.ToString();
        }
        #endregion

        #region operations
        private bool Fail(string message)
        {
            LastErrorString = message;
            return false;
        }

        /// <summary>Inbio/C3 panels keep what they receive pending until it is uploaded.</summary>
        private bool IsInbioPanel => DeviceType == DevicesType.DEVTYPE_BIOMETRIC || DeviceType == DevicesType.DEVTYPE_CACCESS3 ||
                                     DeviceType == DevicesType._DEV_C3 || DeviceType == DevicesType._DEV_INBIO160_INBIO260;

        private bool Apply(Action action)
        {
            if (!Connected) return Fail("Terminal desligado");
            if (IsInbioPanel) _pendingInbio.Add(action); else action();
            return true;
        }

        public int UploadInbioData()
        {
            if (!Connected) { Fail("Terminal desligado"); return -1; }
            _pendingInbio.ForEach(a => a());
            int count = _pendingInbio.Count;
            _pendingInbio.Clear();
            return count;
        }

        public bool SetUser(int enrollNumber, string name, string password, string card, int privilege, bool enabled, int doors,
            string timeZone, DataTable fingers, DataTable faces, DataTable palm)
        {
            return Apply(() =>
            {
                DataRow row = Users.Rows.Find(enrollNumber) ?? Users.NewRow();
                row["dwEnrollNumber"] = enrollNumber;
                row["name"] = name;
                row["password"] = password;
                row["card"] = card;
                row["privilege"] = privilege;
                row["customID"] = 0;
                row["enabled"] = enabled;
                row["doors"] = doors;
                row["timeZone"] = timeZone;
                row["fingers"] = fingers ?? NewTemplatesTable();
                row["faces"] = faces ?? NewTemplatesTable();
                row["palm"] = palm ?? NewTemplatesTable();
                if (row.RowState == DataRowState.Detached) Users.Rows.Add(row);
            });
        }

        /// <summary>A change to a user: an Inbio panel takes it even for a user still pending, other terminals need the user.</summary>
        private bool ApplyToUser(int enrollNumber, Action<DataRow> change)
        {
            if (!IsInbioPanel && Users.Rows.Find(enrollNumber) == null) return Fail("Utilizador " + enrollNumber + " não existe no terminal");
            return Apply(() =>
            {
                DataRow row = Users.Rows.Find(enrollNumber);
                if (row != null) change(row);
            });
        }

        public bool SetUserCard(int enrollNumber, string card) => ApplyToUser(enrollNumber, row => row["card"] = card);

        public bool DeleteUser(int enrollNumber) => ApplyToUser(enrollNumber, row => Users.Rows.Remove(row));

        /// <summary>The users of the terminal (enrollNumber 0: all of them).</summary>
        public DataTable GetUsers(int enrollNumber)
        {
            if (!Connected) { Fail("Terminal desligado"); return null; }
            DataTable copy = Users.Clone();
            foreach (DataRow row in Users.Rows)
                if ((enrollNumber == 0 || (int)row["dwEnrollNumber"] == enrollNumber)) copy.ImportRow(row);
            return copy;
        }

        public bool ClearUsers() => Apply(() => Users.Clear());

        public bool ClearAdministrators() => Apply(() =>
        {
            foreach (DataRow row in Users.Rows) row["privilege"] = 0;
        });

        public bool ClearLogs() => Apply(() => Logs.Clear());

        public bool ClearAllData() => Apply(() => { Users.Clear(); Logs.Clear(); });

        public bool SetSetting(string key, string value) => Apply(() => Settings[key] = value);

        public bool RemoveSetting(string key)
        {
            if (!Settings.ContainsKey(key)) return Fail("Configuração " + key + " não existe");
            return Apply(() => Settings.Remove(key));
        }

        public string ReadConfig() => Connected ? string.Join(";", Settings.Select(s => s.Key + "=" + s.Value)) : null;

        public string ReadSystemInfo() => Connected ? string.Format("Users={0};Logs={1};Restarts={2}", GetUsers(0).Rows.Count, Logs.Count, Restarts) : null;

        public void SetAccessPeriodOfTime(DateTime startTime1, DateTime stopTime1, DateTime startTime2, DateTime stopTime2, DateTime startTime3, DateTime stopTime3)
        {
            SetSetting("accessTime", string.Join("|", new[] { startTime1, stopTime1, startTime2, stopTime2, startTime3, stopTime3 }.Select(d => d.ToString("HH:mm"))));
        }

        public void SetDeviceTime(int deviceTimeZone)
        {
            if (!Connected) return;
            DeviceTimeZone = deviceTimeZone;
            ClockSetAt = DateTime.Now;
        }

        public void WriteToLCD(int line, int column, string message)
        {
            LcdText = message;
        }

        public string getDoorName() => Name;

        public bool PulseRelay(int relay, int seconds)
        {
            if (!Connected) return Fail("Terminal desligado");
            RelayPulses[relay] = RelayPulses.TryGetValue(relay, out int n) ? n + 1 : 1;
            return true;
        }

        public void SendPictureLedPanel(int window, int width, int height, string bmpPath)
        {
            LedWindows[window] = bmpPath;
        }

        public void SendTextLedPanel(int window, string text, string textColor, int font)
        {
            LedWindows[window] = text;
        }

        public string ScreenShot() => Connected ? CurrentImage : "";

        private T WaitFor<T>(Func<T> taken, Action reset, int timeoutMs) where T : class
        {
            lock (_waitLock)
            {
                reset();
                DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
                for (TimeSpan left = end - DateTime.Now; taken() == null && left > TimeSpan.Zero; left = end - DateTime.Now) Monitor.Wait(_waitLock, left);
                return taken();
            }
        }

        /// <summary>Waits for the next card presented to the reader.</summary>
        public string ReadCard(int timeoutMs) => Connected ? WaitFor(() => _cardPresented, () => _cardPresented = null, timeoutMs) : null;

        /// <summary>Waits for the next finger placed on the sensor and returns its template.</summary>
        public byte[] Enroll(int timeoutMs) => Connected ? WaitFor(() => _fingerPlaced, () => _fingerPlaced = null, timeoutMs) : null;
        #endregion

        #region physical acts
        public void IdentifyUser(int enrollNumber, int verifyMethod, int attState = 0, string doorId = "-1", int eventType = -1, int tnaEvent = -1, string workCode = "-1")
        {
            DeviceConnVerifyEventArgs e = new DeviceConnVerifyEventArgs
            {
                IdDevice = DeviceType == DevicesType.Anviz ? IdAnviz : IdDevice, EnrollNumber = enrollNumber, DoorID = doorId, AttState = attState,
                IpAddressDevice = Ip, MovementDate = DateTime.Now, NameDevice = Name, VerifyMethod = verifyMethod, EventType = eventType,
                TnaEvent = tnaEvent, WorkCode = workCode
            };
            Logs.Add(enrollNumber + ";" + e.MovementDate.ToString("yyyy-MM-dd HH:mm:ss"));
            (DeviceType == DevicesType.Anviz ? OnVerifyUserAnviz : OnVerifyUser)?.Invoke(this, e);
        }

        public void PresentCard(string card, int doorType = 1)
        {
            lock (_waitLock) { _cardPresented = card; Monitor.PulseAll(_waitLock); }
            OnVerifyCardKimaldi?.Invoke(this, new CardVerifyKimaldiEventArgs
            {
                IdDevice = IdDevice, CommonIdDevice = IdDevice, IpAddressDevice = Ip, AllCardInfo = card, CardNumber = card, DoorType = doorType
            });
        }

        public void PlaceFinger(byte[] template)
        {
            lock (_waitLock) { _fingerPlaced = template; Monitor.PulseAll(_waitLock); }
        }

        public void PressKey(string key) => OnKimaldiKey?.Invoke(this, new KimaldiKeyEventArgs { IdDevice = IdDevice, Key = key });

        public void PressButton() => OnKimaldiButtonClick?.Invoke(this, EventArgs.Empty);

        public void ChangeDigitalInputs(Hashtable inputs)
        {
            foreach (DictionaryEntry input in inputs) DigitalInput[input.Key] = input.Value;
            OnKimaldiDigitalInput?.Invoke(this, new KimaldiOnDigitalInputEventArgs { IdDevice = IdDevice, DigitalInputs = (Hashtable)DigitalInput.Clone() });
        }

        public void ChangeDoorStatus(int door, bool open) => OnDoorStatusChanged?.Invoke(this, new DoorStatusEventArgs { IdDevice = IdDevice, Door = door, Open = open });

        public void TriggerInbioEvent() => OnInbioEventTrigger?.Invoke(this, EventArgs.Empty);

        public void ReadTagUHF(string tag) => OnTagUHFReceived?.Invoke(this, new ActiveTagReceivedEventArgs { Number = tag });

        public void ReaderScheduleElapsed() => OnUHFReaderSchedule?.Invoke(this, EventArgs.Empty);

        public void ReceiveActiveTag(string tag) => onReceiveNewActiveTag?.Invoke(this, new ActiveTagReceivedEventArgs { Number = tag });

        public void ReceiveActiveTagList(Hashtable list, bool update)
        {
            if (update) onReceiveUpdatesMembersCumulativeListActiveTag?.Invoke(this, new ActiveCumulativeListUpdateRecievedEventArgs { IdDevice = IdDevice, UpdateMemberscumulativeList = list });
            else onReceiveNewCumulativeListActiveTag?.Invoke(this, new ActiveTagCumulativeListReceivedEventArgs { IdDevice = IdDevice, CumulativeList = list });
        }

        public void ReadPlate(string plate, string imageFile)
        {
            CurrentImage = imageFile;
            OnLprPlateReceived?.Invoke(this, new LprPlateReceived { Ip = Ip, DeviceName = Name, Plate = plate, FileName = imageFile, IdDevice = IdDevice });
        }

        public void CountPeople(int entries, int exits, int type)
        {
            OnCountPeopleReceived?.Invoke(this, new CountPeopleReceived
            {
                Ip = Ip, DeviceName = Name, IdDevice = IdDevice, NumberEntries = entries, NumberExits = exits, Type = type,
                Str = string.Format("IN={0};OUT={1};TYPE={2}", entries, exits, type)
            });
        }
        #endregion
    }

    public class ActiveTagReceivedEventArgs : EventArgs { public string Number { get; set; } }

    public class ActiveTagCumulativeListReceivedEventArgs : EventArgs
    {
        public string IdDevice { get; set; }
        public Hashtable CumulativeList { get; set; }
    }

    public class ActiveCumulativeListUpdateRecievedEventArgs : EventArgs
    {
        public string IdDevice { get; set; }
        public Hashtable UpdateMemberscumulativeList { get; set; }
    }

    public class CardVerifyKimaldiEventArgs : EventArgs
    {
        public string IdDevice { get; set; }
        public string CommonIdDevice { get; set; }
        public string IpAddressDevice { get; set; }
        public string AllCardInfo { get; set; }
        public int DoorType { get; set; }
        public string CardNumber { get; set; }
    }

    public class KimaldiOnDigitalInputEventArgs : EventArgs
    {
        public string IdDevice { get; set; }
        public Hashtable DigitalInputs { get; set; }
    }

    public class KimaldiKeyEventArgs : EventArgs
    {
        public string IdDevice { get; set; }
        public string Key { get; set; }
    }

    public class DoorStatusEventArgs : EventArgs
    {
        public string IdDevice { get; set; }
        public int Door { get; set; }
        public bool Open { get; set; }
    }

    public class DeviceConnVerifyEventArgs : EventArgs
    {
        public string IdDevice { get; set; }
        public int EnrollNumber { get; set; }
        public string DoorID { get; set; }
        public int AttState { get; set; }
        public string IpAddressDevice { get; set; }
        public DateTime MovementDate { get; set; }
        public string NameDevice { get; set; }
        public int VerifyMethod { get; set; }
        public int EventType { get; set; }
        public int TnaEvent { get; set; }
        public string WorkCode { get; set; }
    }

    public class LprPlateReceived : EventArgs
    {
        public string Ip { get; set; }
        public string DeviceName { get; set; }
        public string Plate { get; set; }
        public string FileName { get; set; }
        public string IdDevice { get; set; }
    }

    public class CountPeopleReceived : EventArgs
    {
        public string Ip { get; set; }
        public string DeviceName { get; set; }
        public string Str { get; set; }
        public string IdDevice { get; set; }
        public int NumberEntries { get; set; }
        public int NumberExits { get; set; }
        public int Type { get; set; }
    }
}
