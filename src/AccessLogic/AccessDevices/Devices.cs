/*
 * Turns the rows of one client's devices table into terminal connections and business device
 * types, and reads and writes the tables around them: users sent to terminals, door
 * configurations, people counts and the push-server licence. AllDevices builds a cache of
 * DeviceConnection objects once. It classifies each model through GetDeviceType, which tries
 * TypeOfConnection first, then a DeviceType member of the same name, then the "Suprema" prefix.
 * The same classification drives GetDeviceTypeOids and GetFingerPrintType. The cache stays in
 * _allDevices until CleanPushServer stops the push servers and clears it, so the next AllDevices
 * read rebuilds everything from the table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AccessLogic.AccessEntities;
using AccessUtils;
using DeviceConnections;
using KimaldiKeyboardManager;

namespace AccessLogic.AccessDevices
{
    /// <summary>The devices table and the terminals it describes.</summary>
    public class Devices
    {
        /// <summary>
        /// The business type a connection model is classified into. GetFingerPrintType and the
        /// server choice in AllDevices test member names as text, so a name containing "Suprema" or
        /// "Anviz" decides the template family and the server a terminal gets.
        /// </summary>
        public enum DeviceType
        {
            /// <summary>
            /// GetDeviceType matches a DevicesType name to a member with the same name, so adding a
            /// member named like a connection model changes how that model is classified.
            /// </summary>
            Anviz, AnvizBioBridge, Biometrico, ControlCardKimaldi, DEVTYPE_ANVIZ, DEVTYPE_ANVIZ_7400K, DEVTYPE_ANVIZ_T50N, DEVTYPE_ANVIZ_USB,
            DEVTYPE_BIOMETRIC, DEVTYPE_CACCESS3, DEVTYPE_COUNTPEOPLE, DEVTYPE_GPRS, DEVTYPE_ICLOCK, DEVTYPE_INGECOM, DEVTYPE_KIMALDI,
            DEVTYPE_KIMALDI_BIOMAX2, DEVTYPE_LEDPANEL, DEVTYPE_LPR, DEVTYPE_MARKTRACE, DEVTYPE_MOBILE, DEVTYPE_NG_SPEED, DEVTYPE_PCBOXTV,
            DEVTYPE_PROMAG_USB, DEVTYPE_RASPBERRY, DEVTYPE_SUPREMA_2, DEVTYPE_SUPREMA_BIOENTRY_PLUS, DEVTYPE_SUPREMA_BIOENTRY_W,
            DEVTYPE_SUPREMA_BIOLITE, DEVTYPE_SUPREMA_BIOSTATION, DEVTYPE_SUPREMA_BIOSTATION_2, DEVTYPE_SUPREMA_DSTATION,
            DEVTYPE_SUPREMA_FACESTATION, DEVTYPE_SUPREMA_USB, DEVTYPE_SUPREMA_XPASS, DEVTYPE_SUPREMA_XPASS2, DEVTYPE_SUPREMA_XSTATION,
            DEVTYPE_T53, DEVTYPE_TA50, DEVTYPE_UNKNOWN, DEVTYPE_VIRDI, DEVTYPE_VIRDI_USB, DEVTYPE_ZKBIO, DEVTYPE_ZKIFACE, DEVTYPE_ZKPATROL,
            DEVTYPE_ZKRFID, DEVTYPE_ZKRFID_MIFARE, DEVTYPE_ZKUSB_V10, DEVTYPE_ZKUSB_V9, DEVTYPE_ZKWORKCODE, DEVTYPE_ZK_USBSLK, IPhone,
            Inbio160, Inbio260, InbioD2KL1, InbioFaceStation, InbioPro, InbioSerial, KimaldiKeyboard, LprHIKVision, LprINTELBRAS, PCBoxTV,
            SensorMag, SolusExep01, Suprema, SupremaBioMini, SupremaBioMiniCR, SupremaDuoS, SupremaEntryPass, SupremaFaceStation2,
            SupremaFingerCardController, SupremaSDKOTG, SupremaSdk, SupremaSlave, SupremaSync, UHF, Virdi
        }

        // connection families whose events are registered like those of another business type
        private static readonly Dictionary<DeviceConnection.DevicesType, DeviceType> TypeOfConnection = new Dictionary<DeviceConnection.DevicesType, DeviceType>
        {
            { DeviceConnection.DevicesType.Multiscan, DeviceType.Biometrico }, { DeviceConnection.DevicesType.MultiscanGefran, DeviceType.Biometrico },
            { DeviceConnection.DevicesType.ControlCardKimaldi, DeviceType.ControlCardKimaldi }, { DeviceConnection.DevicesType.KimaldiKeyboard, DeviceType.KimaldiKeyboard },
            { DeviceConnection.DevicesType.Kimaldi8Op8Ip, DeviceType.SensorMag }, { DeviceConnection.DevicesType.Kimaldi8Op16Ip, DeviceType.SensorMag },
            { DeviceConnection.DevicesType.Kimaldi24Combined, DeviceType.SensorMag }, { DeviceConnection.DevicesType.Kimaldi64Combined, DeviceType.SensorMag },
            { DeviceConnection.DevicesType.VirdiAC25Inox, DeviceType.SensorMag }, { DeviceConnection.DevicesType.Virdi208, DeviceType.SensorMag },
            { DeviceConnection.DevicesType.ZKInbioEntryAccess, DeviceType.InbioPro }, { DeviceConnection.DevicesType.ColossusPCBOX, DeviceType.InbioPro },
            { DeviceConnection.DevicesType.InbioArc, DeviceType.InbioPro }, { DeviceConnection.DevicesType.UHFIndusthinoAR88L, DeviceType.UHF },
            { DeviceConnection.DevicesType.ZkTecoC3BioAccessPanel, DeviceType.DEVTYPE_CACCESS3 }, { DeviceConnection.DevicesType._DEV_C3, DeviceType.DEVTYPE_CACCESS3 },
            { DeviceConnection.DevicesType._DEV_INBIO160_INBIO260, DeviceType.DEVTYPE_BIOMETRIC }, { DeviceConnection.DevicesType.VirdiServerBiometric, DeviceType.Virdi },
            { DeviceConnection.DevicesType.USB100LPR, DeviceType.LprHIKVision }, { DeviceConnection.DevicesType.USB100PeopleCounter, DeviceType.LprHIKVision },
            { DeviceConnection.DevicesType.KDEV_ID20, DeviceType.DEVTYPE_KIMALDI }, { DeviceConnection.DevicesType.KDEV_ID30, DeviceType.DEVTYPE_KIMALDI }
        };

        /// <summary>
        /// Passed to every Db call and to each PushServerService, so all queries and push servers
        /// of this instance work on that client's data.
        /// </summary>
        private readonly string _clientId;
        /// <summary>
        /// Null until AllDevices is first read, and again after CleanPushServer; otherwise it holds
        /// idDevices keys mapped to DeviceConnection values.
        /// </summary>
        private Hashtable _allDevices;

        public Devices(string clientId)
        {
            _clientId = clientId;
        }

        /// <summary>
        /// Runs the query on every read; nothing here caches it, so each access returns a fresh
        /// table.
        /// </summary>
        public DataTable DtDevices => Db.GetDataTable(_clientId, "SELECT * FROM devices");

        /// <summary>One terminal per device row (idDevices -> DeviceConnection); ADMS and Suprema terminals share one server per port, each Virdi terminal has its own.</summary>
        public Hashtable AllDevices
        {
            get
            {
                // After the first build, devices added to the table are not seen until
                // CleanPushServer clears the cache.
                if (_allDevices != null) return _allDevices;
                Hashtable devices = new Hashtable();
                // Keys are "kind:port" and live only for this build. For example, two ADMS rows on
                // port 8088 share one PushServerService, while a Suprema row on 8088 gets its own
                // server because its key is "suprema:8088".
                Dictionary<string, object> servers = new Dictionary<string, object>();
                foreach (DataRow row in DtDevices.Rows)
                {
                    // The columns are cast directly, so a null enabled/port value, or a model or
                    // timeTrackModel text that names no enum member, throws here and no cache is
                    // stored.
                    DeviceConnection device = new DeviceConnection
                    {
                        IdDevice = row["idDevices"].ToString(), Name = row["name"].ToString(), Enable = (bool)row["enabled"],
                        Ip = row["ipAddress"].ToString(), Port = (int)row["port"], CommunicationLogin = row["communicationLogin"].ToString(),
                        CommunicationPassword = row["communicationPassword"].ToString(), IsAdms = (bool)row["isAdms"], IsIntegrated = (bool)row["isIntegrated"],
                        NeedCardConversion = (bool)row["needCardConversion"], DeviceTimeZone = (int)row["deviceTimeZone"], IdAnviz = row["idAnviz"].ToString(),
                        DeviceType = (DeviceConnection.DevicesType)Enum.Parse(typeof(DeviceConnection.DevicesType), row["model"].ToString()),
                        TimeTrackDeviceType = (DeviceConnection.TimeTrackDevicesType)Enum.Parse(typeof(DeviceConnection.TimeTrackDevicesType), row["timeTrackModel"].ToString())
                    };
                    // The type is used only to pick the server below; the connection keeps its raw
                    // DevicesType.
                    DeviceType type = GetDeviceType(device.DeviceType);
                    // IsAdms is tested first, so an ADMS terminal of a Suprema type gets the push
                    // server and not a Suprema server.
                    if (device.IsAdms)
                        device._pushServer = (PushServer.PushServerService)Server(servers, "push", device.Port, () => new PushServer.PushServerService(_clientId, device.Port));
                    else if (type.ToString().StartsWith("Suprema"))
                        device._supremaServer = (SupremaServer.SupremaServerService)Server(servers, "suprema", device.Port, () => new SupremaServer.SupremaServerService());
                    else if (type == DeviceType.Virdi)
                        device._virdiServer = new VirdiServer.VirdiServerService();
                    // A repeated idDevices overwrites the earlier entry, leaving the last row
                    // read.
                    devices[device.IdDevice] = device;
                }
                // The cache is stored only after every row has been built.
                return _allDevices = devices;
            }
        }

        /// <summary>
        /// Calls create only when the key is missing, so one server instance exists per kind and
        /// port within a servers dictionary.
        /// </summary>
        private static object Server(Dictionary<string, object> servers, string kind, int port, Func<object> create)
        {
            string key = kind + ":" + port;
            if (!servers.ContainsKey(key)) servers[key] = create();
            return servers[key];
        }

        /// <summary>
        /// Searches the given table in memory without touching the database. Quotes are doubled for
        /// the Select expression, so O'1 becomes 'O''1'; a null id is searched as ''. Returns null
        /// when no row matches.
        /// </summary>
        private static DataRow Row(DataTable dtDevices, string idDevice)
        {
            return dtDevices.Select("idDevices = '" + (idDevice ?? "").Replace("'", "''") + "'").FirstOrDefault();
        }

        /// <summary>
        /// False when the device is missing or its idParkingLots is null.
        /// </summary>
        public static bool IsParkingLotControler(DataTable dtDevices, string idDevice) => Row(dtDevices, idDevice) is DataRow row && row["idParkingLots"] != DBNull.Value;

        /// <summary>
        /// False when the device is missing; otherwise the processMoviments column must hold a
        /// bool.
        /// </summary>
        public static bool MustDeviceProcessMoviments(DataTable dtDevices, string idDevice) => Row(dtDevices, idDevice) is DataRow row && (bool)row["processMoviments"];

        /// <summary>
        /// Returns an empty string when the device is missing.
        /// </summary>
        public static string GetDeviceName(DataTable dtDevices, string idDevice) => Row(dtDevices, idDevice)?["name"].ToString() ?? "";

        /// <summary>
        /// DEVTYPE_UNKNOWN when the row is missing; a model text that names no DevicesType member
        /// makes Enum.Parse throw.
        /// </summary>
        public static DeviceType GetDeviceType(DataTable dtDevices, string idDevice)
        {
            DataRow row = Row(dtDevices, idDevice);
            return row == null ? DeviceType.DEVTYPE_UNKNOWN
                : GetDeviceType((DeviceConnection.DevicesType)Enum.Parse(typeof(DeviceConnection.DevicesType), row["model"].ToString()));
        }

        /// <summary>
        /// Classifies in three steps, for example: Multiscan is found in TypeOfConnection and gives
        /// Biometrico. A model whose name is also a DeviceType member gives that member. Any other
        /// model starting with "Suprema" gives Suprema, and everything else gives DEVTYPE_UNKNOWN.
        /// </summary>
        public static DeviceType GetDeviceType(DeviceConnection.DevicesType devicesType)
        {
            // The map is checked before the name match, so an entry here overrides a DeviceType
            // member of the same name.
            if (TypeOfConnection.TryGetValue(devicesType, out DeviceType type)) return type;
            if (Enum.TryParse(devicesType.ToString(), out type)) return type;
            return devicesType.ToString().StartsWith("Suprema") ? DeviceType.Suprema : DeviceType.DEVTYPE_UNKNOWN;
        }

        /// <summary>
        /// Works on the classified type, but keeps the raw model for the cases the classification
        /// merges.
        /// </summary>
        public static string GetDeviceTypeOids(DeviceConnection.DevicesType devicesType)
        {
            switch (GetDeviceType(devicesType))
            {
                case DeviceType.Anviz: return Oids.oidDevicesTypeAnviz;
                case DeviceType.DEVTYPE_BIOMETRIC: case DeviceType.InbioPro: case DeviceType.InbioFaceStation: return Oids.oidDevicesTypeZKInbio;
                case DeviceType.DEVTYPE_CACCESS3: return Oids.oidDevicesTypeZKC3;
                case DeviceType.ControlCardKimaldi: case DeviceType.KimaldiKeyboard: case DeviceType.DEVTYPE_KIMALDI: return Oids.oidDevicesTypeKimaldi;
                case DeviceType.Virdi: return Oids.oidDevicesTypeVirdi;
                case DeviceType.PCBoxTV: return Oids.oidDevicesTypePCboxTV;
                // USB100LPR and USB100PeopleCounter both classify as LprHIKVision, so only the raw
                // model tells the people counter apart.
                case DeviceType.LprHIKVision: return devicesType == DeviceConnection.DevicesType.USB100PeopleCounter ? Oids.oidDevicesTypeCountPeople : Oids.oidDevicesTypeLPR;
                // Covers every type not listed above. SupremaBioMini contains SUPREMA, is BIOSTAR
                // and gets oidDevicesTypeSuprema2; DEVTYPE_ANVIZ_USB is not the Anviz member, so
                // it gets the generic oidDevicesType.
                default: return GetFingerPrintType(GetDeviceType(devicesType)) == FingerPrints.FPrintType.BIOSTAR ? Oids.oidDevicesTypeSuprema2 : Oids.oidDevicesType;
            }
        }

        /// <summary>
        /// Checks the upper-cased name, ANVIZ first. AnvizBioBridge gives ANVIZ,
        /// DEVTYPE_SUPREMA_XPASS gives BIOSTAR, and anything else, DEVTYPE_UNKNOWN included, gives
        /// ZK.
        /// </summary>
        public static FingerPrints.FPrintType GetFingerPrintType(DeviceType deviceType)
        {
            string name = deviceType.ToString().ToUpper();
            return name.Contains("ANVIZ") ? FingerPrints.FPrintType.ANVIZ : name.Contains("SUPREMA") ? FingerPrints.FPrintType.BIOSTAR : FingerPrints.FPrintType.ZK;
        }

        /// <summary>Pulses the relay of the door (for the device's release time when no time is given).</summary>
        public bool GrantAccess(string idDevice, DeviceConnection device, int relayNumber, int time = -1)
        {
            // With no connection nothing is pulsed and no query runs.
            if (device == null) return false;
            // Only a negative time reads the device's releaseTime, so an explicit 0 is passed on
            // as 0; a null scalar result also gives 0.
            if (time < 0) time = Convert.ToInt32(Db.ExecuteScalar(_clientId, "SELECT releaseTime FROM devices WHERE idDevices = @p0", idDevice) ?? 0);
            // The result is whatever PulseRelay reports.
            return device.PulseRelay(relayNumber, time);
        }

        public void DenyAccess(string idDevice, DeviceConnection device, int relayDenyNumber)
        {
            // A deny relay number of 0 or less means none is set, and nothing is pulsed.
            if (device != null && relayDenyNumber > 0) device.PulseRelay(relayDenyNumber, 1);
        }

        public KeyboardManager.AutenticationType GetAutenticationType(string idDevice)
        {
            object type = Db.ExecuteScalar(_clientId, "SELECT autenticationType FROM devices WHERE idDevices = @p0", idDevice);
            // A null result falls back to EMPLOYEE_VISITOR; any stored text must name a member, or
            // Enum.Parse throws.
            return (KeyboardManager.AutenticationType)Enum.Parse(typeof(KeyboardManager.AutenticationType), (string)type ?? "EMPLOYEE_VISITOR");
        }

        /// <summary>
        /// Each lookup returns every matching row, which may be none or several.
        /// </summary>
        public DataTable GetDevicesById(string idDevice) => Db.GetDataTable(_clientId, "SELECT * FROM devices WHERE idDevices = @p0", idDevice);
        public DataTable GetDevicesByIp(string ip) => Db.GetDataTable(_clientId, "SELECT * FROM devices WHERE ipAddress = @p0", ip);
        public DataTable GetDevicesBySerialNumber(string serialNumber) => Db.GetDataTable(_clientId, "SELECT * FROM devices WHERE serialNumber = @p0", serialNumber);
        public DataTable GetDevicesByIdAnviz(string idDevice) => Db.GetDataTable(_clientId, "SELECT * FROM devices WHERE idAnviz = @p0", idDevice);
        public DataTable GetDevicesByNumber(string number) => Db.GetDataTable(_clientId, "SELECT * FROM devices WHERE number = @p0", number);

        /// <summary>
        /// Yields an empty table when that door has no configuration row.
        /// </summary>
        public DataTable GetInbioDoorName(string idDevice, int doorNumber) =>
            Db.GetDataTable(_clientId, "SELECT doorName FROM devicesInbioConfigurations WHERE idDevices = @p0 AND doorNumber = @p1", idDevice, doorNumber);

        /// <summary>
        /// Rows come in door order so callers can walk the doors by index.
        /// </summary>
        public DataTable getDevicesInbioConfigurations(string idDevice) =>
            Db.GetDataTable(_clientId, "SELECT * FROM devicesInbioConfigurations WHERE idDevices = @p0 ORDER BY doorNumber", idDevice);

        /// <summary>
        /// Covers every device; callers filter the result by idDevices themselves.
        /// </summary>
        public DataTable GetAllDevicesOpenTimeZones() => Db.GetDataTable(_clientId, "SELECT idDevices, idTimeZones, relay FROM devicesOpenTimeZones");

        public DataTable GetFactoryRegisterVehicles() => Db.GetDataTable(_clientId, "SELECT * FROM factoryRegisterVehicles ORDER BY arriveTime");

        /// <summary>The visitors sent to the device with those doors.</summary>
        public DataTable GetVisitorsInDevice(string idDevice, int doorsInBio) =>
            Db.GetDataTable(_clientId, "SELECT v.idVisitors, v.number FROM usersDevices u JOIN visitors v ON v.idVisitors = u.idVisitors WHERE u.idDevices = @p0 AND u.doorsInBio = @p1",
                idDevice, doorsInBio);

        /// <summary>
        /// The inner join adds the panel size of the message's device; messages whose device row is
        /// gone are left out.
        /// </summary>
        public DataTable GetDevicesLedPanelMessages(string idDevice) =>
            Db.GetDataTable(_clientId, "SELECT m.*, d.ledPanelWidth, d.ledPanelHeight FROM ledPanelMessages m JOIN devices d ON d.idDevices = m.idDevices WHERE m.idDevices = @p0", idDevice);

        /// <summary>The last register of each people counter in the list ("'id1', 'id2'").</summary>
        public DataTable GetLastCountPeopleRegisterByDevices(string idDevicesInList) =>
            Db.GetDataTable(_clientId, "SELECT DISTINCT ON (idDevices) entryValue, exitValue FROM countPeople WHERE idDevices = ANY(@p0) ORDER BY idDevices, date DESC, idCountPeople DESC",
                (object)idDevicesInList.Split(',').Select(id => id.Trim().Trim('\'')).ToArray());

        public DataTable GetTaskManagementByCode(string code) => Db.GetDataTable(_clientId, "SELECT * FROM taskManagement WHERE code = @p0", code);

        /// <summary>The employees and visitors sent to the device.</summary>
        public DataTable GetUsersInDevice(string idDevice) => Db.GetDataTable(_clientId, "SELECT * FROM usersDevices WHERE idDevices = @p0 ORDER BY number", idDevice);

        /// <summary>
        /// Takes idDevice first, while AddVisitorToDevice takes idVisitor first; both end in
        /// AddToDevice.
        /// </summary>
        public void AddUserToDevice(string idDevice, string idEmployee, int doorsInBio, int privilege, int hasPassword, int hasCard, int hasFingerPrint, int hasFace,
            int hasPalm, int enabled, int number)
        {
            AddToDevice(idDevice, idEmployee, null, doorsInBio, privilege, hasPassword, hasCard, hasFingerPrint, hasFace, hasPalm, enabled, number);
        }

        public void AddVisitorToDevice(string idVisitor, string idDevice, int doorsInBio, int privilege, int hasPassword, int hasCard, int hasFingerPrint, int hasFace,
            int hasPalm, int enabled, int number)
        {
            AddToDevice(idDevice, null, idVisitor, doorsInBio, privilege, hasPassword, hasCard, hasFingerPrint, hasFace, hasPalm, enabled, number);
        }

        /// <summary>
        /// Callers set only one of idEmployee and idVisitor and pass null for the other.
        /// </summary>
        private void AddToDevice(string idDevice, string idEmployee, string idVisitor, int doorsInBio, int privilege, int hasPassword, int hasCard,
            int hasFingerPrint, int hasFace, int hasPalm, int enabled, int number)
        {
            // Removes whatever row already holds that number on the device, so a number stays
            // unique per device. Adding visitor 7 therefore replaces employee 7 on the same
            // device.
            DelNumberInDevice(idDevice, number);
            Db.ExecuteNonQuery(_clientId, "INSERT INTO usersDevices (idDevices, idEmployees, idVisitors, number, doorsInBio, privilege, hasPassword, hasCard, " +
                "hasFingerPrint, hasFace, hasPalm, enabled) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11)",
                idDevice, idEmployee, idVisitor, number, doorsInBio, privilege, hasPassword, hasCard, hasFingerPrint, hasFace, hasPalm, enabled);
        }

        /// <summary>
        /// Removes every row of that employee on the device, whatever its number.
        /// </summary>
        public void DelUserInDevice(string idDevice, string idEmployee) =>
            Db.ExecuteNonQuery(_clientId, "DELETE FROM usersDevices WHERE idDevices = @p0 AND idEmployees = @p1", idDevice, idEmployee);

        public void DelNumberInDevice(string idDevice, int number) =>
            Db.ExecuteNonQuery(_clientId, "DELETE FROM usersDevices WHERE idDevices = @p0 AND number = @p1", idDevice, number);

        public void DeleteAllUsersInDevice(string idDevice) => Db.ExecuteNonQuery(_clientId, "DELETE FROM usersDevices WHERE idDevices = @p0", idDevice);

        /// <summary>
        /// Drops the commands already delivered to the ADMS terminals through the push server, stops the push servers and lets the
        /// terminals go: the next AllDevices builds them and their servers again from the devices table.
        /// </summary>
        public void CleanPushServer()
        {
            // Only finished commands of ADMS devices are removed; pending ones stay for the
            // rebuilt servers.
            Db.ExecuteNonQuery(_clientId, "DELETE FROM commandsDevices WHERE done AND idDevices IN (SELECT idDevices FROM devices WHERE isAdms)");
            // Does nothing when the cache was never built. Terminals sharing one push server call
            // stopService on that same instance once each.
            foreach (DeviceConnection device in _allDevices?.Values ?? new ArrayList()) device._pushServer?.stopService();
            // Suprema and Virdi server objects are not stopped here; they are only released with
            // the cache.
            _allDevices = null;
        }

        public void UpdatePushServerLicence(int numberUsers, int numberUsersCloud)
        {
            // The table is emptied first, so after the insert it holds exactly one licence row.
            Db.ExecuteNonQuery(_clientId, "DELETE FROM pushServerLicence");
            Db.ExecuteNonQuery(_clientId, "INSERT INTO pushServerLicence (numberUsers, numberUsersCloud) VALUES (@p0, @p1)", numberUsers, numberUsersCloud);
        }

        /// <summary>
        /// The type value is stored as given; nothing here checks it.
        /// </summary>
        public void AddCountPeople(string idDevice, int numberEntries, int numberExits, int type) =>
            Db.ExecuteNonQuery(_clientId, "INSERT INTO countPeople (idDevices, entryValue, exitValue, type) VALUES (@p0, @p1, @p2, @p3)", idDevice, numberEntries, numberExits, type);

        public void AddAccessZonesCapacityLog(string idAccessZones, int status, int count, int maxCapacity) =>
            Db.ExecuteNonQuery(_clientId, "INSERT INTO accessZonesCapacityLog (idAccessZones, status, count, maxCapacity) VALUES (@p0, @p1, @p2, @p3)",
                idAccessZones, status, count, maxCapacity);

        /// <summary>
        /// Uses the database clock, not the local one.
        /// </summary>
        public void UpdateLastCommunication(string idDevice) =>
            Db.ExecuteNonQuery(_clientId, "UPDATE devices SET lastCommunication = now() WHERE idDevices = @p0", idDevice);

        /// <summary>From now on no earlier entry counts for the anti-passback rule.</summary>
        public void ResetAntiPassBack() => Db.ExecuteNonQuery(_clientId, "INSERT INTO antiPassBackResets DEFAULT VALUES");
    }
}
