using System;
using System.Collections;
using System.Data;
using AccessUtils;

namespace AccessLogic.AccessDevices
{
    /// <summary>A door of a device: the relays it opens and the direction of its movements.</summary>
    public class Doors
    {
        public enum DoorMovType { DoorClose }

        private readonly string _clientId;

        public Doors(string clientId)
        {
            _clientId = clientId;
        }

        public int RelayNumber { get; private set; } = 1;
        public int RelayDenyNumber { get; private set; }
        public string IdDoor { get; private set; } = Oids.oidDoors;
        public string DoorMovimentType { get; set; } = Oids.oidDoorMovimentTypeEntry;
        public string MovimentType { get; set; } = "-1";
        public string DoorName { get; set; } = "";
        public string DoorTypeName { get; private set; } = "";

        /// <summary>The device whose relay opens this door (the door's own device unless a relay board does).</summary>
        internal string IdDeviceRelay { get; private set; }

        /// <summary>The door of the device for that direction (or its first door; a default door when it has none).</summary>
        internal static Doors GetDoor(string clientId, string idDevice, string doorMovimentType)
        {
            DataTable door = Db.GetDataTable(clientId, "SELECT * FROM doors WHERE idDevices = @p0 ORDER BY (doorMovimentType = @p1) DESC, doorType LIMIT 1", idDevice, doorMovimentType);
            return door.Rows.Count > 0 ? FromRow(clientId, door.Rows[0]) : new Doors(clientId) { IdDeviceRelay = idDevice, DoorMovimentType = doorMovimentType };
        }

        /// <summary>Puts in deviceDoors, under idDevice, the device's doors by door type.</summary>
        public Hashtable GetDeviceDoors(Hashtable deviceDoors, string idDevice)
        {
            Hashtable doors = new Hashtable();
            foreach (DataRow row in Db.GetDataTable(_clientId, "SELECT * FROM doors WHERE idDevices = @p0", idDevice).Rows)
                doors[(int)row["doorType"]] = FromRow(_clientId, row);
            deviceDoors[idDevice] = doors;
            return deviceDoors;
        }

        internal static Doors FromRow(string clientId, DataRow row)
        {
            return new Doors(clientId)
            {
                IdDoor = row["idDoors"].ToString(), RelayNumber = (int)row["relayNumber"], RelayDenyNumber = (int)row["relayDenyNumber"],
                DoorMovimentType = row["doorMovimentType"].ToString(), DoorName = row["name"].ToString(), DoorTypeName = row["doorTypeName"].ToString(),
                IdDeviceRelay = row["idDevicesRelay"] == DBNull.Value ? row["idDevices"].ToString() : row["idDevicesRelay"].ToString()
            };
        }
    }

    /// <summary>The hours at which a device lets people through.</summary>
    public class DevicesSchedules
    {
        private readonly string _clientId;
        private DataRow _block;

        public DevicesSchedules(string clientId)
        {
            _clientId = clientId;
        }

        /// <summary>Six times "HH:mm|HH:mm|HH:mm|HH:mm|HH:mm|HH:mm": access, tolerance and house start/stop.</summary>
        public static void GetTimePeriods(string command, ref DateTime initAccessTime, ref DateTime endAccessTime, ref DateTime initToldAccessTime,
            ref DateTime endToldAccessTime, ref DateTime initHouseAccessTime, ref DateTime endHouseAccessTime)
        {
            string[] times = command.Split('|');
            DateTime Time(int i) => DateTime.Today.Add(TimeSpan.Parse(times[i]));
            initAccessTime = Time(0);
            endAccessTime = Time(1);
            initToldAccessTime = Time(2);
            endToldAccessTime = Time(3);
            initHouseAccessTime = Time(4);
            endHouseAccessTime = Time(5);
        }

        public void InitializeThisClassVariables()
        {
            _block = null;
        }

        /// <summary>True when the device has no schedule, or the date falls in one of its blocks for that day of the week.</summary>
        public bool IsMovementInSchedule(string idDevice, DateTime date, ref DevicesSchedules devicesSchedules)
        {
            DataTable blocks = Db.GetDataTable(_clientId, "SELECT dayOfWeek, startHour, stopHour FROM devicesSchedules WHERE idDevices = @p0", idDevice);
            if (blocks.Rows.Count == 0) return true;
            foreach (DataRow block in blocks.Select("dayOfWeek = " + (int)date.DayOfWeek))
            {
                if (date.TimeOfDay >= (TimeSpan)block["startHour"] && date.TimeOfDay <= (TimeSpan)block["stopHour"])
                {
                    devicesSchedules._block = block;
                    return true;
                }
            }
            return false;
        }

        public string GetStringHourInterval()
        {
            return _block == null ? "" : string.Format(" ({0:hh\\:mm} - {1:hh\\:mm})", _block["startHour"], _block["stopHour"]);
        }
    }
}
