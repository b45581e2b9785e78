/*
 * Query helpers over the access-control tables, each instance bound to one client database through
 * Db. Most methods hand back raw DataTables for callers to read. AccessZones also records a zone's
 * last open/close status, and Gates records a gate's last opening. AccessTimeZone turns a time
 * zone's schedule rows into per-day block collections and decides whether a moment falls inside
 * one, with tolerances. IsInTimeZone loads the schedules itself, so no earlier load is needed.
 * Holidays keeps a date-keyed table that each load replaces, and Schedules returns a person's
 * matching time zones with the device-specific ones first.
 */
using System;
using System.Collections;
using System.Data;
using AccessUtils;

namespace AccessLogic.AccessEntities
{
    /// <summary>Access zones: groups of devices with a capacity.</summary>
    public class AccessZones
    {
        private readonly string _clientId;

        public AccessZones(string clientId)
        {
            _clientId = clientId;
        }

        public DataTable getAccessZonesByCode(string code) => Db.GetDataTable(_clientId, "SELECT * FROM accessZones WHERE code = @p0", code);

        /// <summary>
        /// Returns only zones whose enabled is true, unlike the lookups by code and by id.
        /// </summary>
        public DataTable getAccessZonesByDevice(string idDevice) =>
            Db.GetDataTable(_clientId, "SELECT z.* FROM accessZones z JOIN accessZonesDevices d ON d.idAccessZones = z.idAccessZones WHERE d.idDevices = @p0 AND z.enabled", idDevice);

        public DataTable getAccessZonesById(string idAccessZones) => Db.GetDataTable(_clientId, "SELECT * FROM accessZones WHERE idAccessZones = @p0", idAccessZones);

        public DataTable GetAllAccessZonesEnabled() => Db.GetDataTable(_clientId, "SELECT * FROM accessZones WHERE enabled");

        public DataTable GetAllAccessZonesDevices(string idAccessZones) =>
            Db.GetDataTable(_clientId, "SELECT d.idDevices, d.type FROM accessZonesDevices z JOIN devices d ON d.idDevices = z.idDevices WHERE z.idAccessZones = @p0", idAccessZones);

        public void UpdateAccessZoneLastOpenCloseStatus(string idAccessZones, int status) =>
            Db.ExecuteNonQuery(_clientId, "UPDATE accessZones SET lastOpenCloseStatus = @p1 WHERE idAccessZones = @p0", idAccessZones, status);
    }

    /// <summary>A weekly time zone: blocks of hours per day of the week, and 7 for holidays.</summary>
    public class AccessTimeZone
    {
        private readonly string _clientId;
        /// <summary>
        /// Starts empty, so ConvertSchedulesCollection gives an empty table before any load.
        /// </summary>
        private DataTable _schedules = new DataTable();

        public AccessTimeZone(string clientId)
        {
            _clientId = clientId;
        }

        public void LoadAccessTimeZone(string idTimeZones)
        {
            // Replaces the schedules wholesale. Ordering by day and then start hour puts each
            // day's blocks in start order in the collections built from them.
            _schedules = Db.GetDataTable(_clientId, "SELECT dayOfWeek, startHour, stopHour FROM timeZonesSchedules WHERE idTimeZones = @p0 ORDER BY dayOfWeek, startHour", idTimeZones);
        }

        /// <summary>DayOfWeek (and the int 7 for holidays) -> DayScheduleBlockCollection.</summary>
        public Hashtable ConvertSchedulesCollection()
        {
            Hashtable days = new Hashtable();
            foreach (DataRow row in _schedules.Rows)
            {
                int day = (int)row["dayOfWeek"];
                // Days 0 to 6 become System.DayOfWeek, where 0 is Sunday, while 7 stays a boxed
                // int. A boxed enum and a boxed int are different Hashtable keys, so lookups must
                // use the int 7 for holidays and the enum for weekdays, as IsInTimeZone does.
                object key = day == 7 ? (object)7 : (DayOfWeek)day;
                // The first row of a day creates its collection and later rows of that day append
                // to it. The TimeSpan columns are placed on DateTime.MinValue, so only their
                // TimeOfDay carries meaning.
                if (!days.ContainsKey(key)) days[key] = new DayScheduleBlockCollection();
                ((DayScheduleBlockCollection)days[key]).Add(new DayScheduleBlock
                {
                    StartHour = DateTime.MinValue.Add((TimeSpan)row["startHour"]), StopHour = DateTime.MinValue.Add((TimeSpan)row["stopHour"])
                });
            }
            return days;
        }

        /// <summary>
        /// Whether the date falls in a block of the person's time zone (the first of <paramref name="timeZones"/>),
        /// opened earlier by the entry tolerance and closed later by the exit tolerance (minutes).
        /// </summary>
        internal bool IsInTimeZone(DataTable timeZones, DateTime date, bool holiday, int toleranceEntry, int toleranceOut)
        {
            // A person with no time zone rows gets false, meaning no access.
            if (timeZones == null || timeZones.Rows.Count == 0) return false;
            // Only the first row counts. The Schedules queries list device-specific time zones
            // before general ones, so with their output the device-specific one is used.
            LoadAccessTimeZone(timeZones.Rows[0]["idTimeZones"].ToString());
            Hashtable days = ConvertSchedulesCollection();
            // On a holiday the day-7 blocks apply only if this time zone has any; otherwise the
            // weekday's blocks are used. A day with no rows gives null from the Hashtable, and the
            // loop then returns false.
            DayScheduleBlockCollection blocks = (DayScheduleBlockCollection)(holiday && days.ContainsKey(7) ? days[7] : days[date.DayOfWeek]);
            for (int i = 0; blocks != null && i < blocks.Count; i++)
            {
                // Both ends are inclusive. Example: a block from 08:00 to 17:00 with entry
                // tolerance 10 and exit tolerance 15 accepts 07:50 through 17:15 and rejects
                // 07:49.
                if (date.TimeOfDay >= blocks[i].StartHour.TimeOfDay.Subtract(TimeSpan.FromMinutes(toleranceEntry)) &&
                    date.TimeOfDay <= blocks[i].StopHour.TimeOfDay.Add(TimeSpan.FromMinutes(toleranceOut)))
                    return true;
            }
            return false;
        }
    }

    public class Holidays
    {
        private readonly string _clientId;

        public Holidays(string clientId)
        {
            _clientId = clientId;
        }

        /// <summary>date -> description</summary>
        public Hashtable AllHolidays { get; private set; } = new Hashtable();

        /// <summary>
        /// Builds a new table and assigns it only at the end, so AllHolidays keeps the old table
        /// until the load finishes.
        /// </summary>
        public void LoadAllHolidays()
        {
            Hashtable holidays = new Hashtable();
            foreach (DataRow row in Db.GetDataTable(_clientId, "SELECT date, description FROM holidays").Rows)
                holidays[((DateTime)row["date"]).Date] = row["description"].ToString();
            AllHolidays = holidays;
        }
    }

    /// <summary>The time zones of employees and visitors on the devices.</summary>
    public class Schedules
    {
        private readonly string _clientId;

        public Schedules(string clientId)
        {
            _clientId = clientId;
        }

        /// <summary>
        /// Returns rows for this device or for all devices (null idDevices) that are valid on the
        /// date, with the time dropped by ::date. NULLS LAST puts device-specific rows first, which
        /// is the row IsInTimeZone takes.
        /// </summary>
        public DataTable GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(string idEmployee, DateTime date, string idDevice) =>
            Db.GetDataTable(_clientId, "SELECT idTimeZones FROM employeesTimeZones WHERE idEmployees = @p0 AND (idDevices = @p1 OR idDevices IS NULL) " +
                "AND @p2::date BETWEEN startDate AND endDate ORDER BY idDevices NULLS LAST", idEmployee, idDevice, date);

        /// <summary>
        /// Follows the same rules as the employee query, but for visitors.
        /// </summary>
        public DataTable GetTimeZonesVisitorsSchedulesDate(string idVisitor, string idDevice, DateTime date) =>
            Db.GetDataTable(_clientId, "SELECT idTimeZones FROM visitorsTimeZones WHERE idVisitors = @p0 AND (idDevices = @p1 OR idDevices IS NULL) " +
                "AND @p2::date BETWEEN startDate AND endDate ORDER BY idDevices NULLS LAST", idVisitor, idDevice, date);
    }

    public class Gates
    {
        private readonly string _clientId;

        public Gates(string clientId)
        {
            _clientId = clientId;
        }

        public DataTable GetGatesDetailsByDevice(string idDevice) => Db.GetDataTable(_clientId, "SELECT * FROM gates WHERE idDevices = @p0", idDevice);

        public void UpdateGatesLastOpen(string idGates, DateTime date) =>
            Db.ExecuteNonQuery(_clientId, "UPDATE gates SET lastOpen = @p1 WHERE idGates = @p0", idGates, date);
    }

    /// <summary>Reservations of spaces by visitors, on a device, within a time zone.</summary>
    public class Spaces
    {
        private readonly string _clientId;

        public Spaces(string clientId)
        {
            _clientId = clientId;
        }

        /// <summary>
        /// The date is compared together with its time, unlike the ::date casts in Schedules.
        /// </summary>
        public DataTable GetReservesByVisitorAndDateAndDevice(string idVisitor, DateTime date, string idDevice) =>
            Db.GetDataTable(_clientId, "SELECT * FROM reserves WHERE idVisitors = @p0 AND @p1 BETWEEN startDate AND endDate AND idDevices = @p2", idVisitor, date, idDevice);

        /// <summary>
        /// Gives the visitor number and time zone of every reservation active at that moment on the
        /// device.
        /// </summary>
        public DataTable GetReservesByDeviceAndDate(DateTime date, string idDevice) =>
            Db.GetDataTable(_clientId, "SELECT v.number, r.idTimeZones FROM reserves r JOIN visitors v ON v.idVisitors = r.idVisitors " +
                "WHERE @p0 BETWEEN r.startDate AND r.endDate AND r.idDevices = @p1", date, idDevice);
    }
}
