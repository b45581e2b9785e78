/*
 * Runs the device-side operations of the manager and reacts to events raised by the devices.
 * Almost every operation first goes through ConnectedDevice, which reconnects an enabled device
 * that has dropped, logs and returns null when the device still cannot be reached, and stamps the
 * device's last communication. The operation then calls the DeviceConnection. Only when the device
 * reports success does it mirror the change into the database through _acTrack. User
 * synchronisation chains DeleteAndSyncUsers, SetUserDevice or SetVisitorDevice, SendPerson and
 * finally SendInbioInformation. The event handlers turn keyboard PINs, Kimaldi buttons, UHF tags
 * and gate-reader timers into movements, door openings or reconnects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using AccessUtils;
using DeviceConnections;
using KimaldiKeyboardManager;
using PanelDeviceConnection;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        /// <summary>How long a terminal waits for a card or a finger.</summary>
        private const int WaitReaderMilliseconds = 10000;

        #region Devices

        /// <summary>The device of the list, connected first (ConnectDevice) when it is enabled; null when it is unknown or cannot be reached.</summary>
        private DeviceConnection ConnectedDevice(string idDevice)
        {
            // A null id skips the lookup. Because _deviceList is a Hashtable, an unknown id yields
            // null rather than throwing.
            DeviceConnection device = idDevice == null ? null : (DeviceConnection)_deviceList[idDevice];
            // Only enabled devices get a reconnect attempt, and Connected is read again on the
            // next line to see whether it worked.
            if (device != null && device.Enable && !device.Connected) ConnectDevice(idDevice, false);
            // Disabled devices, unknown ids and failed reconnects all end here. Every caller
            // treats the null result as failure.
            if (device == null || !device.Connected)
            {
                AccessUtils.AccessUtils.Log.Warn("Device not connected: " + idDevice + " " + device?.LastErrorString);
                return null;
            }
            // A successful lookup alone counts as contact, so every operation that reaches the
            // device refreshes its last communication.
            UpdateDeviceLastCommunication(idDevice);
            return device;
        }

        /// <summary>
        /// Builds the message for the out parameters. For example, when DeleteUsers gets no device,
        /// the message is "Erro na conexão ao terminal". A device that refused the command gives
        /// its own LastErrorString instead.
        /// </summary>
        private static string Result(DeviceConnection device, bool ok, string done) => ok ? done : device == null ? "Erro na conexão ao terminal" : device.LastErrorString;

        private void UpdateDeviceLastCommunication(string idDevice)
        {
            // Database errors are logged and swallowed, so stamping the time never aborts the
            // device operation or event handler that called it.
            try
            {
                if (!string.IsNullOrEmpty(idDevice)) _acTrack.Devs.UpdateLastCommunication(idDevice);
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("UpdateDeviceLastCommunication " + idDevice, ex);
            }
        }

        public void CheckDevices()
        {
            // Loops over a snapshot list, so the enumeration stays valid even if _deviceList
            // changes while devices reconnect.
            foreach (DeviceConnection device in _deviceList.Values.Cast<DeviceConnection>().ToList())
            {
                // ADMS devices and disabled devices are left alone; only the others are
                // reconnected here.
                if (device.Enable && !device.IsAdms && !device.Connected)
                {
                    AccessUtils.AccessUtils.Log.Debug("CheckDevices: reconnect " + device.Name);
                    ConnectDevice(device.IdDevice, false);
                }
            }
        }

        public void DisconnectDevice(string idDevice, out string customMessage)
        {
            // Reads the list directly, without ConnectedDevice, so no reconnect is attempted just
            // to disconnect. An unknown id only changes the message.
            DeviceConnection device = (DeviceConnection)_deviceList[idDevice];
            device?.Disconnect();
            customMessage = device == null ? "O terminal não foi encontrado na listagem" : "Terminal desconectado";
        }

        public void RestartDevice(string idDevice)
        {
            DeviceConnection device = ConnectedDevice(idDevice);
            // The device is disconnected only when Restart reports success.
            if (device != null && device.Restart()) device.Disconnect();
        }

        /// <summary>
        /// Returns "" both when the device cannot be reached and when it returns no configuration.
        /// </summary>
        public string ReadConfig(string idDevice) => ConnectedDevice(idDevice)?.ReadConfig() ?? "";

        public string ReadSystemInfo(string idDevice) => ConnectedDevice(idDevice)?.ReadSystemInfo() ?? "";

        /// <summary>Settings "name=value|name=value".</summary>
        private bool SetSettings(string idDevice, string command, string prefix)
        {
            DeviceConnection device = ConnectedDevice(idDevice);
            // Splits on '|', drops empty entries, then splits each entry at its first '=' only and
            // trims both parts. For example, "a=1| b = x=y" sends a=1 and b=x=y. All stops at the
            // first entry that has no '=' or whose SetSetting fails, so later entries are not
            // sent, while earlier ones stay set. An empty command sends nothing and returns true.
            return device != null && command.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Split(new[] { '=' }, 2))
                .All(s => s.Length == 2 && device.SetSetting(prefix + s[0].Trim(), s[1].Trim()));
        }

        private bool SetSetting(string idDevice, string name, string value) => ConnectedDevice(idDevice)?.SetSetting(name, value) ?? false;

        public bool SetSystemInfo(string idDevice, string command) => SetSettings(idDevice, command, "");

        public bool SetSchedule(string idDevice, string command) => SetSetting(idDevice, "schedule", command);

        public bool SetDeviceTime(string idDevice)
        {
            DeviceConnection device = ConnectedDevice(idDevice);
            // The clock is set using the device's own time zone. The result only says whether the
            // device was reachable.
            device?.SetDeviceTime(device.DeviceTimeZone);
            return device != null;
        }

        /// <summary>
        /// For example, relayNumber 2, category "lock", action 1, param1 5 and param2 0 set
        /// "door2.lock" to "1|5|0".
        /// </summary>
        public bool SupremaSetDoor(string idDevice, string category, int action, int relayNumber, int param1, int param2) =>
            SetSetting(idDevice, "door" + relayNumber + "." + category, action + "|" + param1 + "|" + param2);

        /// <summary>
        /// The booleans are written as "True"/"False". For example, "auth.x" gets "True|False|10".
        /// </summary>
        public bool SupremaAuthConfig(string idDevice, string category, bool activeCard, bool activeIntelligentFinger, int numFingerTimeout) =>
            SetSetting(idDevice, "auth." + category, activeCard + "|" + activeIntelligentFinger + "|" + numFingerTimeout);

        public bool GrantAccessDevice(string idDevice, int relayNumber)
        {
            DeviceConnection device = ConnectedDevice(idDevice);
            return device != null && _acTrack.Devs.GrantAccess(idDevice, device, relayNumber);
        }

        /// <summary>Waits for the next card presented to the device and returns its number ("" when none).</summary>
        public string ReadCard(string idDevice)
        {
            // Also keeps the card in readedCard. The value is "" when nothing was read in time or
            // the device is unreachable.
            readedCard = ConnectedDevice(idDevice)?.ReadCard(WaitReaderMilliseconds) ?? "";
            return readedCard;
        }

        /// <summary>The template of the next finger placed on the device (null when none).</summary>
        public byte[] StartEnroll(string idDevice) => ConnectedDevice(idDevice)?.Enroll(WaitReaderMilliseconds);

        /// <summary>The path of the camera's current image.</summary>
        public string LprScreenShot(string idDevice) => ConnectedDevice(idDevice)?.ScreenShot() ?? "";

        public bool SendTextToLedPanel(string idDevice, int window, string text)
        {
            DeviceConnection device = ConnectedDevice(idDevice);
            if (device == null) return false;
            // Takes the style from the first message row with type 1. Without one, the text goes
            // out in red with font 1.
            DataRow style = _acTrack.Devs.GetDevicesLedPanelMessages(idDevice).Select("type = 1").FirstOrDefault();
            device.SendTextLedPanel(window, text, style?["ledPanelTextColor"].ToString() ?? "red", style == null ? 1 : Convert.ToInt32(style["ledPanelFont"]));
            return true;
        }

        public bool ResetAntiPassBack()
        {
            // Only the database is touched, and the result is always true.
            _acTrack.Devs.ResetAntiPassBack();
            return true;
        }

        #endregion

        #region Users

        public bool DeleteUsers(string idDevice, int enrollNumber, out string customMessage)
        {
            DeviceConnection device = ConnectedDevice(idDevice);
            // The database link is removed only after the device has deleted the user, so a
            // failure leaves both sides unchanged.
            bool ok = device != null && device.DeleteUser(enrollNumber);
            if (ok) _acTrack.Devs.DelNumberInDevice(idDevice, enrollNumber);
            customMessage = Result(device, ok, "Utilizador " + enrollNumber + " apagado");
            return ok;
        }

        public bool SetUserDevice(string idDevice, int enrollNumber, bool hasCard, bool hasFingerPrint, bool hasFace, bool hasPalm, bool isEnabled, int doorsInBio,
            int privilege, bool userExpired, bool timeGrp1Enable, bool timeGrp2Enable, bool timeGrp3Enable, bool timeGrp1, bool timeGrp2, bool timeGrp3, bool timeGrp4)
        {
            // The employee is read before the device is resolved. Either one missing returns false
            // without a message.
            DataTable employee = _acTrack.Employees.GetEmployeeFromNumber(enrollNumber, false, false);
            DeviceConnection device = ConnectedDevice(idDevice);
            if (device == null || employee.Rows.Count == 0) return false;
            DataRow row = employee.Rows[0];
            string idEmployee = row["idEmployees"].ToString();
            // Serialises the seven flags in parameter order. For example, all true except timeGrp4
            // gives "1,1,1,1,1,1,0".
            string timeGroups = string.Join(",", new[] { timeGrp1Enable, timeGrp2Enable, timeGrp3Enable, timeGrp1, timeGrp2, timeGrp3, timeGrp4 }.Select(g => g ? 1 : 0));
            // The user is sent enabled only if the caller enables them, they have not expired and
            // the employee's own enabled column is true. The card number is fetched only when
            // hasCard is set.
            return SendPerson(device, idEmployee, null, enrollNumber, row["name"].ToString(), row["password"].ToString(),
                hasCard ? _acTrack.Employees.GetEmployeeCardNumber(idEmployee) : "", privilege, isEnabled && !userExpired && (bool)row["enabled"], doorsInBio, timeGroups,
                hasFingerPrint, hasFace);
        }

        /// <summary>Sends a visitor; with useTimeZone the visitor gets the time zone idTimeZones on the device.</summary>
        public bool SetVisitorDevice(string idDevice, int enrollNumber, bool hasCard, bool hasFingerPrint, bool hasFace, bool hasPalm, bool isEnabled, int doorsInBio,
            int privilege, bool userExpired, bool useTimeZone, string idTimeZones)
        {
            // Visitors are looked up by number the same way employees are. A missing visitor or
            // device returns false.
            DataTable visitor = _acTrack.Visitors.GetVisitorFromNumber(enrollNumber, false);
            DeviceConnection device = ConnectedDevice(idDevice);
            if (device == null || visitor.Rows.Count == 0) return false;
            DataRow row = visitor.Rows[0];
            string idVisitor = row["idVisitors"].ToString();
            // A visitor also needs allowAccess to be sent enabled. Without useTimeZone the time
            // zone goes out as "".
            return SendPerson(device, null, idVisitor, enrollNumber, row["name"].ToString(), row["password"].ToString(),
                hasCard ? _acTrack.Visitors.VisitorAlreadyHasCard(idVisitor) : "", privilege, isEnabled && (bool)row["enabled"] && (bool)row["allowAccess"], doorsInBio,
                useTimeZone ? idTimeZones : "", hasFingerPrint, hasFace);
        }

        private bool SendPerson(DeviceConnection device, string idEmployee, string idVisitor, int number, string name, string password, string card, int privilege,
            bool enabled, int doorsInBio, string timeZone, bool hasFingerPrint, bool hasFace)
        {
            // Templates are loaded by whichever id is given, and only when requested. Otherwise
            // null is passed to the device.
            DataTable fingers = hasFingerPrint ? _acTrack.FingerPrints.GetTemplates(idEmployee ?? idVisitor) : null;
            DataTable faces = hasFace ? _acTrack.Faces.GetTemplates(idEmployee ?? idVisitor) : null;
            // The device must accept the user before any database row is written.
            if (!device.SetUser(number, name, password, card, privilege, enabled, doorsInBio, timeZone, fingers, faces, null)) return false;

            // Holds flags for password, card, fingers, faces and enabled, in that order. A null
            // table compares as false. For example, password "1234", no card, two finger rows, no
            // faces and enabled give 1,0,1,0,1.
            int[] has = new[] { password != "", card != "", fingers?.Rows.Count > 0, faces?.Rows.Count > 0, enabled }.Select(b => b ? 1 : 0).ToArray();
            // A non-null idEmployee selects the employee link. The two database calls take the
            // device id and the person id in opposite order.
            if (idEmployee != null)
                _acTrack.Devs.AddUserToDevice(device.IdDevice, idEmployee, doorsInBio, privilege, has[0], has[1], has[2], has[3], 0, has[4], number);
            else
                _acTrack.Devs.AddVisitorToDevice(idVisitor, device.IdDevice, doorsInBio, privilege, has[0], has[1], has[2], has[3], 0, has[4], number);
            return true;
        }

        /// <summary>A task exported as a user: its code is the user number.</summary>
        public bool SetTaskDevice(string idDevice, int enrollNumber)
        {
            // The task is found by a code equal to the user number. It is sent enabled, with an
            // empty password, card and time zone and privilege 0.
            DataTable task = _acTrack.Devs.GetTaskManagementByCode(enrollNumber.ToString());
            DeviceConnection device = ConnectedDevice(idDevice);
            return device != null && task.Rows.Count > 0 && device.SetUser(enrollNumber, task.Rows[0]["name"].ToString(), "", "", 0, true, 0, "", null, null, null);
        }

        public DataTable GetUsersOnDevice(string idDevice, int enrollNumber, out bool operationSucceeded)
        {
            // A null reply from the device or an unreachable device gives operationSucceeded false
            // and an empty table. Callers must check the flag, not the row count.
            DataTable users = ConnectedDevice(idDevice)?.GetUsers(enrollNumber);
            operationSucceeded = users != null;
            return users ?? new DataTable();
        }

        /// <summary>
        /// Clears the users of the device and sends again those the database has for it; with proccessEmployeeData the users of the
        /// device unknown to the database are first taken into it (within the licence's limit of users).
        /// </summary>
        public bool DeleteAndSyncUsers(string idDevice, bool proccessEmployeeData)
        {
            DeviceConnection device = ConnectedDevice(idDevice);
            if (device == null) return false;
            if (proccessEmployeeData)
            {
                // If the device's users cannot be read, the method returns before anything is
                // cleared, so the device is not wiped blind.
                DataTable deviceUsers = device.GetUsers(0);
                if (deviceUsers == null) return false;
                foreach (DataRow user in deviceUsers.Rows)
                {
                    int number = (int)user["dwEnrollNumber"];
                    // A number already known as a visitor, or as an employee (anything other than
                    // "-1"), is not imported.
                    if (_acTrack.Visitors.IsVisitor(number) || _acTrack.Employees.GetIdEmployee(number, true) != "-1") continue;
                    // Reaching the limit stops further imports, but the device is still cleared
                    // and resent below.
                    if (_acTrack.HasReachedUsersLimit(0))
                    {
                        AccessUtils.AccessUtils.Log.Warn("Database already reach limit of users, ignore insert of " + number);
                        break;
                    }
                    string password = user["password"].ToString(), card = user["card"].ToString();
                    bool enabled = (bool)user["enabled"];
                    // Unknown device users become employees with placeholder values. Their name,
                    // password and enabled state come from the device.
                    string idEmployee = _acTrack.Employees.AddOrUpdateEmployee(number, user["name"].ToString(), 0, DateTime.Now.AddYears(-20), Oids.oidDepartment, "-1", "-1",
                        DateTime.Now, Oids.oidCity, "-1", Oids.oidCountry, DateTime.Now, Oids.oidNationality, "", "", "", Oids.oidCity, Oids.oidCountry, "", "", "", "", "", password,
                        "", "", "", "", "", "", enabled, "", "-1", true, "-1", "", enabled, DateTime.Now, false, false, "", 0, "", "", "", "", new DateTime(2000, 1, 1),
                        new DateTime(2000, 1, 1), new DateTime(2100, 12, 31), new DateTime(2100, 12, 31));
                    // An id starting with "-" is taken as a failed insert, so that user gets no
                    // card and no device link.
                    if (idEmployee.StartsWith("-")) continue;
                    // The card is registered against the oid of this device's type, with the
                    // device's customID.
                    if (card != "") _acTrack.Cards.AddRFID_Card(number, card, true, Devices.GetDeviceTypeOids(device.DeviceType), card, 0, (int)user["customID"], "");
                    // Links the new employee to this device with password, card and enabled flags
                    // from the device row; the fingerprint and face flags are 0.
                    _acTrack.Devs.AddUserToDevice(idDevice, idEmployee, (int)user["doors"], (int)user["privilege"], password != "" ? 1 : 0, card != "" ? 1 : 0,
                        0, 0, 0, enabled ? 1 : 0, number);
                }
            }

            // Clearing happens only after the import. A failed clear returns false before anything
            // is resent.
            if (!device.ClearUsers()) return false;
            // Using &= makes every user be attempted even after one fails. The result is false if
            // any send failed.
            bool allSent = true;
            foreach (DataRow user in _acTrack.Devs.GetUsersInDevice(idDevice).Rows)
            {
                // Has treats a column as set only when it converts to exactly 1.
                bool Has(string column) => Convert.ToInt32(user[column]) == 1;
                int number = (int)user["number"], doors = Convert.ToInt32(user["doorsInBio"]), privilege = Convert.ToInt32(user["privilege"]);
                // Rows carrying an idVisitors are resent as visitors without a time zone. All
                // other rows are resent as employees with every time-group flag on.
                if (user["idVisitors"] != DBNull.Value)
                    allSent &= SetVisitorDevice(idDevice, number, Has("hasCard"), Has("hasFingerPrint"), Has("hasFace"), Has("hasPalm"), Has("enabled"), doors, privilege, false, false, "");
                else
                    allSent &= SetUserDevice(idDevice, number, Has("hasCard"), Has("hasFingerPrint"), Has("hasFace"), Has("hasPalm"), Has("enabled"), doors, privilege, false,
                        true, true, true, true, true, true, true);
            }
            // SendInbioInformation is evaluated first, so the upload runs even when some users
            // failed.
            return SendInbioInformation(idDevice) && allSent;
        }

        public bool DeleteAdmin(string idDevice, out string customMessage)
        {
            DeviceConnection device = ConnectedDevice(idDevice);
            // ClearAdministrators is attempted only on a reachable device, and Result turns the
            // outcome into the message.
            bool ok = device != null && device.ClearAdministrators();
            customMessage = Result(device, ok, "Administradores apagados");
            return ok;
        }

        public bool DelLog(string idDevice, out string customMessage)
        {
            DeviceConnection device = ConnectedDevice(idDevice);
            // Logs are cleared on the device only. No database change follows here.
            bool ok = device != null && device.ClearLogs();
            customMessage = Result(device, ok, "Movimentos apagados");
            return ok;
        }

        public bool ClearAllData(string idDevice)
        {
            bool ok = ConnectedDevice(idDevice)?.ClearAllData() ?? false;
            // The device's user links are removed from the database only after the device has
            // cleared its data.
            if (ok) _acTrack.Devs.DeleteAllUsersInDevice(idDevice);
            return ok;
        }

        #endregion

        #region Inbio

        /// <summary>Uploads to an Inbio/C3 panel what is pending for it.</summary>
        public bool SendInbioInformation(string idDevice)
        {
            DeviceConnection device = ConnectedDevice(idDevice);
            // A negative result from UploadInbioData counts as failure; zero or more counts as
            // success.
            return device != null && device.UploadInbioData() >= 0;
        }

        public bool AddInbioData(string idDevice, int enrollNumber, string commandType, string inbioCardNumber, string company, string cardFormat, out string customError)
        {
            DeviceConnection device = ConnectedDevice(idDevice);
            // The card format setting "cardFormat.<number>" = "company|format" is sent only after
            // the card was accepted.
            bool ok = device != null && device.SetUserCard(enrollNumber, inbioCardNumber) && device.SetSetting("cardFormat." + enrollNumber, company + "|" + cardFormat);
            customError = Result(device, ok, commandType + " " + inbioCardNumber);
            return ok;
        }

        public bool AddInbioMultiCard(string idDevice, string idMulticard, string structureType, string cardTypeZero, string cardTypeOne, string cardTypeTwo,
            string cardTypeThree, string cardTypeFour, out string customMessage)
        {
            DeviceConnection device = ConnectedDevice(idDevice);
            // For example, id 7 writes "multicard.7" = "structure|t0|t1|t2|t3|t4".
            bool ok = device != null && device.SetSetting("multicard." + idMulticard,
                string.Join("|", structureType, cardTypeZero, cardTypeOne, cardTypeTwo, cardTypeThree, cardTypeFour));
            customMessage = Result(device, ok, "Multicartão " + idMulticard);
            return ok;
        }

        /// <summary>
        /// command is the multicard id, so the removed setting is "multicard.&lt;command&gt;".
        /// </summary>
        public bool DeleteInbioMultiCard(string idDevice, string command) => ConnectedDevice(idDevice)?.RemoveSetting("multicard." + command) ?? false;

        /// <summary>Events "id=definition|id=definition".</summary>
        public bool AddInbioDeviceEvents(string idDevice, string command) => SetSettings(idDevice, command, "event.");

        public bool DeleteInbioDeviceEvents(string idDevice, string command, out string customMessage)
        {
            DeviceConnection device = ConnectedDevice(idDevice);
            // The event is removed by the name "event.<command>", mirroring the prefix
            // AddInbioDeviceEvents uses.
            bool ok = device != null && device.RemoveSetting("event." + command);
            customMessage = Result(device, ok, "Evento " + command + " apagado");
            return ok;
        }

        /// <summary>
        /// Same parsing as SetSystemInfo: the names are sent with no prefix.
        /// </summary>
        public bool ChangeInbioDeviceParameters(string idDevice, string command) => SetSettings(idDevice, command, "");

        #endregion

        #region Access zones

        /// <summary>
        /// The people in the zone (of the device, or the zone given) against its capacity: the zone's relay is switched when
        /// the zone fills or frees, and its LED panels show the red or green picture or the count.
        /// </summary>
        public void CheckAccessZoneCapacity(string idDevice, string idAccessZones)
        {
            // The whole check is guarded, so a failure in one zone is logged and stops the
            // remaining zones.
            try
            {
                // An empty idAccessZones means using every zone the device belongs to.
                DataTable zones = idAccessZones != "" ? _acTrack.Zones.getAccessZonesById(idAccessZones) : _acTrack.Zones.getAccessZonesByDevice(idDevice);
                foreach (DataRow zone in zones.Rows)
                {
                    string idZone = zone["idAccessZones"].ToString(), idRelayDevice = zone["idDevicesRelayControl"].ToString();
                    int maxCapacity = (int)zone["maxCapacity"], relayNumber = (int)zone["relayNumber"];
                    // A zone is skipped when it lacks a capacity, a relay device (empty or the
                    // default device oid) or a relay number.
                    if (maxCapacity <= 0 || idRelayDevice == "" || idRelayDevice == Oids.oidDevices || relayNumber <= 0) continue;

                    List<DataRow> zoneDevices = _acTrack.Zones.GetAllAccessZonesDevices(idZone).Rows.Cast<DataRow>().ToList();
                    // Sums entryValue minus exitValue over the zone's devices, with missing values
                    // taken as 0, and floors the total at 0. For example, rows (10,3) and (4,6)
                    // give 7-2=5, so with maxCapacity 5 the status becomes 1.
                    int count = Math.Max(0, _acTrack.Devs.GetLastCountPeopleRegisterByDevices(string.Join(", ", zoneDevices.Select(d => "'" + d["idDevices"] + "'")))
                        .Rows.Cast<DataRow>().Sum(r => (r["entryValue"] as int? ?? 0) - (r["exitValue"] as int? ?? 0)));
                    int status = count >= maxCapacity ? 1 : 0;
                    // A capacity log row is written on every check, whether or not the status
                    // changed.
                    _acTrack.Devs.AddAccessZonesCapacityLog(idZone, status, count, maxCapacity);
                    // The relay is pulsed only when the status flips. Storing the new status keeps
                    // repeated checks from pulsing it again.
                    if ((int)zone["lastOpenCloseStatus"] != status)
                    {
                        _acTrack.Devs.GrantAccess(idRelayDevice, (DeviceConnection)_deviceList[idRelayDevice], relayNumber, -1);
                        _acTrack.Zones.UpdateAccessZoneLastOpenCloseStatus(idZone, status);
                    }

                    string messageType = status == 1 ? Oids.oidLedPanelMessagesTypeEntryNotAllowed : Oids.oidLedPanelMessagesTypeEntryAllowed;
                    foreach (DataRow panel in zoneDevices.Where(d => d["type"].ToString() == Oids.oidDevicesTypeLedPanel))
                    {
                        // Panels are taken from _acTrack.Devs.AllDevices rather than _deviceList.
                        DeviceConnection ledPanel = (DeviceConnection)_acTrack.Devs.AllDevices[panel["idDevices"].ToString()];
                        foreach (DataRow message in _acTrack.Devs.GetDevicesLedPanelMessages(panel["idDevices"].ToString()).Select("idLedPanelMessagesType = '" + messageType + "'"))
                        {
                            // Windows are stored 1-based and sent 0-based, so window 1 becomes 0.
                            int window = Convert.ToInt32(message["window"]) - 1;
                            // Type "0" messages show red.bmp or green.bmp from RootFolder. Others
                            // show the count padded to four digits, for example 7 as "0007".
                            if (message["type"].ToString() == "0")
                                ledPanel.SendPictureLedPanel(window, Convert.ToInt32(message["ledPanelWidth"]), Convert.ToInt32(message["ledPanelHeight"]),
                                    _acTrack.RootFolder + (status == 1 ? "red.bmp" : "green.bmp"));
                            else
                                ledPanel.SendTextLedPanel(window, count.ToString("0000"), message["ledPanelTextColor"].ToString(), Convert.ToInt32(message["ledPanelFont"]));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("CheckAccessZoneCapacity", ex);
            }
        }

        #endregion

        #region Handlers

        /// <summary>The door of the device for that direction, or its first door, or a default door.</summary>
        private Doors DeviceDoor(string idDevice, string doorMovimentType)
        {
            // A device without a door table gives an empty list, so the fallback becomes a new
            // default Doors.
            List<Doors> doors = (_deviceDoors[idDevice] as Hashtable)?.Values.Cast<Doors>().ToList() ?? new List<Doors>();
            return doors.FirstOrDefault(d => d.DoorMovimentType == doorMovimentType) ?? doors.FirstOrDefault() ?? new Doors(_acTrack.ClientId);
        }

        private void _device_OnErrorConnectingDevice(object sender, string idDevice)
        {
            AccessUtils.AccessUtils.Log.Warn("Error connecting device " + idDevice + ": " + ((DeviceConnection)sender).LastErrorString);
        }

        /// <summary>The exit button of a Kimaldi reader opens its exit door.</summary>
        private void _device_OnKimaldiButtonClick(object sender, EventArgs e)
        {
            DeviceConnection device = (DeviceConnection)sender;
            UpdateDeviceLastCommunication(device.IdDevice);
            // The exit door's relay is opened, falling back as DeviceDoor does.
            _acTrack.Devs.GrantAccess(device.IdDevice, device, DeviceDoor(device.IdDevice, Oids.oidDoorMovimentTypeExit).RelayNumber, -1);
        }

        private void _device_OnKimaldiKey(object sender, KimaldiKeyEventArgs e)
        {
            UpdateDeviceLastCommunication(e.IdDevice);
        }

        /// <summary>The PIN typed after a card in PASSWORD mode: the card's owner passes with the right PIN.</summary>
        private void keyManag_OnResultKeyboard(object sender, EventArgs e)
        {
            KeyboardManager keyboard = (KeyboardManager)sender;
            DeviceConnection device = keyboard.Device;
            // The PIN is matched against the owner of the last card read. Resetting the card to
            // "0" means the next PIN is not matched to this card again.
            DataTable owner = _acTrack.Employees.GetEmployeeByRfidCardNumber(_readedCardNumber, false);
            _readedCardNumber = "0";
            Doors door = DeviceDoor(device.IdDevice, Oids.oidDoorMovimentTypeEntry);
            // Access needs an owner row and a stored password equal to the typed code. Otherwise
            // the entry door's deny relay fires and the LCD shows the error.
            if (owner.Rows.Count > 0 && owner.Rows[0]["password"].ToString() == keyboard.Code)
            {
                ProcessNewMoviment(0, (int)owner.Rows[0]["number"], device.IdDevice, device.Ip, DateTime.Now, device.Name, 1, door, true,
                    new CardRequisition(_acTrack.ClientId), device.DigitalInput, device.IdDevice, 1, -1, -1, "-1");
            }
            else
            {
                AccessUtils.AccessUtils.Log.Info("Wrong password on " + device.Name);
                _acTrack.Devs.DenyAccess(device.IdDevice, device, door.RelayDenyNumber);
                device.WriteToLCD(0, 0, "Password errada");
            }
        }

        private void _device_OnInbioEventTrigger(object sender, EventArgs e)
        {
            DeviceConnection device = (DeviceConnection)sender;
            AccessUtils.AccessUtils.Log.Info("Inbio event trigger on " + device.Name);
            UpdateDeviceLastCommunication(device.IdDevice);
        }

        /// <summary>Timer of the readers at gates: gets the readers that dropped reading again.</summary>
        private void _device_OnInbioReaderSchedule(object state)
        {
            try
            {
                // Walks a snapshot of the list and refreshes only devices that have gate details.
                // Errors are logged so the timer callback never throws.
                foreach (DeviceConnection device in _deviceList.Values.Cast<DeviceConnection>().ToList())
                    if (_acTrack.Gates.GetGatesDetailsByDevice(device.IdDevice).Rows.Count > 0) RefreshGateReader(device);
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("_device_OnInbioReaderSchedule", ex);
            }
        }

        private void _device_OnUHFReaderSchedule(object sender, EventArgs e) => RefreshGateReader((DeviceConnection)sender);

        private void RefreshGateReader(DeviceConnection device)
        {
            // Real-time reads are restarted only when a reconnect has just succeeded.
            if (device.Enable && !device.Connected)
            {
                ConnectDevice(device.IdDevice, false);
                if (device.Connected) device.StartRealTimeReads();
            }
            // A device that is connected has its last communication stamped, whether it was
            // already connected or has just reconnected.
            if (device.Connected) UpdateDeviceLastCommunication(device.IdDevice);
        }

        /// <summary>A tag read by a UHF reader is a movement of its owner, like a card.</summary>
        private void _device_OnTagUHFReceived(object sender, ActiveTagReceivedEventArgs e)
        {
            DeviceConnection device = (DeviceConnection)sender;
            CardRequisition cardRequisition = new CardRequisition(_acTrack.ClientId);
            // The tag is matched to an employee's card first. When none is found (-1), the visitor
            // requisition supplies the number.
            int number = _acTrack.Employees.GetEmployeeEnrollEmployeeByRfidCard(e.Number);
            if (number == -1)
            {
                cardRequisition.GetVisitorCardRequisition(e.Number, false);
                number = cardRequisition.VisitorNumber;
            }
            // The movement uses a default Doors rather than the device's configured doors.
            ProcessNewMoviment(0, number, device.IdDevice, device.Ip, DateTime.Now, device.Name, 1, new Doors(_acTrack.ClientId), false, cardRequisition,
                device.DigitalInput, device.IdDevice, 1, -1, -1, "-1");
        }

        /// <summary>The PCBoxTV timer: its state is the device id.</summary>
        private void _device_OnPCBoxTV(object state) => UpdateDynamicText((string)state);

        private void panel_OnConnect(object sender, EventArgs e) => AccessUtils.AccessUtils.Log.Info("Panel connected: " + ((PanelConnection)sender).IpPanel);

        private void panel_OnDisconnect(object sender, EventArgs e) => AccessUtils.AccessUtils.Log.Info("Panel disconnected: " + ((PanelConnection)sender).IpPanel);

        private void panel_OnError(object sender, EventArgs e) => AccessUtils.AccessUtils.Log.Warn("Panel error: " + ((PanelConnection)sender).IpPanel);

        #endregion
    }
}
