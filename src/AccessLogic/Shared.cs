using System;
using System.Data;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using AccessUtils;

namespace AccessLogic
{
    /// <summary>Access decisions shared with the other services (push server, LPR cameras).</summary>
    public static class Shared
    {
        /// <summary>
        /// For an employee identified at an ADMS terminal: decides whether the employee may pass the door of that direction now,
        /// records the movement, and gives the device and relay that open it (relayToUnlock -1 when none).
        /// </summary>
        public static void CheckEmployeeQRCode(string clientId, string idEmployee, DateTime movementDate, string qrCode, string idUser, string idDevice, object arg7,
            object arg8, object arg9, object arg10, out string idDeviceOut, out int relayToUnlock, int inOutStatus)
        {
            // The out values are set before the lookup, so an unknown employee leaves the caller's
            // device and a relay of -1.
            idDeviceOut = idDevice;
            relayToUnlock = -1;
            Employees employees = new Employees(clientId);
            DataTable employee = employees.GetEmployee(idEmployee, false);
            if (employee.Rows.Count == 0)
            {
                AccessUtils.AccessUtils.Log.Warn("CheckEmployeeQRCode: employee " + idEmployee + " not found");
                return;
            }
            // inOutStatus 1 selects the exit door; any other value selects the entry door.
            Doors door = Doors.GetDoor(clientId, idDevice, inOutStatus == 1 ? Oids.oidDoorMovimentTypeExit : Oids.oidDoorMovimentTypeEntry);
            // Only a granted access fills in the relay; a denial keeps relayToUnlock at -1.
            if (HasEmployeeAccess(employees, (int)employee.Rows[0]["number"], idDevice, movementDate, door, new Parameters(clientId)))
            {
                idDeviceOut = door.IdDeviceRelay;
                relayToUnlock = door.RelayNumber;
            }
        }

        /// <summary>
        /// Fixed values for both callers: verifyMethod 0, schedules always checked, and
        /// updateLotParkCount true, so the parking-lot rule never denies here.
        /// </summary>
        private static bool HasEmployeeAccess(Employees employees, int number, string idDevice, DateTime date, Doors door, Parameters param) =>
            employees.HasEmployeeAccess(number, idDevice, date, 0, door, param.AllowAccessOnHolidays, param.AllowAccessOnVacations, param.AllowAccessOnAbsences, true,
                param.ToleranceEntry, param.ToleranceOut, true, true, -1, -1, -1, 0, "-1", false, false);

        /// <summary>
        /// For a plate read at a gate: finds the owner of the vehicle, decides whether the owner may pass, records the movement, and gives the
        /// device and relay to open ("-1" and -1 when none).
        /// </summary>
        public static void ProccessPlate(string clientId, string idDevice, string fileName, string plate, Devices devs, Gates gates, object arg7, object arg8,
            Parameters param, object arg10, VisitorMoviments visitorMoviments, object arg12, ref string idDeviceOut, ref int eventOut)
        {
            // Defaults for every early return: nothing is opened.
            idDeviceOut = "-1";
            eventOut = -1;
            // Matches the plate ignoring case. When several vehicles match, only the first row is
            // used.
            DataTable owner = Db.GetDataTable(clientId, "SELECT e.number AS employee, v.number AS visitor FROM vehicles c LEFT JOIN employees e ON e.idEmployees = c.idEmployees " +
                "LEFT JOIN visitors v ON v.idVisitors = c.idVisitors WHERE upper(c.plate) = upper(@p0)", plate);
            if (owner.Rows.Count == 0)
            {
                AccessUtils.AccessUtils.Log.Info("ProccessPlate: unknown plate " + plate + " (" + fileName + ")");
                return;
            }
            // The decision uses the time of processing, not the time in the image.
            DateTime now = DateTime.Now;
            // Plates are always handled as entries.
            Doors door = Doors.GetDoor(clientId, idDevice, Oids.oidDoorMovimentTypeEntry);
            // An employee owner takes precedence when a vehicle row has both an employee and a
            // visitor. A row with neither is denied without recording any movement.
            bool granted = owner.Rows[0]["employee"] != DBNull.Value
                ? HasEmployeeAccess(new Employees(clientId), (int)owner.Rows[0]["employee"], idDevice, now, door, param)
                : owner.Rows[0]["visitor"] != DBNull.Value && new Visitors(clientId).HasVisitorAccess((int)owner.Rows[0]["visitor"], idDevice, now, 0, door, param.AllowAccessOnHolidays, true, false, param.ToleranceEntry,
                    param.ToleranceOut, true, "", param.IsAntiPassback, -1, false, Oids.oidDevicesTypeLPR, false) >= 0;
            if (!granted) return;
            // The last-open time of the gates is updated only after a grant, and with the same
            // time used for the decision.
            foreach (DataRow gate in gates.GetGatesDetailsByDevice(idDevice).Rows) gates.UpdateGatesLastOpen(gate["idGates"].ToString(), now);
            idDeviceOut = door.IdDeviceRelay;
            eventOut = door.RelayNumber;
        }
    }
}
