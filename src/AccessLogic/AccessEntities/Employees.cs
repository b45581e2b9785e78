/*
 * Reads and edits employee records, their cards, passwords and pending-change queues, and decides
 * whether an employee's movement at a device is allowed. Every query goes through Db with the
 * client id fixed at construction, so an instance works on one client's data. HasEmployeeAccess
 * calls LoadEmployeeData to fill IdEmployees and HasAccess, runs its checks in a fixed order, then
 * records a log row and a movement row through a new EmployeeMoviments. IsHoliday is static so the
 * visitor check uses the same holiday test.
 */
using System;
using System.Collections;
using System.Data;
using AccessLogic.AccessDevices;
using AccessUtils;

namespace AccessLogic.AccessEntities
{
    /// <summary>The employees, and the access rules for them.</summary>
    public class Employees
    {
        /// <summary>
        /// Passed as the first argument of every Db call here, and to the EmployeeMoviments
        /// instances this class creates.
        /// </summary>
        private readonly string _clientId;

        public Employees(string clientId)
        {
            _clientId = clientId;
            EmpMoviments = new EmployeeMoviments(clientId);
        }

        public string IdEmployees { get; private set; }
        public bool HasAccess { get; private set; }
        public EmployeeMoviments EmpMoviments { get; set; }

        /// <summary>
        /// Searches with onlyEnabled false, so a disabled employee is still found: the method
        /// returns true and HasAccess is false. With no row, IdEmployees becomes null and HasAccess
        /// false; both keep their values until the next load.
        /// </summary>
        public bool LoadEmployeeData(int number)
        {
            DataTable employee = GetEmployeeFromNumber(number, false, false);
            IdEmployees = employee.Rows.Count > 0 ? employee.Rows[0]["idEmployees"].ToString() : null;
            HasAccess = employee.Rows.Count > 0 && (bool)employee.Rows[0]["enabled"];
            return employee.Rows.Count > 0;
        }

        public DataTable GetEmployeesToDelete() => Db.GetDataTable(_clientId, "SELECT number FROM employeesToDelete");
        /// <summary>
        /// The number arrives as text and is converted before the delete; Convert.ToInt32 throws
        /// FormatException on non-numeric text.
        /// </summary>
        public void DeleteEmployeesToDelete(string number) => Db.ExecuteNonQuery(_clientId, "DELETE FROM employeesToDelete WHERE number = @p0", Convert.ToInt32(number));
        public DataTable GetEmployeesToReactivate() => Db.GetDataTable(_clientId, "SELECT number FROM employeesToReactivate");
        public void DeleteEmployeesToReactivate(string number) => Db.ExecuteNonQuery(_clientId, "DELETE FROM employeesToReactivate WHERE number = @p0", Convert.ToInt32(number));

        /// <summary>
        /// Oldest requests first; DeleteUsersToProcess only flags a row processed, so it leaves
        /// this query but keeps its message.
        /// </summary>
        public DataTable GetUsersToProcess() => Db.GetDataTable(_clientId, "SELECT * FROM usersToProcess WHERE NOT processed ORDER BY createdAt");

        /// <summary>Takes the request out of the queue, keeping its result message.</summary>
        public void DeleteUsersToProcess(string idUsersToProcess, string message) =>
            Db.ExecuteNonQuery(_clientId, "UPDATE usersToProcess SET processed = true, message = @p1 WHERE idUsersToProcess = @p0", idUsersToProcess, message);

        public DataTable GetEmployeeByRfidCardNumber(string cardNumber, bool flag) =>
            Db.GetDataTable(_clientId, "SELECT e.* FROM employees e JOIN rfidCards c ON c.idEmployees = e.idEmployees WHERE c.cardNumber = @p0 AND c.active", cardNumber);

        /// <summary>The number of the employee who owns the card, -1 when none does.</summary>
        public int GetEmployeeEnrollEmployeeByRfidCard(string cardNumber)
        {
            DataTable employee = GetEmployeeByRfidCardNumber(cardNumber, false);
            // The first matching row is used; -1 cannot clash with numbers written by
            // AddOrUpdateEmployee, which rejects numbers below 1.
            return employee.Rows.Count > 0 ? (int)employee.Rows[0]["number"] : -1;
        }

        public DataTable GetEmployee(string idEmployee, bool flag) => Db.GetDataTable(_clientId, "SELECT * FROM employees WHERE idEmployees = @p0", idEmployee);

        /// <summary>
        /// With onlyEnabled false, (enabled OR NOT false) holds for every row; with true, only
        /// enabled employees match. GetEmployeeFromNumber filters the same way.
        /// </summary>
        public DataTable GetEmployeeFromDeviceNumber(int number, bool flag, bool onlyEnabled) =>
            Db.GetDataTable(_clientId, "SELECT * FROM employees WHERE deviceNumber = @p0 AND (enabled OR NOT @p1)", number, onlyEnabled);

        public DataTable GetEmployeeFromNumber(int number, bool flag, bool onlyEnabled) =>
            Db.GetDataTable(_clientId, "SELECT * FROM employees WHERE number = @p0 AND (enabled OR NOT @p1)", number, onlyEnabled);

        /// <summary>number -> idEmployees of every employee.</summary>
        public Hashtable GetExistentAccessUsers(bool flag)
        {
            Hashtable users = new Hashtable();
            // Keys are boxed ints, so lookups must use an int, not the number as text; a repeated
            // number keeps the last row read.
            foreach (DataRow row in Db.GetDataTable(_clientId, "SELECT number, idEmployees FROM employees").Rows) users[(int)row["number"]] = row["idEmployees"].ToString();
            return users;
        }

        public string GetIdEmployee(int number, bool flag) => (string)Db.ExecuteScalar(_clientId, "SELECT idEmployees FROM employees WHERE number = @p0", number) ?? "-1";

        public string GetEmployeeGroupFromNumber(int number) => (string)Db.ExecuteScalar(_clientId, "SELECT groupCode FROM employees WHERE number = @p0", number) ?? "";

        /// <summary>
        /// Returns one active card, or "" when the employee has none; with several active cards the
        /// query does not fix which one.
        /// </summary>
        public string GetEmployeeCardNumber(string idEmployee) =>
            (string)Db.ExecuteScalar(_clientId, "SELECT cardNumber FROM rfidCards WHERE idEmployees = @p0 AND active LIMIT 1", idEmployee) ?? "";

        public void DelAllEmployeeRfidCards(string idEmployee) => Db.ExecuteNonQuery(_clientId, "DELETE FROM rfidCards WHERE idEmployees = @p0", idEmployee);

        public void UpdateEmployeePassword(string idEmployee, string password) =>
            Db.ExecuteNonQuery(_clientId, "UPDATE employees SET password = @p1 WHERE idEmployees = @p0", idEmployee, password);

        /// <summary>Inserts or updates the employee with that number; returns its id, or "-1" (error), "-2" (no number), "-3" (no name).</summary>
        public string AddOrUpdateEmployee(int number, string name, int p3, DateTime birthDate, string idDepartment, string p6, string p7, DateTime p8, string idCity,
            string p10, string idCountry, DateTime p12, string idNationality, string p14, string p15, string p16, string idCity2, string idCountry2, string p19,
            string p20, string p21, string p22, string p23, string password, string p25, string p26, string p27, string p28, string p29, string p30, bool enabled,
            string p32, string p33, bool p34, string p35, string p36, bool accessEnabled, DateTime p38, bool p39, bool p40, string p41, int p42, string p43, string p44,
            string p45, string p46, DateTime p47, DateTime p48, DateTime p49, DateTime p50)
        {
            // The number check runs first, so number 0 with an empty name returns "-2", not "-3".
            if (number <= 0) return "-2";
            if (string.IsNullOrWhiteSpace(name)) return "-3";
            try
            {
                // Upsert keyed on number: a new number inserts, an existing one has name,
                // department, password and enabled overwritten, and RETURNING gives the id either
                // way. Enabled is stored as enabled && accessEnabled, so true with accessEnabled
                // false writes false and a later LoadEmployeeData gives HasAccess false.
                return (string)Db.ExecuteScalar(_clientId, "INSERT INTO employees (number, name, idDepartment, password, enabled) VALUES (@p0, @p1, @p2, @p3, @p4) " +
                    "ON CONFLICT (number) DO UPDATE SET name = excluded.name, idDepartment = excluded.idDepartment, password = excluded.password, enabled = excluded.enabled " +
                    "RETURNING idEmployees", number, name, idDepartment, password, enabled && accessEnabled);
            }
            catch (Exception ex)
            {
                // Any database failure is logged with the number and reported as "-1" rather than
                // thrown.
                AccessUtils.AccessUtils.Log.Error("AddOrUpdateEmployee " + number, ex);
                return "-1";
            }
        }

        /// <summary>
        /// The table name is spliced into the SQL text, so only fixed names are passed. The date
        /// cast makes any time on that day match.
        /// </summary>
        private bool IsDayOf(string table, string idEmployee, DateTime date) =>
            (long)Db.ExecuteScalar(_clientId, "SELECT count(*) FROM " + table + " WHERE idEmployees = @p0 AND date = @p1::date", idEmployee, date) > 0;

        internal static bool IsHoliday(string clientId, DateTime date) =>
            (long)Db.ExecuteScalar(clientId, "SELECT count(*) FROM holidays WHERE date = @p0::date", date) > 0;

        /// <summary>
        /// Decides whether the employee may pass: known and enabled, not on a holiday, vacation or absence day that the
        /// parameters forbid, inside the time zone for that device when schedules are checked, and not into a full parking lot or out
        /// of an empty one (updateLotParkCount false). Records the movement with the device's time and access flags.
        /// </summary>
        public bool HasEmployeeAccess(int enrollNumber, string idDevice, DateTime movimentDate, int verifyMethod, Doors accessDoor, bool allowAccessOnHolidays,
            bool allowAccessOnVacations, bool allowAccessOnAbsences, bool accessDoneByDoor, int toleranceEntry, int toleranceOut, bool mustCheckAccessSchedules,
            bool updateLotParkCount, int doorID, int tnaEvent, int eventType, int attState, string workCode, bool verifyQualeno, bool flag)
        {
            string denied = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessDenied);
            // Computed once because it feeds both the holiday rule and IsInTimeZone.
            bool holiday = IsHoliday(_clientId, movimentDate);
            string reason = null;
            // The checks run in order and the first failing one sets reason; null means granted.
            // Identity comes first so later queries get a non-null IdEmployees. The parking rule
            // denies whenever updateLotParkCount is false; an exit door gets one suffix, any other
            // direction the other.
            if (!LoadEmployeeData(enrollNumber)) reason = Moviments.GetMovInfoString(Moviments.MovInfoString.NotIdentified);
            else if (!HasAccess) reason = denied;
            else if (holiday && !allowAccessOnHolidays) reason = denied + " (feriado)";
            else if (!allowAccessOnVacations && IsDayOf("vacations", IdEmployees, movimentDate)) reason = denied + " (férias)";
            else if (!allowAccessOnAbsences && IsDayOf("absences", IdEmployees, movimentDate)) reason = denied + " (ausência)";
            else if (mustCheckAccessSchedules && !new AccessTimeZone(_clientId).IsInTimeZone(
                new Schedules(_clientId).GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(IdEmployees, movimentDate, idDevice), movimentDate, holiday, toleranceEntry, toleranceOut))
                reason = Moviments.GetMovInfoString(Moviments.MovInfoString.NotScheduleOfDevice);
            else if (!updateLotParkCount) reason = denied + (accessDoor.DoorMovimentType == Oids.oidDoorMovimentTypeExit ? " (parque vazio)" : " (parque cheio)");

            DataTable device = new Devices(_clientId).GetDevicesById(idDevice);
            // A device missing from the table is recorded as not a time device but as an access
            // device.
            bool isTimeDevice = device.Rows.Count > 0 && (bool)device.Rows[0]["isTimeDevice"];
            bool isAccessDevice = device.Rows.Count == 0 || (bool)device.Rows[0]["isAccessDevice"];
            // Denials are recorded too, with the denied type and the reason as message;
            // updateLotParkCount goes into the accessControl column. An unknown number leaves the
            // employee id null.
            EmpMoviments = new EmployeeMoviments(_clientId, IdEmployees, movimentDate.Day, movimentDate.Month, movimentDate.Year, movimentDate,
                reason == null ? Oids.oidMovimentsTypeAccessGranted : Oids.oidMovimentsTypeAccessDenied, idDevice, string.Empty, false,
                reason ?? Moviments.GetMovInfoString(Moviments.MovInfoString.AccessGranted), accessDoor, accessDoor.DoorMovimentType, doorID, isTimeDevice, isAccessDevice, updateLotParkCount, eventType, workCode);
            // The log row is written before the movement row, and both are written whatever the
            // decision.
            EmpMoviments.AddMovimentsLogs(IdEmployees, movimentDate, movimentDate.Day, movimentDate.Month, movimentDate.Year, verifyMethod, idDevice, accessDoor.IdDoor, accessDoor.DoorMovimentType);
            EmpMoviments.AddMoveDB();
            return reason == null;
        }
    }
}
