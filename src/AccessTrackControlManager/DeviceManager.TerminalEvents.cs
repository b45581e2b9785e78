/*
 * Turns events from terminal servers into employee and visitor movement records: Suprema log
 * events, generic verify-user events, Anviz and Virdi events, and connect/disconnect
 * notifications. The Suprema log handler resolves the device and the person itself and writes
 * movements directly through EmployeeMoviments and VisitorMoviments. The verify handlers instead
 * normalise their arguments and pass them to ProcessNewMoviment, which picks a registration path
 * by device type and by MustDeviceProcessMoviments. The handlers also call
 * UpdateDeviceLastCommunication with whichever device id they have. State shared with the rest of
 * DeviceManager is _acTrack (data access and parameters), _deviceList (connections keyed by device
 * id) and _devicesKeyManagers, whose default LCD text is written back after processing.
 */
using System;
using System.Collections;
using System.Data;
using System.Threading;
using AccessLogic;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using AccessUtils;
using DeviceConnections;
using KimaldiKeyboardManager;
using static DeviceConnections.DeviceConnection;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        #region Events

        /// <summary>
        /// Suprema log handler. It resolves the device by IP and then by serial number, and
        /// resolves the person by enroll number, trying employee first and visitor second. It
        /// writes the movement log and movement rows itself rather than going through
        /// ProcessNewMoviment. TnaEvent 0 and 1 force entry or exit. Any other value either toggles
        /// from the last movement (time-only devices) or runs an access check against the person's
        /// time zone.
        /// </summary>
        private void _device_OnLogEvent(object sender, SupremaServer.LogEventArgs e)
        {
            AccessUtils.AccessUtils.Log.Debug($"_device_OnLogEvent :  e.IP: {e.IP}; MovementDate:{e.MovementDate}; TnaEvent:{e.TnaEvent}; EnrollNumber:{e.EnrollNumber}");
            // The serial-number lookup runs only when the IP lookup gives null or no rows, so a
            // device can still be matched after its IP changes.
            DataTable tableDevs = _acTrack.Devs.GetDevicesByIp(e.IP);

            if (tableDevs == null || tableDevs.Rows.Count == 0)
            {
                tableDevs = _acTrack.Devs.GetDevicesBySerialNumber(e.SerialNumber.ToString());
            }
            if (tableDevs != null && tableDevs.Rows.Count > 0)
            {
                // If several devices share the IP or serial, only the first matching row is used.
                string idDevice = tableDevs.Rows[0]["idDevices"].ToString();
                UpdateDeviceLastCommunication(idDevice);

                // One Doors object is created per event and passed to every movement constructor
                // below.
                Doors adoor = new Doors(_acTrack.ClientId);

                string devName = tableDevs.Rows[0]["name"].ToString();
                string empName = "";
                string status = "";

                // Both flags default to true and keep that value when the column is missing,
                // DBNull or not convertible, because the exceptions are swallowed. Such a row
                // counts as both access and time device, so non-0/1 events go to the access-check
                // branch rather than the toggle branch.
                bool devIsAccessDevice = true;
                try
                {
                    devIsAccessDevice = Convert.ToBoolean(tableDevs.Rows[0]["isAccessDevice"]);
                }
                catch { }

                bool devIsTimeDevice = true;

                try
                {
                    devIsTimeDevice = Convert.ToBoolean(tableDevs.Rows[0]["isTimeDevice"]);
                }
                catch { }

                // The device-specific enroll number is tried first and the general employee number
                // second. The second lookup runs only on an empty table, not on null. A null
                // result falls through to the visitor branch.
                DataTable tableEmployees = _acTrack.Employees.GetEmployeeFromDeviceNumber(e.EnrollNumber, false, true);

                if (tableEmployees != null && tableEmployees.Rows.Count == 0)
                {
                    tableEmployees = _acTrack.Employees.GetEmployeeFromNumber(e.EnrollNumber, false, true);
                }

                if (tableEmployees != null && tableEmployees.Rows.Count > 0)
                {
                    empName = tableEmployees.Rows[0]["name"].ToString();

                    // 0 (enter) and 1 (exit)
                    if (e.TnaEvent == 0)
                    {
                        // The entry movement is built with entry-work type, entry direction and
                        // granted status text. It is not saved until the duplicate check below
                        // passes.
                        AccessLogic.AccessEntities.EmployeeMoviments emp_mov = new AccessLogic.AccessEntities.EmployeeMoviments(_acTrack.ClientId, tableEmployees.Rows[0]["idEmployees"].ToString(), e.MovementDate.Day, e.MovementDate.Month
                        , e.MovementDate.Year, e.MovementDate, Oids.oidMovimentsTypeEntryWork, idDevice, "", false, "Acesso Permitido", adoor, Oids.oidMovimentsDirectionEntry,
                        -1, true, false, false, -1, "-1");

                        // The log row is written before the duplicate check, so it is added even
                        // when the movement itself is skipped as a duplicate.
                        emp_mov.AddMovimentsLogs(tableEmployees.Rows[0]["idEmployees"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month,
                                    e.MovementDate.Year, 0, idDevice, Oids.oidDoors, Oids.oidDoorMovimentTypeEntry);

                        // The duplicate window is ±timeBetweenMovs seconds around the event time.
                        // For example, with timeBetweenMovs 60 and an event at 10:00:00, the
                        // search covers 09:59:00–10:01:00, and any existing movement in that range
                        // skips AddMoveDB.
                        DataTable dtMovEmp = emp_mov.GetEmployeeALLMovimentsFromintervalTime(tableEmployees.Rows[0]["idEmployees"].ToString(), e.MovementDate.AddSeconds(-_acTrack.Param.timeBetweenMovs), e.MovementDate.AddSeconds(_acTrack.Param.timeBetweenMovs));

                        if (dtMovEmp == null || dtMovEmp.Rows.Count == 0)
                        {
                            emp_mov.AddMoveDB();

                            // For verify methods 109, 111 and 120, ReadCard is called after a 500
                            // ms pause, and only when a new movement was actually saved.
                            if ((e.VerifyMethod == 109 || e.VerifyMethod == 111) || e.VerifyMethod == 120)
                            {
                                Thread.Sleep(500);
                                ReadCard(idDevice);
                            }
                        }
                        status = "Entrada";
                    }
                    else if (e.TnaEvent == 1)
                    {
                        // Exit mirrors the entry branch, using exit-work type, exit direction and
                        // exit door movement type, with the same log-first, check-then-save order.
                        AccessLogic.AccessEntities.EmployeeMoviments emp_mov = new AccessLogic.AccessEntities.EmployeeMoviments(_acTrack.ClientId, tableEmployees.Rows[0]["idEmployees"].ToString(), e.MovementDate.Day, e.MovementDate.Month
                        , e.MovementDate.Year, e.MovementDate, Oids.oidMovimentsTypeExitWork, idDevice, "", false, "Acesso Permitido", adoor, Oids.oidMovimentsDirectionExit,
                        -1, true, false, false, -1, "-1");

                        emp_mov.AddMovimentsLogs(tableEmployees.Rows[0]["idEmployees"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month,
                                    e.MovementDate.Year, 0, idDevice, Oids.oidDoors, Oids.oidDoorMovimentTypeExit);

                        DataTable dtMovEmp = emp_mov.GetEmployeeALLMovimentsFromintervalTime(tableEmployees.Rows[0]["idEmployees"].ToString(), e.MovementDate.AddSeconds(-_acTrack.Param.timeBetweenMovs), e.MovementDate.AddSeconds(_acTrack.Param.timeBetweenMovs));

                        if (dtMovEmp == null || dtMovEmp.Rows.Count == 0)
                        {
                            emp_mov.AddMoveDB();

                            if ((e.VerifyMethod == 109 || e.VerifyMethod == 111) || e.VerifyMethod == 120)
                            {
                                Thread.Sleep(500);
                                ReadCard(idDevice);
                            }
                        }
                        status = "Saída";
                    }
                    else
                    {
                        // Time-only devices carry no direction, so the direction is inferred from
                        // the employee's last movement on the event date. Devices that are access
                        // devices, or not time devices, go to the access check in the else branch.
                        if (devIsTimeDevice && !devIsAccessDevice)
                        {
                            DataTable tableMovs;

                            // These default to entry and stay that way when there is no earlier
                            // movement that day or its type matches neither list below.
                            string movType = Oids.oidMovimentsTypeEntryWork;
                            string movDirection = Oids.oidMovimentsDirectionEntry;
                            string doorMovType = Oids.oidDoorMovimentTypeEntry;

                            tableMovs = _acTrack.EmployeeMoviments.GetLastEmployeeMovimentsOfDate(tableEmployees.Rows[0]["idEmployees"].ToString(), 1, e.MovementDate);
                            if (tableMovs != null && tableMovs.Rows.Count > 0)
                            {
                                string oid = tableMovs.Rows[0]["idMoviments"].ToString();
                                DataTable tableMov = _acTrack.Moviments.GetMoviment(oid);
                                if (tableMov != null && tableMov.Rows.Count > 0)
                                {
                                    string movementType = tableMov.Rows[0]["movimentType"].ToString();
                                    // For example, if the last movement was entry-after-break,
                                    // this event becomes an exit; if it was exit-for-break, this
                                    // event becomes an entry.
                                    if (movementType == Oids.oidMovimentsTypeEntryWork || movementType == Oids.oidMovimentsTypeEntryAfterBreak || movementType == Oids.oidMovimentsTypeEntryExtraHours)
                                    {
                                        movType = Oids.oidMovimentsTypeExitWork;
                                        movDirection = Oids.oidMovimentsDirectionExit;
                                        doorMovType = Oids.oidDoorMovimentTypeExit;
                                    }
                                    else if (movementType == Oids.oidMovimentsTypeExitExtraHours || movementType == Oids.oidMovimentsTypeExitForBreak || movementType == Oids.oidMovimentsTypeExitWork)
                                    {
                                        movType = Oids.oidMovimentsTypeEntryWork;
                                        movDirection = Oids.oidMovimentsDirectionEntry;
                                        doorMovType = Oids.oidDoorMovimentTypeEntry;
                                    }
                                }
                            }

                            AccessUtils.AccessUtils.Log.Debug("HasEmployeeAccess : Param.timeBetweenMovs: " + _acTrack.Param.timeBetweenMovs);
                            // Here the duplicate check runs before anything is written, so unlike
                            // the 0/1 branches no log row is added for a skipped movement.
                            DataTable dtMovEmp = _acTrack.EmployeeMoviments.GetEmployeeALLMovimentsFromintervalTime(tableEmployees.Rows[0]["idEmployees"].ToString(), e.MovementDate.AddSeconds(-_acTrack.Param.timeBetweenMovs), e.MovementDate.AddSeconds(_acTrack.Param.timeBetweenMovs));

                            if (dtMovEmp == null || dtMovEmp.Rows.Count == 0)
                            {
                                AccessLogic.AccessEntities.EmployeeMoviments emp_mov = new AccessLogic.AccessEntities.EmployeeMoviments(_acTrack.ClientId, tableEmployees.Rows[0]["idEmployees"].ToString(), e.MovementDate.Day, e.MovementDate.Month
                                    , e.MovementDate.Year, e.MovementDate, movType, idDevice, "", false, "Acesso Permitido", adoor, movDirection,
                                    -1, true, false, false, -1, "-1");
                                emp_mov.AddMovimentsLogs(tableEmployees.Rows[0]["idEmployees"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, 0, idDevice, Oids.oidDoors, doorMovType);
                                emp_mov.AddMoveDB();

                                if ((e.VerifyMethod == 109 || e.VerifyMethod == 111) || e.VerifyMethod == 120)
                                {
                                    Thread.Sleep(500);
                                    ReadCard(idDevice);
                                }

                                status = "Entrada";
                            }
                        }
                        else
                        {
                            // Status starts as granted, and only verify methods 109, 111 and 120
                            // are re-checked against schedules. For any other verify method the
                            // movement is recorded as access granted with no schedule check.
                            bool HasAccess = false;

                            string movType = Oids.oidMovimentsTypeAccessGranted;

                            status = "Acesso Permitido";

                            if ((e.VerifyMethod == 109 || e.VerifyMethod == 111) || e.VerifyMethod == 120)
                            {
                                status = "Acesso Negado";
                                movType = Oids.oidMovimentsTypeAccessDenied;

                                AccessUtils.AccessUtils.Log.Debug("Denied access: Check if device is right.");
                                // Schedules are looked up for the current clock time, not
                                // e.MovementDate, so an event delivered late is judged against the
                                // moment it is processed.
                                DataTable tableTimeZoneEmployee = _acTrack.Schedules.GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(tableEmployees.Rows[0]["idEmployees"].ToString(), DateTime.Now, idDevice);

                                if (tableTimeZoneEmployee != null && tableTimeZoneEmployee.Rows.Count > 0)
                                {
                                    // acz is the AccessTimeZone instance held on _acTrack, so
                                    // LoadAccessTimeZone replaces whatever that shared object held
                                    // before.
                                    AccessLogic.AccessEntities.AccessTimeZone acz = _acTrack.AccessTimeZone;
                                    acz.LoadAccessTimeZone(tableTimeZoneEmployee.Rows[0]["idTimeZones"].ToString());
                                    // The Hashtable maps DayOfWeek to that day's
                                    // DayScheduleBlockCollection; only today's entry is examined.
                                    Hashtable timeZSchedules = acz.ConvertSchedulesCollection();

                                    DayOfWeek diaSemanaAtual = DateTime.Now.DayOfWeek;

                                    foreach (DayOfWeek diaSemana in timeZSchedules.Keys)
                                    {
                                        if (diaSemanaAtual == diaSemana)
                                        {
                                            DayScheduleBlockCollection blocos = (DayScheduleBlockCollection)timeZSchedules[diaSemana];

                                            DayScheduleBlock block = new DayScheduleBlock();

                                            for (int j = 0; j < blocos.Count; j++)
                                            {
                                                block = blocos[j];

                                                DateTime startTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, block.StartHour.Hour, block.StartHour.Minute, 0);
                                                DateTime stopTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, block.StopHour.Hour, block.StopHour.Minute, 0);

                                                // Bounds are strict and block times ignore seconds.
                                                // With a block of 08:00–17:00, 08:00:30 is inside,
                                                // but exactly 08:00:00 or 17:00:00 is not. Any
                                                // matching block opens the door via
                                                // GrantAccessDevice and sets access granted; a later
                                                // non-matching block does not undo it.
                                                if (DateTime.Now > startTime && DateTime.Now < stopTime)
                                                {
                                                    AccessUtils.AccessUtils.Log.Debug("Device wrong, employee has schedule, open door");
                                                    GrantAccessDevice(idDevice, 0);
                                                    HasAccess = true;
                                                    status = "Acesso Permitido";
                                                    movType = Oids.oidMovimentsTypeAccessGranted;
                                                }
                                                else
                                                {
                                                    AccessUtils.AccessUtils.Log.Debug("Device right, employee does not have schedule");
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // HasAccess becomes true only when a schedule block matched, so this
                            // branch needs one of the three verify methods plus an open block on a
                            // time device. It then saves an entry movement behind the usual
                            // duplicate check and calls ReadCard.
                            if ((HasAccess) && (devIsTimeDevice == true))
                            {
                                AccessLogic.AccessEntities.EmployeeMoviments emp_mov = new AccessLogic.AccessEntities.EmployeeMoviments(_acTrack.ClientId, tableEmployees.Rows[0]["idEmployees"].ToString(), e.MovementDate.Day, e.MovementDate.Month
                                    , e.MovementDate.Year, e.MovementDate, Oids.oidMovimentsTypeEntryWork, idDevice, "", false, "Entrada", adoor, Oids.oidMovimentsDirectionEntry,
                                    -1, true, false, false, -1, "-1");

                                emp_mov.AddMovimentsLogs(tableEmployees.Rows[0]["idEmployees"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month,
                                            e.MovementDate.Year, 0, idDevice, Oids.oidDoors, Oids.oidDoorMovimentTypeEntry);

                                DataTable dtMovEmp = emp_mov.GetEmployeeALLMovimentsFromintervalTime(tableEmployees.Rows[0]["idEmployees"].ToString(), e.MovementDate.AddSeconds(-_acTrack.Param.timeBetweenMovs), e.MovementDate.AddSeconds(_acTrack.Param.timeBetweenMovs));

                                if (dtMovEmp == null || dtMovEmp.Rows.Count == 0)
                                {
                                    emp_mov.AddMoveDB();

                                    Thread.Sleep(500);
                                    ReadCard(idDevice);
                                }

                                status = "Entrada";
                            }
                            else
                            {
                                // Otherwise the movement is saved with no duplicate check, using
                                // the chosen movType and status, entry direction, and boolean
                                // flags that differ from the allowed branches.
                                AccessLogic.AccessEntities.EmployeeMoviments emp_mov = new AccessLogic.AccessEntities.EmployeeMoviments(_acTrack.ClientId, tableEmployees.Rows[0]["idEmployees"].ToString(), e.MovementDate.Day, e.MovementDate.Month
                                    , e.MovementDate.Year, e.MovementDate, movType, idDevice, "", false, status, adoor, Oids.oidMovimentsDirectionEntry,
                                    -1, false, true, true, -1, "-1");
                                emp_mov.AddMovimentsLogs(tableEmployees.Rows[0]["idEmployees"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month,
                                            e.MovementDate.Year, 0, idDevice, Oids.oidDoors, Oids.oidDoorMovimentTypeEntry);

                                emp_mov.AddMoveDB();
                            }
                        }
                    }
                }
                else
                {
                    // se nao tiver na tabela employees pode ser um visitante
                    DataTable tableVisitors = _acTrack.Visitors.GetVisitorFromNumber(e.EnrollNumber, false);
                    // A visitor gets the same schedule check as an employee for verify methods
                    // 109, 111 and 120; other methods record access granted. If the enroll number
                    // matches neither employees nor visitors, nothing is recorded for this event.
                    if (tableVisitors != null && tableVisitors.Rows.Count > 0)
                    {
                        string movType = Oids.oidMovimentsTypeAccessGranted;
                        if ((e.VerifyMethod == 109 || e.VerifyMethod == 111) || e.VerifyMethod == 120)
                        {
                            movType = Oids.oidMovimentsTypeAccessDenied;
                            AccessUtils.AccessUtils.Log.Debug("Denied access: Check if device is right.");
                            DataTable tableTimeZoneVisitor = _acTrack.Schedules.GetTimeZonesVisitorsSchedulesDate(tableVisitors.Rows[0]["idVisitors"].ToString(), idDevice, DateTime.Now);

                            if (tableTimeZoneVisitor != null && tableTimeZoneVisitor.Rows.Count > 0)
                            {
                                AccessLogic.AccessEntities.AccessTimeZone acz = _acTrack.AccessTimeZone;
                                acz.LoadAccessTimeZone(tableTimeZoneVisitor.Rows[0]["idTimeZones"].ToString());
                                Hashtable timeZSchedules = acz.ConvertSchedulesCollection();

                                DayOfWeek diaSemanaAtual = DateTime.Now.DayOfWeek;

                                foreach (DayOfWeek diaSemana in timeZSchedules.Keys)
                                {
                                    if (diaSemanaAtual == diaSemana)
                                    {
                                        DayScheduleBlockCollection blocos = (DayScheduleBlockCollection)timeZSchedules[diaSemana];

                                        DayScheduleBlock block = new DayScheduleBlock();

                                        for (int j = 0; j < blocos.Count; j++)
                                        {
                                            block = blocos[j];

                                            DateTime startTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, block.StartHour.Hour, block.StartHour.Minute, 0);
                                            DateTime stopTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, block.StopHour.Hour, block.StopHour.Minute, 0);

                                            if (DateTime.Now > startTime && DateTime.Now < stopTime)
                                            {
                                                AccessUtils.AccessUtils.Log.Debug("Device wrong, visitor has schedule, open door");
                                                GrantAccessDevice(idDevice, 0);
                                                movType = Oids.oidMovimentsTypeAccessGranted;
                                            }
                                            else
                                            {
                                                AccessUtils.AccessUtils.Log.Debug("Device right, visitor does not have schedule");
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Visitor movements always use entry direction and are saved with no
                        // duplicate-window check.
                        AccessLogic.AccessEntities.VisitorMoviments visit_mov = new AccessLogic.AccessEntities.VisitorMoviments(_acTrack.ClientId, tableVisitors.Rows[0]["idVisitors"].ToString(), e.MovementDate.Day, e.MovementDate.Month
                            , e.MovementDate.Year, e.MovementDate, movType, idDevice, "", false, "", adoor, Oids.oidMovimentsDirectionEntry, "", -1);
                        visit_mov.AddMovimentsVisitorLogs(tableVisitors.Rows[0]["idVisitors"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month,
                                    e.MovementDate.Year, 0, idDevice, Oids.oidDoors, Oids.oidDoorMovimentTypeEntry, "");
                        visit_mov.AddMoveDB(false, "");
                    }
                }
            }
            else
            {
                AccessUtils.AccessUtils.Log.Debug("_device_OnLogEvent, moviment ignored, device not found, ip: " + e.IP + ", serialNumber: " + e.SerialNumber);
            }
        }

        /// <summary>
        /// Generic verify handler. It parses the optional door id and forwards the event fields to
        /// ProcessNewMoviment, using e.IdDevice both as the device id and as the key into
        /// _deviceList.
        /// </summary>
        private void _device_OnVerifyUser(object sender, DeviceConnVerifyEventArgs e)
        {
            UpdateDeviceLastCommunication(e.IdDevice);

            AccessUtils.AccessUtils.Log.Debug("_device_OnVerifyUser event received, EnrollNumber: " + e.EnrollNumber + "; IdDevice: " + e.IdDevice);

            // envio da identificacao da porta em que se deu o acesso em caso de Inbio covo
            int doorId = -1;

            // "-1" means no door. A non-numeric DoorID also leaves doorId at -1, because the
            // conversion error is swallowed.
            if (e.DoorID != "-1")
            {
                try
                {
                    doorId = Convert.ToInt32(e.DoorID);
                }
                catch { }
            }

            // A new CardRequisition, a new Doors and an empty Hashtable are created for each
            // event, so nothing carries over between events.
            AccessLogic.AccessEntities.CardRequisition cardRequisition = new AccessLogic.AccessEntities.CardRequisition(_acTrack.ClientId);
            Doors adoor = new Doors(_acTrack.ClientId);

            ProcessNewMoviment(e.AttState, e.EnrollNumber, e.IdDevice, e.IpAddressDevice, e.MovementDate, e.NameDevice, e.VerifyMethod, adoor, false, cardRequisition, new Hashtable(), e.IdDevice, doorId, e.TnaEvent, e.EventType, e.WorkCode);
        }

        /// <summary>
        /// Anviz events carry the device's Anviz id, which is mapped to the stored idDevices before
        /// processing. Last communication is updated with the raw Anviz id before that mapping.
        /// </summary>
        private void _device_OnVerifyUserAnviz(object sender, DeviceConnVerifyEventArgs e)
        {
            AccessUtils.AccessUtils.Log.Debug("_device_OnVerifyUser event received, EnrollNumber: " + e.EnrollNumber + "; IdDevice: " + e.IdDevice);

            UpdateDeviceLastCommunication(e.IdDevice);

            DataTable tableDevs = _acTrack.Devs.GetDevicesByIdAnviz(e.IdDevice);

            string idDevice = "";
            string deviceName = "";
            string ipAdress = "";
            // When no device row matches, idDevice, deviceName and ipAdress stay empty strings and
            // are passed on as they are.
            if (tableDevs != null && tableDevs.Rows.Count > 0)
            {
                idDevice = tableDevs.Rows[0]["idDevices"].ToString();
                deviceName = tableDevs.Rows[0]["name"].ToString();
                ipAdress = tableDevs.Rows[0]["ipAddress"].ToString();
            }

            AccessLogic.AccessEntities.CardRequisition cardRequisition = new AccessLogic.AccessEntities.CardRequisition(_acTrack.ClientId);
            Doors adoor = new Doors(_acTrack.ClientId);

            // verifyMethod 0, doorID 1, tnaEvent and eventType -1, and workCode "-1" are passed.
            // With eventType -1, a KDEV_ID20/ID30 device is classed as access granted in
            // ProcessNewMoviment.
            ProcessNewMoviment(e.AttState, e.EnrollNumber, idDevice, ipAdress, e.MovementDate, deviceName, 0, adoor, false, cardRequisition, new Hashtable(), idDevice, 1, -1, -1, "-1");
        }

        /// <summary>
        /// Virdi handler. It maps the terminal number to a device row and updates last
        /// communication only when that row exists.
        /// </summary>
        private void _device_OnLogEventVirdi(object sender, VirdiServer.LogEventArgs e)
        {
            AccessUtils.AccessUtils.Log.Debug("_device_OnLogEventVirdi event received, EnrollNumber: " + e.UserID + "; IdDevice: " + e.TerminalID);

            DataTable tableDevs = _acTrack.Devs.GetDevicesByNumber(e.TerminalID.ToString());

            string idDevice = "";
            string deviceName = "";
            string ipAdress = "";
            if (tableDevs != null && tableDevs.Rows.Count > 0)
            {
                idDevice = tableDevs.Rows[0]["idDevices"].ToString();
                UpdateDeviceLastCommunication(idDevice);

                deviceName = tableDevs.Rows[0]["name"].ToString();
                ipAdress = tableDevs.Rows[0]["ipAddress"].ToString();
            }

            AccessLogic.AccessEntities.CardRequisition cardRequisition = new AccessLogic.AccessEntities.CardRequisition(_acTrack.ClientId);
            Doors adoor = new Doors(_acTrack.ClientId);

            // UserID and MovementDate are converted here, outside ProcessNewMoviment's try block,
            // so a value that fails to convert throws out of this handler. attState 0 is passed,
            // which on KDEV_ID20/ID30 devices selects the entry door movement type.
            ProcessNewMoviment(0, Convert.ToInt32(e.UserID), idDevice, ipAdress, Convert.ToDateTime(e.MovementDate), deviceName, 0, adoor, false, cardRequisition, new Hashtable(), idDevice, 1, -1, -1, "-1");
        }

        /// <summary>
        /// Connect and disconnect events only refresh the device's last-communication time.
        /// </summary>
        private void _device_OnDisconnect(object sender, string deviceID)
        {
            UpdateDeviceLastCommunication(deviceID);
        }

        private void _device_OnConnect(object sender, string deviceID)
        {
            UpdateDeviceLastCommunication(deviceID);
        }

        #endregion

        #region Privates

        /// <summary>
        /// Common path for verify events. It resolves the device connection, classifies the enroll
        /// number as visitor or employee, and sets the door movement type for KDEV_ID20/ID30
        /// devices. It then registers the movement through one of four Register methods and, when
        /// the result is access granted, checks zone capacity. Any exception is logged rather than
        /// rethrown, so failures do not propagate back to the event source.
        /// </summary>
        private void ProcessNewMoviment(int attState, int enrollNumber, string idDevice, string ipAdress, DateTime movimentDate, string deviceName, int verifyMethod,
            AccessLogic.AccessDevices.Doors accessDoor, bool accessDoneByDoor, AccessLogic.AccessEntities.CardRequisition cardReq, Hashtable digitalInput, string commonIdDevice, int doorID, int tnaEvent, int eventType, string workCode)
        {
            try
            {
                // commonIdDevice is the _deviceList key. If the key is absent, the cast yields
                // null and the first member access on objDevice throws into the catch at the end.
                DeviceConnection objDevice = (DeviceConnection)_deviceList[commonIdDevice];

                Visitors visitors = new Visitors(_acTrack.ClientId);

                // Visitor status is decided once here and selects the visitor or employee path
                // below. LoadEmployeeData runs in either case.
                bool isVisitor = visitors.IsVisitor(enrollNumber);

                AccessUtils.AccessUtils.Log.Debug("device_OnVerifyUser - " + deviceName + ": " + enrollNumber + "|" + movimentDate.ToString("yyyy-MM-dd HH:mm:ss") + "| visitor: " + isVisitor);

                Employees employees = new Employees(_acTrack.ClientId);

                employees.LoadEmployeeData(enrollNumber);

                // The keyboard manager's default LCD text is captured so it can be written back
                // after processing. Without a keyboard manager for this device, an empty string is
                // written.
                string deviceMessage = string.Empty;

                if (_devicesKeyManagers != null && _devicesKeyManagers.ContainsKey(commonIdDevice))
                {
                    deviceMessage = ((KeyboardManager)_devicesKeyManagers[commonIdDevice]).DefaultLCDMessage;
                }

                bool hasAccess = true;

                string MovementType;
                // An enroll number of -1 is treated as no user. Access is denied on the door's
                // deny relay and the LCD is reset before returning, so no movement is registered
                // and no capacity check runs.
                if (enrollNumber == -1)
                {
                    AccessUtils.AccessUtils.Log.Warn("HasEmployeeAccess : Employee nr -1 dont exist! ");

                    _acTrack.Devs.DenyAccess(idDevice, objDevice, accessDoor.RelayDenyNumber);
                    if (objDevice.TimeTrackDeviceType == TimeTrackDevicesType.K_ID20 || objDevice.TimeTrackDeviceType == TimeTrackDevicesType.K_ID30)
                    {
                        string myLCDmsg = "";
                        try
                        {
                            myLCDmsg = objDevice.getDoorName();
                        }
                        catch (Exception ex)
                        {
                            AccessUtils.AccessUtils.Log.Warn("HasEmployeeAccess : First - objDevice.getDoorName() Error! " + ex.Message);
                        }
                    }

                    objDevice.WriteToLCD(0, 0, deviceMessage);
                    return;
                }

                AccessUtils.AccessUtils.Log.Debug("User exists!");

                // "-1" marks the movement type as unset. Only KDEV_ID20/ID30 devices overwrite it
                // here; other devices leave it for the Register methods.
                accessDoor.MovimentType = "-1";
                if (objDevice.DeviceType == DevicesType.KDEV_ID20 || objDevice.DeviceType == DevicesType.KDEV_ID30)
                {
                    if (attState == 0)
                    {
                        accessDoor.MovimentType = Oids.oidMovimentsTypeEntryWork;
                        accessDoor.DoorMovimentType = Oids.oidDoorMovimentTypeEntry;
                    }
                    else if (attState == 1)
                    {
                        accessDoor.MovimentType = Oids.oidMovimentsTypeExitWork;
                        accessDoor.DoorMovimentType = Oids.oidDoorMovimentTypeExit;
                    }

                    // The attState choice above survives only in DoorMovimentType, because
                    // MovimentType is always overwritten here. eventType 20–37 (except 26 and 32)
                    // or 102 gives access denied; anything else gives granted. For example: 25 →
                    // denied, 26 → granted, -1 → granted.
                    if ((eventType >= 20 && eventType <= 37 && eventType != 26 && eventType != 32) ||
                        eventType == 102)
                    {
                        accessDoor.MovimentType = Oids.oidMovimentsTypeAccessDenied;
                    }
                    else
                    {
                        accessDoor.MovimentType = Oids.oidMovimentsTypeAccessGranted;
                    }

                    // A doorID above 0 selects a door by number on the device. The stored door
                    // name is used when one is found; otherwise DoorName keeps its current value.
                    if (doorID > 0)
                    {

                        DataTable tableDoor = _acTrack.Devs.GetInbioDoorName(idDevice, doorID);

                        if (tableDoor != null && tableDoor.Rows.Count > 0)
                        {
                            accessDoor.DoorName = tableDoor.Rows[0]["doorName"].ToString();
                        }
                    }
                }

                // Defaults to denied, so only a granted result from the registration step triggers
                // the capacity check.
                MovementType = Oids.oidMovimentsTypeAccessDenied;

                // When the device is not set to process movements, Inbio, C3 and KDEV_ID20/ID30
                // devices use RegisterEmployeeMoviment or RegisterVisitorMoviment, and other
                // devices use the RegisterProcessed methods with false passed. When it is set, the
                // RegisterProcessed methods run with true passed.
                if (!Devices.MustDeviceProcessMoviments(_acTrack.Devs.DtDevices, idDevice))
                {
                    AccessUtils.AccessUtils.Log.Debug("devices does not need to process moviments");


                    if (objDevice.DeviceType == DevicesType._DEV_INBIO160_INBIO260 ||
                       objDevice.DeviceType == DevicesType._DEV_C3 ||
                       objDevice.DeviceType == DevicesType.KDEV_ID20 || objDevice.DeviceType == DevicesType.KDEV_ID30)
                    {
                        if (!isVisitor)
                        {
                            AccessUtils.AccessUtils.Log.Debug("process employee on device ANVIZ, C3 or Inbio");
                            RegisterEmployeeMoviment(employees, enrollNumber, movimentDate, idDevice,
                                           accessDoor, verifyMethod, doorID, eventType, workCode);
                            MovementType = employees.EmpMoviments.MovimentType.ToString();
                        }
                        else
                        {
                            AccessUtils.AccessUtils.Log.Debug("process visitor on device ANVIZ, C3 or Inbio");
                            RegisterVisitorMoviment(visitors, movimentDate, enrollNumber, idDevice,
                                          accessDoor, verifyMethod, cardReq.CardNumber, doorID);

                            try
                            {

                                // After registration, if the visitor has allowMasterAssociation
                                // set, the data of the first associated under-visitor is loaded
                                // into visitors, and any error here is only logged. MovementType
                                // below is read after this load.
                                DataTable dtVisitorDetails = visitors.GetVisitor(visitors.IdVisitors, false);
                                if (dtVisitorDetails != null && dtVisitorDetails.Rows.Count > 0)
                                {
                                    if (Convert.ToBoolean(dtVisitorDetails.Rows[0]["allowMasterAssociation"]))
                                    {
                                        DataTable dtVisitorsAssociationsUnder = visitors.GetVisitorsAssociationsUnder(visitors.IdVisitors);
                                        if (dtVisitorsAssociationsUnder != null && dtVisitorsAssociationsUnder.Rows.Count > 0)
                                        {
                                            DataTable dtVisitorsUnder = visitors.GetVisitor(dtVisitorsAssociationsUnder.Rows[0]["idVisitorsUnder"].ToString(), false);

                                            if (dtVisitorsUnder != null && dtVisitorsUnder.Rows.Count > 0)
                                            {
                                                visitors.LoadVisitorData(Convert.ToInt32(dtVisitorsUnder.Rows[0]["number"].ToString()));
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                AccessUtils.AccessUtils.Log.Error("", ex);
                            }
                            MovementType = visitors.VisitorMovs.MovimentType.ToString();
                        }
                    }
                    else
                    {
                        if (!isVisitor)
                        {
                            RegisterProcessedEmployeeMoviment(enrollNumber, movimentDate, idDevice, verifyMethod,
                                     accessDoor, accessDoneByDoor, employees, objDevice, deviceName, false, hasAccess, commonIdDevice, doorID, tnaEvent, eventType, attState, workCode);
                            MovementType = employees.EmpMoviments.MovimentType.ToString();
                        }
                        else
                        {
                            RegisterProcessedVisitorMoviment(visitors, cardReq, enrollNumber, movimentDate, idDevice, verifyMethod,
                                          accessDoor, accessDoneByDoor, deviceName, objDevice, false, hasAccess, commonIdDevice, doorID);
                            MovementType = visitors.VisitorMovs.MovimentType.ToString();
                        }
                    }
                }
                else
                {

                    AccessUtils.AccessUtils.Log.Debug("MustDeviceProcessMoviments: else");

                    if (!isVisitor)
                    {
                        AccessUtils.AccessUtils.Log.Debug("is employee");
                        RegisterProcessedEmployeeMoviment(enrollNumber, movimentDate, idDevice, verifyMethod,
                                 accessDoor, accessDoneByDoor, employees, objDevice, deviceName, true, hasAccess, commonIdDevice, doorID, tnaEvent, eventType, attState, workCode);
                        MovementType = employees.EmpMoviments.MovimentType.ToString();
                    }
                    else
                    {
                        AccessUtils.AccessUtils.Log.Debug("is visitor");

                        RegisterProcessedVisitorMoviment(visitors, cardReq, enrollNumber, movimentDate, idDevice, verifyMethod,
                                      accessDoor, accessDoneByDoor, deviceName, objDevice, true, hasAccess, commonIdDevice, doorID);

                        MovementType = visitors.VisitorMovs.MovimentType.ToString();
                    }
                }

                // Only an access-granted result triggers CheckAccessZoneCapacity; denied or unset
                // types skip it.
                if (MovementType == Oids.oidMovimentsTypeAccessGranted)
                {
                    CheckAccessZoneCapacity(idDevice, "");
                }
                // Writes back the LCD text captured at the start, on every path that reaches here
                // without an exception.
                objDevice.WriteToLCD(0, 0, deviceMessage);
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("ProcessNewMoviment error: " + ex.Message, ex);
            }
        }
        #endregion
    }
}
