/*
 * Drives the access-control devices for one AccessTrack instance. It owns a single DeviceManager
 * built from that instance and turns database work queues into device calls. Pending deletions,
 * reactivations and users-to-process rows are read through _acTrack, sent to the devices and
 * removed from their queue once handled. Queued device commands are dispatched by type in
 * CheckCommands and closed with a 0 or 1 success flag, and users read off a terminal are written
 * back as employees or visitors with their biometrics and cards. Teardown (CloseAndClean,
 * ReconnectDevices, destroyAndBuild) runs before a new DeviceManager is made, and most methods
 * need _deviceManager to be non-null.
 */
using System;
using AccessUtils;
using AccessLogic;
using AccessLogic.AccessEntities;
using System.Data;
using AccessLogic.AccessDevices;
using System.Collections;
using DeviceConnections;
using System.Windows.Forms;
using System.Threading;
using System.Globalization;

namespace AccessTrackControlManager
{
    /// <summary>
    /// A Windows Forms form that declares no UI members of its own; every public method works
    /// through _deviceManager and the data layer reached through _acTrack.
    /// </summary>
    public class AccessControlManager : System.Windows.Forms.Form
    {
        #region members
        /// <summary>
        /// Replaced by ReconnectDevices and destroyAndBuild and set to null by CloseAndClean, so
        /// any call that reads it between CloseAndClean and a rebuild hits a null reference.
        /// </summary>
        private DeviceManager _deviceManager;  //simples device manager to handle all devices	
        /// <summary>
        /// Shared entry to the data layer (employees, visitors, zones, command table, parameters);
        /// handed to every DeviceManager this class creates.
        /// </summary>
        private AccessLogic.AccessTrack _acTrack;
        /// <summary>
        /// Static, so the CheckGrant guard is shared by all instances of this class rather than
        /// held per instance; it is a plain bool checked and set inside CheckGrant.
        /// </summary>
        private static bool isProccesingGrant = false;
       #endregion

        #region interfaceFunctions
        public AccessControlManager(AccessLogic.AccessTrack acTrackRef)
        {
            // Must be stored before MainOperation runs, because the DeviceManager is built from
            // this reference.
            _acTrack = acTrackRef;
            MainOperation();
        }

        private void MainOperation()
        {
            // Together with ReconnectDevices and destroyAndBuild, this is the only place that
            // assigns a new manager; the constructor relies on it.
            _deviceManager = new DeviceManager(_acTrack);
        }

        /// <summary>
        /// Tears down the current manager in the same order as CloseAndClean (push server cleanup,
        /// event unregistration, disconnect) and builds a replacement at once. Unlike
        /// destroyAndBuild, it does not null the field, force a collection or wait.
        /// </summary>
        public void ReconnectDevices()
        {
            _acTrack.Devs.CleanPushServer();
            _deviceManager.UnregisterEvents();
            _deviceManager.DisconnectAllDevices();
            _deviceManager = new DeviceManager(_acTrack);
        }

        /// <summary>
        /// Full rebuild, also reached from the rebuild-devices command in CheckCommands:
        /// CloseAndClean, then a fixed 30 000 ms sleep, then a new DeviceManager. During the sleep
        /// _deviceManager is null, so another thread calling into this class in that window fails.
        /// </summary>
        public void destroyAndBuild()
        {
            AccessUtils.AccessUtils.Log.Debug("destroy and build devices");
            CloseAndClean();
            AccessUtils.AccessUtils.Log.Debug("destroy complete, wait for 30s before start again");
            // Thread.Sleep blocks the calling thread; when reached from CheckCommands, the
            // remaining commands of that batch wait the full 30 seconds.
            System.Threading.Thread.Sleep(30000);
            AccessUtils.AccessUtils.Log.Debug("starting again");
            _deviceManager = new DeviceManager(_acTrack);
        }

        /// <summary>
        /// Drains two queues in order: pending deletions, then pending reactivations. Each user
        /// number is pushed to every enabled device, and the method ends by calling ProcessUsers. A
        /// queue row is removed only when no device left it pending, so the same number is retried
        /// on a later call. Any exception stops the rest of the run, including ProcessUsers, and is
        /// only logged.
        /// </summary>
        public void DeleteUsersFromDevices()
        {
            try
            {
                string customMessage;
                DataTable dtUserToDelete = _acTrack.Employees.GetEmployeesToDelete();
                for (int i = 0; i < dtUserToDelete.Rows.Count; i++)
                {
                    // The number column is the enrollment number used on the devices.
                    // Convert.ToInt32 throws on DBNull, which ends the whole method through the
                    // outer catch.
                    int number = Convert.ToInt32(dtUserToDelete.Rows[i]["number"]);
                    AccessUtils.AccessUtils.Log.Debug("Delete user from device: " + number);

                    bool keepPending = false;

                    foreach (string deviceId in _deviceManager.DeviceList.Keys)
                    {
                        DeviceConnection conn = (DeviceConnection)_deviceManager.DeviceList[deviceId];
                        if (conn.Enable)
                        {
                            bool ok = _deviceManager.DeleteUsers(deviceId, number, out customMessage);
                            // Worked case: two enabled devices, one returns true and the other
                            // returns false while Connected and IsAdms are both false, so
                            // keepPending becomes true and the row stays queued. A false result
                            // from a connected device or an ADMS device does not keep the row
                            // pending.
                            keepPending |= !ok && !conn.Connected && !conn.IsAdms;
                            AccessUtils.AccessUtils.Log.Debug(string.Format("Result of delete number {0} From device {1}: {2}", number, conn.Name, ok));
                        }
                    }

                    // The queue row is addressed by the enrollment number converted to a string.
                    if (!keepPending) _acTrack.Employees.DeleteEmployeesToDelete(number.ToString());
                }

                DataTable dtUserToReactivate = _acTrack.Employees.GetEmployeesToReactivate();
                for (int i = 0; i < dtUserToReactivate.Rows.Count; i++)
                {
                    // Collects the distinct ids of DEVTYPE_BIOMETRIC and DEVTYPE_CACCESS3 devices
                    // touched for this user, so SendInbioInformation runs once per device after
                    // all SetUserDevice calls.
                    ArrayList devicesToSendInbioInformation = new ArrayList();
                    int number = Convert.ToInt32(dtUserToReactivate.Rows[i]["number"]);
                    AccessUtils.AccessUtils.Log.Debug("Reactivate user in device: " + number);

                    bool keepPending = false;

                    foreach (string deviceId in _deviceManager.DeviceList.Keys)
                    {
                        DeviceConnection conn = (DeviceConnection)_deviceManager.DeviceList[deviceId];
                        if (conn.Enable)
                        {
                            // Only these two device types get the follow-up SendInbioInformation
                            // call. The list holds conn.IdDevice, while SetUserDevice receives the
                            // loop key deviceId.
                            if (conn.DeviceType == DeviceConnection.DevicesType.DEVTYPE_BIOMETRIC || conn.DeviceType == DeviceConnection.DevicesType.DEVTYPE_CACCESS3)
                            {
                                if(!devicesToSendInbioInformation.Contains(conn.IdDevice))
                                {
                                    devicesToSendInbioInformation.Add(conn.IdDevice);
                                }
                            }

                            // Fixed argument set for reactivation. ProcessUsers uses the same
                            // sequence when it activates an employee in an access zone.
                            bool ok = _deviceManager.SetUserDevice(deviceId, number, true, true, true, false, true, 0, 15, false, true, true, true, true, true, true, true);
                            keepPending |= !ok && !conn.Connected && !conn.IsAdms;
                            AccessUtils.AccessUtils.Log.Debug(string.Format("Result of reactivate number {0} From device {1}: {2}", number, conn.Name, ok));
                        }
                    }

                    // Runs after the device loop, once per collected device and for this user
                    // only; its result is not checked and does not affect keepPending.
                    foreach (string deviceId in devicesToSendInbioInformation)
                    {
                        _deviceManager.SendInbioInformation(deviceId);
                    }

                    // Same pending rule as for deletions: the reactivation row is removed unless a
                    // disconnected non-ADMS device failed.
                    if (!keepPending) _acTrack.Employees.DeleteEmployeesToReactivate(number.ToString());
                }

                // Called inside the try, so an exception in either queue above skips it.
                ProcessUsers();
            }
            catch(Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("DeleteUsersFromDevices " + ex);
            }
        }

        /// <summary>
        /// Handles the users-to-process queue, where each row carries a card number, a code and an
        /// activeOrDisable flag. A row with activeOrDisable 1 and code "0" removes the card's owner
        /// from every enabled non-ADMS device. Any other row looks up an access zone by its code
        /// and, on that zone's devices, activates the owner (flag 0) or removes them (any other
        /// flag). The owner is searched as an employee first and then as a visitor.
        /// </summary>
        public void ProcessUsers()
        {
            try
            {
                string customMessage;
                DataTable dtUserToProcess = _acTrack.Employees.GetUsersToProcess();
                for (int i = 0; i < dtUserToProcess.Rows.Count; i++)
                {
                    string idUserToProcess = dtUserToProcess.Rows[i]["idUsersToProcess"].ToString();
                    string cardNumber = dtUserToProcess.Rows[i]["card"].ToString();
                    string customCardCode = dtUserToProcess.Rows[i]["code"].ToString();
                    // Convert.ToInt32 throws on DBNull here. The outer catch then ends the loop
                    // and leaves the remaining rows for a later call.
                    int activeOrDisable = Convert.ToInt32(dtUserToProcess.Rows[i]["activeOrDisable"]);
                    AccessUtils.AccessUtils.Log.Debug(string.Format("UsersToProcess card: {0}, code: {1}, activeOrDisable: {2} ", cardNumber, customCardCode, activeOrDisable));

                    // Example: card 1234 with code "0" and activeOrDisable 1 takes this branch.
                    // The same card with code "0" and activeOrDisable 0 goes to the zone branch
                    // and looks for a zone whose code is "0".
                    if(activeOrDisable == 1 && customCardCode == "0")
                    {
                        // Both card lookups pass false as their second argument, and only the
                        // first matching row is used.
                        DataTable dtEmployee = _acTrack.Employees.GetEmployeeByRfidCardNumber(cardNumber, false);
                        if (dtEmployee != null && dtEmployee.Rows.Count > 0)
                        {
                            // The queue row is deleted before the device calls, so it is not
                            // retried even if every DeleteUsers call fails.
                            _acTrack.Employees.DeleteUsersToProcess(idUserToProcess, "Processado como funcionário!");
                            foreach (string deviceId in _deviceManager.DeviceList.Keys)
                            {
                                DeviceConnection conn = (DeviceConnection)_deviceManager.DeviceList[deviceId];
                                // ADMS devices are skipped throughout this method, whereas
                                // DeleteUsersFromDevices also sends to them.
                                if (conn.Enable && !conn.IsAdms)
                                {
                                    AccessUtils.AccessUtils.Log.Debug(string.Format("Disable employee number {0} in {1}", Convert.ToInt32(dtEmployee.Rows[0]["number"]), conn.Name));
                                    bool ok = _deviceManager.DeleteUsers(conn.IdDevice, Convert.ToInt32(dtEmployee.Rows[0]["number"]), out customMessage);
                                    AccessUtils.AccessUtils.Log.Debug(string.Format("Result of disable number {0} From device {1}: {2}", Convert.ToInt32(dtEmployee.Rows[0]["number"]), conn.Name, ok));
                                }
                            }
                        }
                        else
                        {
                            // When neither an employee nor a visitor matches in this branch,
                            // DeleteUsersToProcess is not called, so the row stays queued and is
                            // read again on the next call.
                            DataTable dtVisitor = _acTrack.Visitors.GetVisitorByRfidCardNumber(cardNumber, false);
                            if (dtVisitor != null && dtVisitor.Rows.Count > 0)
                            {
                                _acTrack.Employees.DeleteUsersToProcess(idUserToProcess, "Processado como visitante!");
                                foreach (string deviceId in _deviceManager.DeviceList.Keys)
                                {
                                    DeviceConnection conn = (DeviceConnection)_deviceManager.DeviceList[deviceId];
                                    if (conn.Enable && !conn.IsAdms)
                                    {
                                        AccessUtils.AccessUtils.Log.Debug(string.Format("Disable visitor number {0} in {1}", Convert.ToInt32(dtVisitor.Rows[0]["number"]), conn.Name));
                                        bool ok = _deviceManager.DeleteUsers(conn.IdDevice, Convert.ToInt32(dtVisitor.Rows[0]["number"]), out customMessage);
                                        AccessUtils.AccessUtils.Log.Debug(string.Format("Result of disable number {0} From device {1}: {2}", Convert.ToInt32(dtVisitor.Rows[0]["number"]), conn.Name, ok));
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Zone branch: only the first zone row that matches the code is used.
                        DataTable dtAccessZone = _acTrack.Zones.getAccessZonesByCode(customCardCode);
                        if(dtAccessZone != null && dtAccessZone.Rows.Count > 0)
                        {
                            AccessUtils.AccessUtils.Log.Debug("Found access zone");
                            // Target devices come from the zone's own device list, not from all of
                            // DeviceList, so only that zone's terminals are touched.
                            DataTable dtAccessZoneDevice = _acTrack.Zones.GetAllAccessZonesDevices(dtAccessZone.Rows[0]["idAccessZones"].ToString());
                            if(dtAccessZoneDevice != null && dtAccessZoneDevice.Rows.Count > 0)
                            {
                                // Shared by the employee and visitor paths below and flushed once
                                // after both of them.
                                ArrayList devicesToSendInbioInformation = new ArrayList();
                                DataTable dtEmployee = _acTrack.Employees.GetEmployeeByRfidCardNumber(cardNumber, false);
                                if (dtEmployee != null && dtEmployee.Rows.Count > 0)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Found employee with card");
                                    _acTrack.Employees.DeleteUsersToProcess(idUserToProcess, "Processado como funcionário!");
                                    foreach (DataRow row in dtAccessZoneDevice.Rows)
                                    {
                                        // The connection is found by indexing DeviceList with the
                                        // zone row's idDevices value; the Enable and IsAdms checks
                                        // then apply per device.
                                        DeviceConnection conn = (DeviceConnection)_deviceManager.DeviceList[row["idDevices"].ToString()];
                                        if (conn.Enable && !conn.IsAdms)
                                        {
                                            // activeOrDisable 0 activates. Any other value removes
                                            // the user from this device, including 1 combined with
                                            // a code other than "0".
                                            if (activeOrDisable == 0)
                                            {
                                                if (conn.DeviceType == DeviceConnection.DevicesType.DEVTYPE_BIOMETRIC || conn.DeviceType == DeviceConnection.DevicesType.DEVTYPE_CACCESS3)
                                                {
                                                    if (!devicesToSendInbioInformation.Contains(conn.IdDevice))
                                                    {
                                                        devicesToSendInbioInformation.Add(conn.IdDevice);
                                                    }
                                                }

                                                AccessUtils.AccessUtils.Log.Debug(string.Format("Active employee number {0} in {1}", Convert.ToInt32(dtEmployee.Rows[0]["number"]), conn.Name));
                                                // Same fixed flags as the reactivation in
                                                // DeleteUsersFromDevices.
                                                bool ok = _deviceManager.SetUserDevice(row["idDevices"].ToString(), Convert.ToInt32(dtEmployee.Rows[0]["number"]), true, true, true, false, true, 0, 15, false, true, true, true, true, true, true, true);
                                                AccessUtils.AccessUtils.Log.Debug(string.Format("Result of activate number {0} From device {1}: {2}", Convert.ToInt32(dtEmployee.Rows[0]["number"]), conn.Name, ok));
                                            }
                                            else
                                            {
                                                AccessUtils.AccessUtils.Log.Debug(string.Format("Disable employee number {0} in {1}", Convert.ToInt32(dtEmployee.Rows[0]["number"]), conn.Name));
                                                bool ok = _deviceManager.DeleteUsers(row["idDevices"].ToString(), Convert.ToInt32(dtEmployee.Rows[0]["number"]), out customMessage);
                                                AccessUtils.AccessUtils.Log.Debug(string.Format("Result of disable number {0} From device {1}: {2}", Convert.ToInt32(dtEmployee.Rows[0]["number"]), conn.Name, ok));
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Employee not found");
                                    DataTable dtVisitor = _acTrack.Visitors.GetVisitorByRfidCardNumber(cardNumber, false);
                                    if (dtVisitor != null && dtVisitor.Rows.Count > 0)
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Found visitor with card");
                                        _acTrack.Employees.DeleteUsersToProcess(idUserToProcess, "Processado como visitante!");
                                        foreach (DataRow row in dtAccessZoneDevice.Rows)
                                        {
                                            DeviceConnection conn = (DeviceConnection)_deviceManager.DeviceList[row["idDevices"].ToString()];
                                            if (conn.Enable && !conn.IsAdms)
                                            {
                                                if (activeOrDisable == 0)
                                                {
                                                    if (conn.DeviceType == DeviceConnection.DevicesType.DEVTYPE_BIOMETRIC || conn.DeviceType == DeviceConnection.DevicesType.DEVTYPE_CACCESS3)
                                                    {
                                                        if (!devicesToSendInbioInformation.Contains(conn.IdDevice))
                                                        {
                                                            devicesToSendInbioInformation.Add(conn.IdDevice);
                                                        }
                                                    }

                                                    // Visitors are activated through SetVisitorDevice,
                                                    // which takes its own fixed argument set.
                                                    bool ok = _deviceManager.SetVisitorDevice(row["idDevices"].ToString(), Convert.ToInt32(dtVisitor.Rows[0]["number"]),
                                                        true, true, true, false, true, 0, 15, true, false, "");
                                                    AccessUtils.AccessUtils.Log.Debug(string.Format("Result of activate number {0} From device {1}: {2}", Convert.ToInt32(dtVisitor.Rows[0]["number"]), conn.Name, ok));
                                                }
                                                else
                                                {
                                                    AccessUtils.AccessUtils.Log.Debug(string.Format("Disable visitor number {0} in {1}", Convert.ToInt32(dtVisitor.Rows[0]["number"]), conn.Name));
                                                    bool ok = _deviceManager.DeleteUsers(row["idDevices"].ToString(), Convert.ToInt32(dtVisitor.Rows[0]["number"]), out customMessage);
                                                    AccessUtils.AccessUtils.Log.Debug(string.Format("Result of disable number {0} From device {1}: {2}", Convert.ToInt32(dtVisitor.Rows[0]["number"]), conn.Name, ok));
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor not found");
                                        // A card with no owner is removed from the queue with a
                                        // not-found status text. The disable branch above behaves
                                        // differently and leaves such rows queued.
                                        _acTrack.Employees.DeleteUsersToProcess(idUserToProcess, "Não foi encontrado utilizador com o respetivo cartão!");
                                    }
                                }

                                // Runs once per distinct device collected above, only after the
                                // activation loop; its result is ignored.
                                foreach (string deviceId in devicesToSendInbioInformation)
                                {
                                    _deviceManager.SendInbioInformation(deviceId);
                                }
                            }
                            else
                            {
                                AccessUtils.AccessUtils.Log.Debug("Access zone has no devices");
                                // A zone with no devices and an unknown zone code both remove the
                                // row with a status text, and nothing is sent to any device.
                                _acTrack.Employees.DeleteUsersToProcess(idUserToProcess, "A zona de acesso não tem terminais associados!");
                            }
                        }
                        else
                        {
                            AccessUtils.AccessUtils.Log.Debug("Access zone not found");
                            _acTrack.Employees.DeleteUsersToProcess(idUserToProcess, "Não foi encontrada a zona de acesso com o respetivo código!");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("DeleteUsersFromDevices " + ex);
            }
        }

        public void ReleaseAllDevices()
        {
        }

        /// <summary>
        /// Builds a POS helper from the client id and the POS SQL Server connection held by
        /// _acTrack, then syncs its users. There is no try/catch here, so any exception reaches the
        /// caller.
        /// </summary>
        public void SyncPOSUsers()
        {
            POS pos = new POS(_acTrack.ClientId, _acTrack.PosConnSQLServer);
            pos.SyncUsers();
        }

        /// <summary>
        /// Deletes visitor print tickets through the visitor layer; failures are logged and
        /// swallowed.
        /// </summary>
        public void CleanDailyVisitorsTickets()
        {
            try
            {
                _acTrack.Visitors.DeleteVisitorsPrintTickets();
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("CleanDailyVisitorsTickets " + ex);
            }
        }

        /// <summary>
        /// Asks the device manager to check capacity for each enabled access zone in turn, passing
        /// an empty first argument and the zone id. An exception on one zone stops the remaining
        /// zones.
        /// </summary>
        public void CheckAccessZoneCapacity()
        {
            try
            {
                DataTable dtZones = _acTrack.Zones.GetAllAccessZonesEnabled();
                if (dtZones != null && dtZones.Rows.Count > 0)
                {
                    for (int i = 0; i < dtZones.Rows.Count; i++)
                    {
                        _deviceManager.CheckAccessZoneCapacity("", dtZones.Rows[i]["idAccessZones"].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("CleanDailyVisitorsTickets " + ex);
            }
        }

        /// <summary>
        /// Restarts every enabled device. Non-ADMS terminals are connected if needed, restarted and
        /// reconnected; ADMS terminals get a restart command row written to the command table
        /// instead of a direct call; disabled devices are only logged. Each restarted non-ADMS
        /// device adds a 30 s sleep, so four of them block the caller for at least two minutes.
        /// </summary>
        public void RestartDevices()
        {
            try
            {
                foreach (string deviceId in _deviceManager.DeviceList.Keys )
                {
                    DeviceConnection conn = (DeviceConnection)_deviceManager.DeviceList[deviceId];
                    if(!conn.IsAdms && conn.Enable)
                    {
                        // A disconnected device gets one ConnectEthernet attempt, and Connected is
                        // read again afterwards to decide whether to restart it.
                        if(!conn.Connected)
                        {
                            AccessUtils.AccessUtils.Log.Debug(string.Format("Device not connected, try to connect to restart: {0}", conn.Name));
                            conn.ConnectEthernet();
                        }
                        
                        if(conn.Connected)
                        {
                            bool ok = conn.Restart();
                            AccessUtils.AccessUtils.Log.Debug(string.Format("Result of RestartDevices {0}: {1}", conn.Name, ok));
                            // For DEVTYPE_CACCESS3 and DEVTYPE_BIOMETRIC only the Connected flag
                            // is cleared; other types go through Disconnect before the reconnect.
                            if(conn.DeviceType == DeviceConnection.DevicesType.DEVTYPE_CACCESS3 || conn.DeviceType == DeviceConnection.DevicesType.DEVTYPE_BIOMETRIC) { conn.Connected = false; }
                            else { conn.Disconnect(); }

                            // Fixed 30 000 ms wait before ConnectEthernet; the reconnect result is
                            // not checked.
                            Thread.Sleep(30000);
                            conn.ConnectEthernet();
                        }
                        else
                        {
                            AccessUtils.AccessUtils.Log.Debug(string.Format("Device not connected to restart: {0}", conn.Name));
                        }
                        
                    }
                    else if(conn.IsAdms && conn.Enable)
                    {
                        AccessUtils.AccessUtils.Log.Debug(string.Format("Device in mode ADMS, create command to execute: {0}", conn.Name));
                        // The ADMS path writes a command row for the device with
                        // Oids.oidCommandsRestart as its type, instead of calling the device.
                        _acTrack.Param.AllAuxTab.CreateCommand(conn.IdDevice, Oids.oidCommandsRestart, "", Oids.oidUsers, "Reiniciar terminal");
                    }
                    else
                    {
                        AccessUtils.AccessUtils.Log.Debug(string.Format("Device not enabled to restart: {0}", conn.Name));
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("RestartDevices " + ex);
            }
        }

        /// <summary>
        /// Processes one batch of queued device commands. It reads them, stamps each as updated,
        /// dispatches on idCommandsDevicesType to the matching DeviceManager call and writes back a
        /// 0 or 1 success flag with any custom message. Commands for ZK InBio and ZK C3 devices are
        /// not closed one by one: after the batch, SendInbioInformation runs once per such device
        /// and its result is written to every command of that device in the batch.
        /// Parameters.isProccessingCommands stops a second call from starting while a batch runs.
        /// </summary>
        public void CheckCommands()
        {
            // Declared outside the loop and passed by ref to DevicesSchedules.GetTimePeriods for
            // set-access-time commands; they all start at DateTime.MinValue.
            DateTime initAccessTime = DateTime.MinValue, endAccessTime = DateTime.MinValue, initToldAccessTime = DateTime.MinValue,
                endToldAccessTime = DateTime.MinValue, initHouseAccessTime = DateTime.MinValue, endHouseAccessTime = DateTime.MinValue;
            try
            {
                // Set by a restart-service command. The process exits only after the whole batch,
                // including the InBio flush, has been handled.
                bool restart = false;
                // While a batch is in progress the call does nothing. The flag is set only when
                // commands were found, so an empty read leaves it false.
                if (!Parameters.isProccessingCommands)
                {
                    // The returned rows must carry the idCommandsDevices, idDevices,
                    // idCommandsDevicesType, command and type columns read below, or the column
                    // access throws into the outer catch.
                    DataTable dtCommands = _acTrack.Param.AllAuxTab.GetCommands(8, new DateTime(), new DateTime(), "", "", false, "", "", _acTrack.TimeRepeatTasks, 0);
                    if (dtCommands != null && dtCommands.Rows.Count > 0)
                    {
                        ArrayList devicesToSendInbioInformation = new ArrayList();
                        Parameters.isProccessingCommands = true;
                        for (int i = 0; i < dtCommands.Rows.Count; i++)
                        {
                            string idCommand = dtCommands.Rows[i]["idCommandsDevices"].ToString();
                            string deviceID = dtCommands.Rows[i]["idDevices"].ToString();
                            string idCommandType = dtCommands.Rows[i]["idCommandsDevicesType"].ToString();
                            string command = dtCommands.Rows[i]["command"].ToString();
                            string deviceType = dtCommands.Rows[i]["type"].ToString();
                            int success = 0;
                            string customMessage = "";
                            string customMessageType = "";

                            // This type is the string oid from the command row, not the
                            // DeviceConnection enum. Commands for the ZK InBio and ZK C3 oids are
                            // collected for the deferred flush.
                            if (deviceType == Oids.oidDevicesTypeZKInbio || deviceType == Oids.oidDevicesTypeZKC3)
                            {
                                if (!devicesToSendInbioInformation.Contains(deviceID))
                                {
                                    devicesToSendInbioInformation.Add(deviceID);
                                }
                            }

                            // Stamped before dispatch, so a command whose handler throws still has
                            // its updated-at time changed.
                            _acTrack.Param.AllAuxTab.UpdateCommandUpdatedAt(idCommand);

                            if (idCommandType == Oids.oidCommandsConnect)
                            {
                                // The returned string becomes the custom message, and success is 1
                                // whatever the connect outcome.
                                customMessage = _deviceManager.ConnectDevice(deviceID, false);
                                success = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsDeleteAdministrators)
                            {
                                // From here on, most types set success only when the manager call
                                // returns true. Connect, disconnect, access time and a few others
                                // set it unconditionally.
                                if (_deviceManager.DeleteAdmin(deviceID, out customMessage)) success = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsDeleteEvents)
                            {
                                if (_deviceManager.DeleteInbioDeviceEvents(deviceID, command, out customMessage)) success = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsDeleteMovements)
                            {
                                if (_deviceManager.DelLog(deviceID, out customMessage)) success = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsDeleteMulticard)
                            {
                                if (_deviceManager.DeleteInbioMultiCard(deviceID, command)) success = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsDeleteUsers)
                            {
                                // The command text is the enroll number. A value of 0 leaves
                                // success at 0 and sends nothing; non-numeric text throws and ends
                                // the batch.
                                int enrollNumber = Convert.ToInt32(command);
                                if (enrollNumber != 0)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("DeleteUsers: deviceID: " + deviceID + ", enrollNumber: " + enrollNumber);
                                    if (_deviceManager.DeleteUsers(deviceID, enrollNumber, out customMessage))
                                    {
                                    }
                                    success = 1;
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsDisconnect)
                            {
                                // Success is 1 regardless of the disconnect result; the out
                                // message is still stored with the command.
                                _deviceManager.DisconnectDevice(deviceID, out customMessage);
                                success = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsEnrollUsers)
                            {
                                success = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsGetMovements)
                            {
                            }
                            else if (idCommandType == Oids.oidCommandsGetStatus)
                            {
                            }
                            else if (idCommandType == Oids.oidCommandsGetUsers)
                            {
                                // Format is number|removeAllUsers|onlyImportUsersInDB, e.g.
                                // "0|true|false". With fewer than three fields the indexing throws
                                // IndexOutOfRangeException, and the outer catch ends the whole
                                // batch.
                                string[] commandSplit = command.Split('|');
                                int enrollNumber = Convert.ToInt32(commandSplit[0]);
                                bool removeAllUsers = Convert.ToBoolean(commandSplit[1]);
                                bool onlyImportUsersInDB = Convert.ToBoolean(commandSplit[2]);
                                bool operationSucceeded = false;
                                // operationSucceeded gates all the database work below: on false,
                                // success stays 0 and nothing is imported.
                                DataTable dtUsersInDevice = _deviceManager.GetUsersOnDevice(deviceID, enrollNumber, out operationSucceeded);

                                AccessUtils.AccessUtils.Log.Debug("GetUsersOnDevice, finish");
                                if (operationSucceeded)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("import users to database");
                                    success = 1;
                                    DeviceConnection conn = (DeviceConnection)_deviceManager.DeviceList[deviceID];

                                    //user to sync not exist local
                                    Hashtable employeesExist = _acTrack.Employees.GetExistentAccessUsers(true);
                                    // Clears the device's user links in the database before they
                                    // are rebuilt from the device's list. The existing-employee
                                    // table above was read before this step.
                                    if (removeAllUsers)
                                    {
                                        _acTrack.Devs.DeleteAllUsersInDevice(deviceID);
                                    }

                                    // Each device user comes from the dwEnrollNumber, name,
                                    // password, privilege, customID, card, enabled, fingers, faces
                                    // and palm columns. customID, faces and palm fall back to 0 or
                                    // an empty table when absent or unreadable.
                                    for (int j = 0; j < dtUsersInDevice.Rows.Count; j++)
                                    {
                                        int EnrollNumber = Convert.ToInt32(dtUsersInDevice.Rows[j]["dwEnrollNumber"]);
                                        string name = dtUsersInDevice.Rows[j]["name"].ToString();
                                        string password = dtUsersInDevice.Rows[j]["password"].ToString();
                                        int privilege = Convert.ToInt32(dtUsersInDevice.Rows[j]["privilege"]);
                                        int customID = 0;
                                        try
                                        {
                                            customID = Convert.ToInt32(dtUsersInDevice.Rows[j]["customID"]);
                                        }
                                        catch { customID = 0; }

                                        string cardNumber = dtUsersInDevice.Rows[j]["card"].ToString();
                                        bool hasCard = false;
                                        // A card counts only when its text is not empty, "-1" or
                                        // "0".
                                        if (cardNumber != string.Empty && cardNumber != "-1" && cardNumber != "0") hasCard = true;
                                        bool enabled = Convert.ToBoolean(dtUsersInDevice.Rows[j]["enabled"]);
                                        // The fingers column must hold a DataTable. It is copied
                                        // out only when HasValidFingerPrints returns true;
                                        // otherwise an empty table is passed on.
                                        bool hasFingerPrint = FingerPrints.HasValidFingerPrints((DataTable)dtUsersInDevice.Rows[j]["fingers"]);
                                        DataTable fingerData = new DataTable();
                                        if(hasFingerPrint)
                                            fingerData = (DataTable)dtUsersInDevice.Rows[j]["fingers"];
                                        bool hasFace = false;
                                        DataTable faceData = new DataTable();
                                        try
                                        {
                                            faceData = (DataTable)dtUsersInDevice.Rows[j]["faces"];
                                            if (faceData != null && faceData.Rows.Count > 0)
                                            {
                                                int tmpLength = 0;
                                                // A face counts only when the first face row has a
                                                // tmpLength above 0. Any read or cast error falls
                                                // back to no face and an empty table.
                                                try { tmpLength = Convert.ToInt32(faceData.Rows[0]["tmpLength"]); }
                                                catch { }
                                                if (tmpLength > 0)
                                                {
                                                    hasFace = true;
                                                }
                                            }
                                        }
                                        catch { hasFace = false; faceData = new DataTable(); }
                                        string InbioCardNumber = "";
                                        try
                                        {
                                            // For integrated devices that need card conversion,
                                            // the original number is kept in InbioCardNumber and
                                            // cardNumber is cut to its low 24 bits: decimal to
                                            // hex, last six hex digits, parsed back. Example:
                                            // 305419896 is 12345678 in hex, trimmed to 345678,
                                            // giving 3430008; 16777217 (hex 1000001) gives 1; "-1"
                                            // becomes FFFFFFFFFFFFFFFF, giving 16777215.
                                            // Non-numeric text throws, is logged, and leaves
                                            // cardNumber as read.
                                            if(conn.IsIntegrated && conn.NeedCardConversion)
                                            {
                                                InbioCardNumber = cardNumber;
                                                string number = long.Parse(cardNumber).ToString("X");
                                                if(number.Length > 6)
                                                {
                                                    number = number.Substring(number.Length - 6);
                                                }
                                                
                                                cardNumber = int.Parse(number, System.Globalization.NumberStyles.HexNumber).ToString();
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            AccessUtils.AccessUtils.Log.Error("", ex);
                                        }

                                        bool hasPalm = false;
                                        DataTable palmData = new DataTable();
                                        try
                                        {
                                            // Palm data follows the same tmpLength rule as faces.
                                            palmData = (DataTable)dtUsersInDevice.Rows[j]["palm"];
                                            if (palmData != null && palmData.Rows.Count > 0)
                                            {
                                                int tmpLength = 0;
                                                try { tmpLength = Convert.ToInt32(palmData.Rows[0]["tmpLength"]); }
                                                catch { }
                                                if (tmpLength > 0)
                                                {
                                                    hasPalm = true;
                                                }
                                            }
                                        }
                                        catch { hasPalm = false; palmData = new DataTable(); }
                                        // When onlyImportUsersInDB is true, unknown numbers are
                                        // created as employees or visitors with their biometrics
                                        // and cards, and known numbers have that data refreshed.
                                        // When it is false, only device link rows are written, and
                                        // no person data is created or changed.
                                        if (onlyImportUsersInDB)
                                        {
                                            if (!employeesExist.ContainsKey(EnrollNumber))
                                            {
                                                // Parameters are reloaded for each unknown user
                                                // before TasksAreExportedAsEmployees is read.
                                                _acTrack.Param.LoadAccessConfigurationParameters();
                                                bool importEmployee = true;

                                                // When tasks are exported as employees, a number
                                                // that matches a task code is skipped instead of
                                                // being imported.
                                                if (_acTrack.Param.TasksAreExportedAsEmployees)
                                                {
                                                    DataTable dtTask = _acTrack.Devs.GetTaskManagementByCode(EnrollNumber.ToString());
                                                    if (dtTask != null && dtTask.Rows.Count > 0)
                                                    {
                                                        importEmployee = false;
                                                    }
                                                }

                                                if (importEmployee)
                                                {
                                                    if (!_acTrack.Visitors.IsVisitor(EnrollNumber))
                                                    {
                                                        // The command's leading number (enrollNumber) fills
                                                        // the doorsInBio argument here and in the other
                                                        // import calls, while EnrollNumber is the user's own
                                                        // number.
                                                        if (AddNewEmployeeData(EnrollNumber, name, password, hasFingerPrint, hasCard, fingerData,
                                                            cardNumber, AccessLogic.AccessDevices.Devices.GetDeviceType(conn.DeviceType), deviceID, enabled, customID, hasFace, faceData, InbioCardNumber,
                                                            enrollNumber, privilege, hasPalm))
                                                        {
                                                            // An audit entry is written only when the import
                                                            // returns true. Its text is the localized string
                                                            // from Rm_GetString, filled with the user name and
                                                            // the device name.
                                                            _acTrack.addSystemAudit(Oids.oidSystemAuditTypeAction, string.Format(_acTrack.Rm_GetString("Importado utilizador {0} do terminal {1}"),
                                                                name, conn.Name), _acTrack.Users.IdUser, "");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        //import visitor
                                                        if (AddNewVisitorData(EnrollNumber, name, password, hasFingerPrint, hasCard, fingerData,
                                                            cardNumber, AccessLogic.AccessDevices.Devices.GetDeviceType(conn.DeviceType), deviceID, enabled, hasFace, faceData, enrollNumber, privilege, hasPalm))
                                                        {
                                                            _acTrack.addSystemAudit(Oids.oidSystemAuditTypeAction, string.Format(_acTrack.Rm_GetString("Importado visitante {0} do terminal {1}"),
                                                                name, conn.Name), _acTrack.Users.IdUser, "");
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                if (!_acTrack.Visitors.IsVisitor(EnrollNumber))
                                                {
                                                    // The id goes straight to UpdateEmployeeIDData,
                                                    // which always returns true, so an audit entry is
                                                    // written for every such user.
                                                    string idEmployee = _acTrack.Employees.GetIdEmployee(EnrollNumber, true);
                                                    //update user terminal information
                                                    if (UpdateEmployeeIDData(idEmployee, password, hasFingerPrint, hasCard, fingerData,
                                                        cardNumber, AccessLogic.AccessDevices.Devices.GetDeviceType(conn.DeviceType), deviceID, customID, hasFace, faceData, InbioCardNumber,
                                                        enrollNumber, privilege, hasPalm, EnrollNumber))
                                                    {
                                                        _acTrack.addSystemAudit(Oids.oidSystemAuditTypeAction, string.Format(_acTrack.Rm_GetString("Importado utilizador {0} do terminal {1}"),
                                                            name, conn.Name), _acTrack.Users.IdUser, "");
                                                    }
                                                }
                                                else
                                                {
                                                    // LoadVisitorData fills
                                                    // _acTrack.Visitors.IdVisitors, which is read next.
                                                    // When loading returns false, the visitor is
                                                    // skipped.
                                                    if (_acTrack.Visitors.LoadVisitorData(EnrollNumber))
                                                    {
                                                        if (UpdateVisitorIDData(_acTrack.Visitors.IdVisitors, password, hasFingerPrint, hasCard, fingerData,
                                                        cardNumber, AccessLogic.AccessDevices.Devices.GetDeviceType(conn.DeviceType), deviceID, hasFace, faceData, enrollNumber, privilege, hasPalm, EnrollNumber))
                                                        {
                                                            _acTrack.addSystemAudit(Oids.oidSystemAuditTypeAction, string.Format(_acTrack.Rm_GetString("Importado visitante {0} do terminal {1}"),
                                                                name, conn.Name), _acTrack.Users.IdUser, "");
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            //add user do database
                                            if (!employeesExist.ContainsKey(EnrollNumber))
                                            {
                                                if (!_acTrack.Visitors.IsVisitor(EnrollNumber))
                                                {
                                                    // Unknown numbers that are not visitors are linked
                                                    // under Oids.oidEmployee instead of a real employee
                                                    // id, and unknown visitors under Oids.oidVisitors.
                                                    _acTrack.Devs.AddUserToDevice(deviceID, Oids.oidEmployee, enrollNumber, privilege, password != "" ? 1 : 0,
                                                        Convert.ToInt32(hasCard), Convert.ToInt32(hasFingerPrint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(true), EnrollNumber);
                                                }
                                                else
                                                {
                                                    _acTrack.Devs.AddVisitorToDevice(Oids.oidVisitors, deviceID, enrollNumber, privilege, password != "" ? 1 : 0, Convert.ToInt32(hasCard),
                                                        Convert.ToInt32(hasFingerPrint),
                                                        Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(true), EnrollNumber);
                                                }
                                            }
                                            else
                                            {
                                                if (!_acTrack.Visitors.IsVisitor(EnrollNumber))
                                                {
                                                    string idEmployee = _acTrack.Employees.GetIdEmployee(EnrollNumber, true);
                                                    // Any existing link for this employee and device is
                                                    // removed before the new one is added. The delete is
                                                    // skipped when the id lookup returned "-1", but the
                                                    // add still runs with that id.
                                                    if (idEmployee != "-1") { _acTrack.Devs.DelUserInDevice(deviceID, idEmployee); }
                                                    _acTrack.Devs.AddUserToDevice(deviceID, idEmployee, enrollNumber, privilege, password != "" ? 1 : 0,
                                                        Convert.ToInt32(hasCard), Convert.ToInt32(hasFingerPrint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(true), EnrollNumber);
                                                }
                                                else
                                                {
                                                    if (_acTrack.Visitors.LoadVisitorData(EnrollNumber))
                                                    {
                                                        _acTrack.Devs.AddVisitorToDevice(_acTrack.Visitors.IdVisitors, deviceID, enrollNumber, privilege, password != "" ? 1 : 0,
                                                            Convert.ToInt32(hasCard), Convert.ToInt32(hasFingerPrint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(true), EnrollNumber);
                                                    }
                                                }


                                            }
                                        }
                                    }
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsGrantAccess)
                            {
                            }
                            else if (idCommandType == Oids.oidCommandsReadCard)
                            {
                                //usa outro tipo de calls, dentro do timer não deve fazer nada
                                success = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsReadConfig)
                            {
                                string val = _deviceManager.ReadConfig(deviceID);
                                success = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsReadSystemInfo)
                            {
                                string val = _deviceManager.ReadSystemInfo(deviceID);
                                success = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsSendUser)
                            {
                                try
                                {
                                    // The command has 9 required fields: number, card,
                                    // fingerprint, face, palm, enabled, doorsInBio, privilege and
                                    // expired. Up to 7 optional time-group flags follow and
                                    // default to true. Example:
                                    // "123|true|false|false|false|true|1|0|false" has 9 fields, so
                                    // all seven time-group flags are true.
                                    string[] commandSplit = command.Split('|');
                                    int enrollNumber = Convert.ToInt32(commandSplit[0]);
                                    bool hasCard = Convert.ToBoolean(commandSplit[1]);
                                    bool hasFingerPrint = Convert.ToBoolean(commandSplit[2]);
                                    bool hasFace = Convert.ToBoolean(commandSplit[3]);
                                    bool hasPalm = Convert.ToBoolean(commandSplit[4]);
                                    bool isEnabled = Convert.ToBoolean(commandSplit[5]);
                                    int doorsInBio = Convert.ToInt32(commandSplit[6]);
                                    int privilege = Convert.ToInt32(commandSplit[7]);
                                    bool userExpired = Convert.ToBoolean(commandSplit[8]);
                                    bool timeGrp1Enable = commandSplit.Length > 9 ? Convert.ToBoolean(commandSplit[9]) : true;
                                    bool timeGrp2Enable = commandSplit.Length > 10 ? Convert.ToBoolean(commandSplit[10]) : true;
                                    bool timeGrp3enable = commandSplit.Length > 11 ? Convert.ToBoolean(commandSplit[11]) : true;
                                    bool timeGrp1 = commandSplit.Length > 12 ? Convert.ToBoolean(commandSplit[12]) : true;
                                    bool timeGrp2 = commandSplit.Length > 13 ? Convert.ToBoolean(commandSplit[13]) : true;
                                    bool timeGrp3 = commandSplit.Length > 14 ? Convert.ToBoolean(commandSplit[14]) : true;
                                    bool timeGrp4 = commandSplit.Length > 15 ? Convert.ToBoolean(commandSplit[15]) : true;

                                    // Enroll number 0 is ignored and leaves success at 0.
                                    if (enrollNumber != 0)
                                    {
                                        bool ok = false;
                                        // doorsInBio picks the route: 99 sends a visitor, 98 sends
                                        // a task through SetTaskDevice, and any other value sends
                                        // an employee with the time-group flags.
                                        if (doorsInBio == 99)
                                        {
                                            ok = _deviceManager.SetVisitorDevice(deviceID, enrollNumber, hasCard, hasFingerPrint, hasFace, hasPalm, isEnabled, doorsInBio, privilege, userExpired, false, "");
                                        }
										else if (doorsInBio == 98)
                                        {
											ok = _deviceManager.SetTaskDevice(deviceID, enrollNumber);
										}
                                        else
                                        {
                                            ok = _deviceManager.SetUserDevice(deviceID, enrollNumber, hasCard, hasFingerPrint, hasFace, hasPalm, isEnabled, doorsInBio, privilege, userExpired, timeGrp1Enable,
                                                timeGrp2Enable, timeGrp3enable, timeGrp1, timeGrp2, timeGrp3, timeGrp4);
                                        }

                                        if (ok)
                                        {
                                            success = 1;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A parse or device error is logged here without leaving the
                                    // batch, and success stays 0 for this command.
                                    AccessUtils.AccessUtils.Log.Error("Error send user to device!", ex);
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsSetAccessTime)
                            {
                                // GetTimePeriods fills the six times from the command text before
                                // SetAccessTime sends them; success is 1 regardless of the device
                                // result.
                                DevicesSchedules.GetTimePeriods(command, ref initAccessTime, ref endAccessTime, ref initToldAccessTime,
                                    ref endToldAccessTime, ref initHouseAccessTime, ref endHouseAccessTime);
                                _deviceManager.SetAccessTime(deviceID, initAccessTime, endAccessTime, initToldAccessTime,
                                    endToldAccessTime, initHouseAccessTime, endHouseAccessTime);
                                success = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsSetClockTime)
                            {
                                // Success is set only when the device accepts the clock update.
                                if(_deviceManager.SetDeviceTime(deviceID))
                                success = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsSetDeviceSchedule)
                            {
                                success = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsSetEvents)
                            {
                                if(_deviceManager.AddInbioDeviceEvents(deviceID, command)) success = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsSetInbioData)
                            {
                                // Format is number|type|card|company|cardFormat|callerID, and all
                                // six fields must be present or the indexing throws and ends the
                                // batch. An empty card field skips the call and leaves success at
                                // 0.
                                string[] commandSplit = command.Split('|');
                                int enrollNumber = Convert.ToInt32(commandSplit[0]);
                                string commandType = commandSplit[1];
                                string inbioCardNumber = commandSplit[2];
                                string company = commandSplit[3];
                                string cardFormat = commandSplit[4];
                                string callerID = commandSplit[5];

                                if (inbioCardNumber != "")
                                {
                                    string customError = "";
                                    bool ok = _deviceManager.AddInbioData(deviceID, enrollNumber, commandType, inbioCardNumber, company, cardFormat, out customError);
                                    AccessUtils.AccessUtils.Log.Debug("result of set " + inbioCardNumber + "inbio data: " + customError);

                                    if (ok)
                                    {
                                        success = 1;
                                    }
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsSetMulticard)
                            {
                                // Seven fields: multicard id, structure type and card types zero
                                // to four. Fewer fields throw and end the batch.
                                string[] commandSplit = command.Split('|');
                                string idMulticard = commandSplit[0];
                                string structuretype = commandSplit[1];
                                string cardTypeZero = commandSplit[2];
                                string cardTypeOne = commandSplit[3];
                                string cardTypeTwo = commandSplit[4];
                                string cardTypeThree = commandSplit[5];
                                string cardTypeFour = commandSplit[6];

                                if (_deviceManager.AddInbioMultiCard(deviceID, idMulticard, structuretype, cardTypeZero, cardTypeOne, cardTypeTwo,
                                    cardTypeThree, cardTypeFour, out customMessage))
                                {
                                    success = 1;
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsSetParameters)
                            {
                                if (_deviceManager.ChangeInbioDeviceParameters(deviceID, command))
                                {
                                    success = 1;
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsSetSchedule)
                            {
                                if (_deviceManager.SetSchedule(deviceID, command))
                                {
                                    success = 1;
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsSetSystemInfo)
                            {
                                if (_deviceManager.SetSystemInfo(deviceID, command))
                                {
                                    success = 1;
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsSetUserSchedule)
                            {
                                string[] commandSplit = command.Split('|');
                                string userCode = commandSplit[0];
                                string userTimeZone = commandSplit[1];

                                success = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsDeleteAllData)
                            {
                                if(_deviceManager.ClearAllData(deviceID)) success = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsDeleteAndSyncUsers)
                            {
                                if(_deviceManager.DeleteAndSyncUsers(deviceID, false)) success = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsRestartService)
                            {
                                // Marked as done so the command is closed before the exit, which
                                // waits until after the loop.
                                success = 1;
                                restart = true;
                            }
                            else if (idCommandType == Oids.oidCommandsSupremaSetDoor)
                            {
                                // Format is category|action|relay with optional param1 and param2.
                                // A three-field command leaves both params at 0; non-numeric
                                // action, relay or params throw and end the batch.
                                string[] commandSplit = command.Split('|');
                                string category = commandSplit[0];
                                int action = Convert.ToInt32(commandSplit[1]);
                                int relayNumber = Convert.ToInt32(commandSplit[2]);
                                int param1 = commandSplit.Length > 3 ? Convert.ToInt32(commandSplit[3]) : 0;
                                int param2 = commandSplit.Length > 4 ? Convert.ToInt32(commandSplit[4]) : 0;

                                if (_deviceManager.SupremaSetDoor(deviceID, category, action, relayNumber, param1, param2))
                                {
                                    success = 1;
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsSupremaAuthConfig)
                            {
                                // Four required fields: category, card flag, intelligent-finger
                                // flag and finger timeout.
                                string[] commandSplit = command.Split('|');
                                string category = commandSplit[0];
                                bool activeCard = Convert.ToBoolean(commandSplit[1]);
                                bool activeIntelligentFinger = Convert.ToBoolean(commandSplit[2]);
                                int numFingerTimeout = Convert.ToInt32(commandSplit[3]);
                                if (_deviceManager.SupremaAuthConfig(deviceID, category, activeCard, activeIntelligentFinger, numFingerTimeout))
                                {
                                    success = 1;
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsRebuildDevices)
                            {
                                // Blocks this batch for the 30-second wait inside destroyAndBuild
                                // and swaps _deviceManager, so later commands in the same batch go
                                // to the new manager.
                                destroyAndBuild();
                                success = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsRestart)
                            {
                                _deviceManager.RestartDevice(deviceID);
                                success = 1;
                            }
                            // Commands for other device types are closed here with their own
                            // result. ZK InBio and ZK C3 commands wait for the flush below, so
                            // their success value from this loop is not stored.
                            if (deviceType != Oids.oidDevicesTypeZKInbio && deviceType != Oids.oidDevicesTypeZKC3)
                            {
                                _acTrack.Param.AllAuxTab.UpdateCommand(idCommand, success, customMessage, customMessageType);
                            }
                        }

                        // For each collected device, one SendInbioInformation call decides every
                        // command of that device in this batch: true marks them all 1 and false
                        // marks them all 0.
                        foreach (string deviceId in devicesToSendInbioInformation)
                        {
                            bool sended = _deviceManager.SendInbioInformation(deviceId);
                            // Filters the batch table by idDevices, with the id quoted as a string
                            // literal in the expression.
                            DataRow[] rows = dtCommands.Select(string.Format("idDevices = '{0}'", deviceId));
                            foreach (DataRow row in rows)
                            {
                                _acTrack.Param.AllAuxTab.UpdateCommand(row["idCommandsDevices"].ToString(), sended ? 1 : 0, "", "");
                            }
                        }

                        // Cleared here on normal completion. The catch below also clears it, so a
                        // failing batch does not block later calls.
                        Parameters.isProccessingCommands = false;
                    }
                }

                // Exit code 1 ends the whole process after the batch; this class contains no logic
                // to start it again.
                if (restart) { System.Environment.Exit(1); }
            }
            catch(Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("CheckCommands " + ex);
                Parameters.isProccessingCommands = false;
            }
        }

        #region Process User Data

        /// <summary>
        /// Creates an employee from device data, stores its fingerprints, card and face, then links
        /// it to the device. It returns false without writing when the user limit is reached or
        /// when AddOrUpdateEmployee returns an id from "-1" to "-7"; otherwise it returns true.
        /// Stored fingerprints and faces are replaced only when the built list is not empty.
        /// </summary>
        private bool AddNewEmployeeData(int number, string name, string password, bool hasFingerPrint, bool hasCard, DataTable dtFingers, string cardData,
            AccessLogic.AccessDevices.Devices.DeviceType devType, string idDevice, bool enable, int rfidCustomID, bool hasFace, object faceData, string numberIntegration,
            int doorsInBio, int privilege, bool hasPalm)
        {
            // Checked before any insert; this message goes to LogPush rather than Log.
            if (_acTrack.HasReachedUsersLimit(0))
            {
                AccessUtils.AccessUtils.LogPush.Debug("Database already reach limit of users, ignore insert ");
                return false;
            }
            else
            {
                // Apart from number, name, password and the enabled flags, the fields are fixed
                // defaults. The birth date is set 20 years before now, and the four trailing dates
                // are fixed constants.
                string idEmployee = _acTrack.Employees.AddOrUpdateEmployee(number, name, 0, DateTime.Now.AddYears(-20), Oids.oidDepartment, "-1", "-1", DateTime.Now, Oids.oidCity,
                "-1", Oids.oidCountry, DateTime.Now, Oids.oidNationality, String.Empty, String.Empty, String.Empty, Oids.oidCity, Oids.oidCountry, String.Empty, String.Empty,
                String.Empty, String.Empty, String.Empty, password, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty,
                enable, String.Empty, "-1", true, "-1", String.Empty, enable, DateTime.Now, false, false, "", 0, "", "", "", "", new DateTime(2000, 1, 1),
                new DateTime(2000, 1, 1), new DateTime(2100, 12, 31), new DateTime(2100, 12, 31));

                // Any of these seven values means the insert failed, so nothing else is written.
                if (idEmployee != "-1" && idEmployee != "-2" && idEmployee != "-3" &&
                        idEmployee != "-4" && idEmployee != "-5" && idEmployee != "-6" && idEmployee != "-7")
                {
                    if (hasFingerPrint)
                    {
                        ArrayList fingerPrints = _acTrack.FingerPrints.BuildFingerPrintsList(idEmployee, dtFingers, devType);
                        if (fingerPrints.Count > 0)
                        {
                            // The template type defaults to ZK, while Anviz and BioStar
                            // fingerprint types map to their own oids. Only stored templates of
                            // that type are deleted before the new ones are added.
                            AccessLogic.AccessEntities.FingerPrints.FPrintType fingerPrintType = AccessLogic.AccessDevices.Devices.GetFingerPrintType(devType);
                            string idFPType = Oids.oidFingerPrintTypeZK;
                            switch (fingerPrintType)
                            {
                                case AccessLogic.AccessEntities.FingerPrints.FPrintType.ANVIZ: { idFPType = Oids.oidFingerPrintTypeAnviz; break; }
                                case AccessLogic.AccessEntities.FingerPrints.FPrintType.BIOSTAR: { idFPType = Oids.oidFingerPrintTypeSuprema; break; }
                                case AccessLogic.AccessEntities.FingerPrints.FPrintType.ZK: { idFPType = Oids.oidFingerPrintTypeZK; break; }
                            }

                            _acTrack.FingerPrints.DelAllEmployeeFingerPrint(idEmployee, idFPType);

                            for (int i = 0; i < fingerPrints.Count; i++)
                                ((AccessLogic.AccessEntities.FingerPrints)fingerPrints[i]).AddFingerPrintToDB();
                        }
                    }

                    if (hasCard)
                    {
                        // All RFID cards of the employee are removed and one card is added. The
                        // employee number is read back from the database, and cardData fills both
                        // card fields.
                        _acTrack.Employees.DelAllEmployeeRfidCards(idEmployee);
                        DataTable dtEmployee = _acTrack.Employees.GetEmployee(idEmployee, false);
                        // GetEmployee must return a row for the new id, or Rows[0] throws out to
                        // the caller.
                        int employeeNumber = Convert.ToInt32(dtEmployee.Rows[0]["number"].ToString());
                        string idDeviceType = getidDeviceType(devType);
                        _acTrack.Cards.AddRFID_Card(employeeNumber, cardData, true, idDeviceType, cardData, 0, rfidCustomID, numberIntegration);
                    }

                    if (hasFace)
                    {
                        DataTable dtFace;
                        // faceData arrives as object: null becomes an empty table, and any other
                        // non-DataTable value throws on the cast.
                        if (faceData == null) dtFace = new DataTable(); else dtFace = (DataTable)faceData;
                        ArrayList faces = _acTrack.Faces.BuildFaceList(idEmployee, dtFace, devType);
                        if (faces.Count > 0)
                        {
                            _acTrack.Faces.DelAllEmployeeFace(idEmployee);
                            for (int i = 0; i < faces.Count; i++)
                            {
                                ((AccessLogic.AccessEntities.Faces)faces[i]).AddFaceToDB();
                            }
                        }
                    }

                    // The password flag is 1 for any non-empty password, the flag before number is
                    // always 1, and number is the device enrollment number.
                    _acTrack.Devs.AddUserToDevice(idDevice, idEmployee, doorsInBio, privilege, password != "" ? 1 : 0, Convert.ToInt32(hasCard),
                        Convert.ToInt32(hasFingerPrint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(true), number);

                    return true;
                }
                else
                    return false;
            }
            
        }

        /// <summary>
        /// Creates a visitor from device data; here only "-1" counts as a failed insert.
        /// Fingerprints are added without deleting older ones, the card is recorded as a card
        /// requisition, and faces replace stored ones when the built list is not empty. Unlike the
        /// employee path, the device link's flag before number comes from enable.
        /// </summary>
        private bool AddNewVisitorData(int number, string name, string password, bool hasFingerPrint, bool hasCard, object fingerData, string cardData,
            Devices.DeviceType devType, string idDevice, bool enable, bool hasFace, object faceData, int doorsInBio, int privilege, bool hasPalm)
        {
            string idVisitor = _acTrack.Visitors.AddOrUpdateVisitor(number, name, string.Empty, string.Empty, Oids.oidDocuments,
                string.Empty, string.Empty, string.Empty, enable, true, _acTrack.Users.IdUser, true, 0, "-1", Oids.oidCardProfile,
                0, DateTime.Now.AddDays(-1), "", "", "", "", "", "", "", "", "", "", DateTime.Now, "", "", "", "", "",
                "", "", "", DateTime.Now, DateTime.Now, DateTime.Now, "", false, false);

            if (idVisitor != "-1")
            {
                if (hasFingerPrint)
                {
                    DataTable dtFingers;
                    if (fingerData == null) dtFingers = new DataTable(); else dtFingers = (DataTable)fingerData;
                    ArrayList fingerPrints = _acTrack.FingerPrints.BuildFingerPrintsList(idVisitor, dtFingers, devType);
                    for (int i = 0; i < fingerPrints.Count; i++)
                        ((AccessLogic.AccessEntities.FingerPrints)fingerPrints[i]).AddVisitorFingerPrintToDB();
                }

                if (hasCard)
                {
                    string idDeviceType = getidDeviceType(devType);
                    // cardData fills both card fields, as in the employee path. The requisition is
                    // dated now and expires five years later.
                    _acTrack.CardRequisition.AddVisitorRFIDcardRequisition(cardData, DateTime.Now, idVisitor, idDeviceType, cardData, 0, DateTime.Now.AddYears(5));

                }

                if (hasFace)
                {
                    DataTable dtFace;
                    if (faceData == null) dtFace = new DataTable(); else dtFace = (DataTable)faceData;
                    ArrayList faces = _acTrack.Faces.BuildFaceList(idVisitor, dtFace, devType);
                    if (faces.Count > 0)
                    {
                        _acTrack.Faces.DelAllEmployeeFace(idVisitor);
                        for (int i = 0; i < faces.Count; i++)
                        {
                            ((AccessLogic.AccessEntities.Faces)faces[i]).AddFaceToDB();
                        }
                    }
                }

                _acTrack.Devs.AddVisitorToDevice(idVisitor, idDevice, doorsInBio, privilege, password != "" ? 1 : 0, Convert.ToInt32(hasCard),
                    Convert.ToInt32(hasFingerPrint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(enable), number);

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Refreshes an existing employee's password, fingerprints, card and face from device data,
        /// then adds a device link. Unlike AddNewEmployeeData, stored fingerprints of the matching
        /// type are deleted even when the device data builds an empty list. Always returns true.
        /// </summary>
        private bool UpdateEmployeeIDData(string idEmployee, string password, bool hasFingerPrint, bool hasCard, object fingerData, string cardData, Devices.DeviceType devType,
            string idDevice, int rfidCustomID, bool hasFace, object faceData, string numberIntegration, int doorsInBio, int privilege, bool hasPalm, int number)
        {
            _acTrack.Employees.UpdateEmployeePassword(idEmployee, password);
            _acTrack.Employees.UpdateEmployeePassword(idEmployee, password);

            if (hasFingerPrint)
            {
                DataTable dtFingers;
                if (fingerData == null) dtFingers = new DataTable(); else dtFingers = (DataTable)fingerData;

                AccessLogic.AccessEntities.FingerPrints.FPrintType fingerPrintType = AccessLogic.AccessDevices.Devices.GetFingerPrintType(devType);
                string idFPType = Oids.oidFingerPrintTypeZK;
                switch (fingerPrintType)
                {
                    case AccessLogic.AccessEntities.FingerPrints.FPrintType.ANVIZ: { idFPType = Oids.oidFingerPrintTypeAnviz; break; }
                    case AccessLogic.AccessEntities.FingerPrints.FPrintType.BIOSTAR: { idFPType = Oids.oidFingerPrintTypeSuprema; break; }
                    case AccessLogic.AccessEntities.FingerPrints.FPrintType.ZK: { idFPType = Oids.oidFingerPrintTypeZK; break; }
                }

                // The delete comes before BuildFingerPrintsList, so a device with no usable
                // templates leaves the employee with none of this type.
                _acTrack.FingerPrints.DelAllEmployeeFingerPrint(idEmployee, idFPType);

                ArrayList fingerPrints = _acTrack.FingerPrints.BuildFingerPrintsList(idEmployee, dtFingers, devType);

                for (int i = 0; i < fingerPrints.Count; i++)
                    ((AccessLogic.AccessEntities.FingerPrints)fingerPrints[i]).AddFingerPrintToDB();
            }

            if (hasCard)
            {
                // Card replacement follows the same delete-all-then-add steps as
                // AddNewEmployeeData.
                _acTrack.Employees.DelAllEmployeeRfidCards(idEmployee);
                DataTable dtEmployee = _acTrack.Employees.GetEmployee(idEmployee, false);
                int employeeNumber = Convert.ToInt32(dtEmployee.Rows[0]["number"].ToString());
                string idDeviceType = getidDeviceType(devType);
                _acTrack.Cards.AddRFID_Card(employeeNumber, cardData, true, idDeviceType, cardData, 0, rfidCustomID, numberIntegration);
            }

            if (hasFace)
            {
                DataTable dtFace;
                if (faceData == null) dtFace = new DataTable(); else dtFace = (DataTable)faceData;
                ArrayList faces = _acTrack.Faces.BuildFaceList(idEmployee, dtFace, devType);
                if (faces.Count > 0)
                {
                    _acTrack.Faces.DelAllEmployeeFace(idEmployee);
                    for (int i = 0; i < faces.Count; i++)
                    {
                        ((AccessLogic.AccessEntities.Faces)faces[i]).AddFaceToDB();
                    }
                }
            }

            _acTrack.Devs.AddUserToDevice(idDevice, idEmployee, doorsInBio, privilege, password != "" ? 1 : 0, Convert.ToInt32(hasCard),
                Convert.ToInt32(hasFingerPrint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(true), number);

            return true;
        }

        /// <summary>
        /// Refreshes an existing visitor from device data: password, fingerprints (deleted by type,
        /// then re-added), card requisition with account charging, and faces. It then adds a device
        /// link and always returns true.
        /// </summary>
        private bool UpdateVisitorIDData(string idVisitor, string password, bool hasFingerPrint, bool hasCard, object fingerData,
            string cardData, Devices.DeviceType devType, string idDevice, bool hasFace, object faceData, int doorsInBio, int privilege, bool hasPalm, int number)
        {

            _acTrack.Visitors.UpdateVisitor(idVisitor, password);

            if (hasFingerPrint)
            {
                DataTable dtFingers;
                if (fingerData == null) dtFingers = new DataTable(); else dtFingers = (DataTable)fingerData;
                //delete all other fingerprints
                AccessLogic.AccessEntities.FingerPrints.FPrintType fingerPrintType = AccessLogic.AccessDevices.Devices.GetFingerPrintType(devType);
                string idFPType = Oids.oidFingerPrintTypeZK;
                switch (fingerPrintType)
                {
                    case AccessLogic.AccessEntities.FingerPrints.FPrintType.ANVIZ: { idFPType = Oids.oidFingerPrintTypeAnviz; break; }
                    case AccessLogic.AccessEntities.FingerPrints.FPrintType.BIOSTAR: { idFPType = Oids.oidFingerPrintTypeSuprema; break; }
                    case AccessLogic.AccessEntities.FingerPrints.FPrintType.ZK: { idFPType = Oids.oidFingerPrintTypeZK; break; }
                }

                _acTrack.FingerPrints.DelVisitorFingerPrint(idVisitor, idFPType);

                ArrayList fingerPrints = _acTrack.FingerPrints.BuildFingerPrintsList(idVisitor, dtFingers, devType);

                for (int i = 0; i < fingerPrints.Count; i++)
                    ((AccessLogic.AccessEntities.FingerPrints)fingerPrints[i]).AddVisitorFingerPrintToDB();
            }

            if (hasCard)
            {
                // Runs only when the visitor's current card differs from cardData. Every row from
                // GetAllVisitorsUnreturnedCard is then passed to ReturnCard with this visitor's id
                // before the new card is issued.
                if (_acTrack.Visitors.VisitorAlreadyHasCard(idVisitor) != cardData)
                {
                    DataTable dtCrd = _acTrack.CardRequisition.GetAllVisitorsUnreturnedCard();

                    if (dtCrd != null && dtCrd.Rows.Count > 0)
                    {
                        foreach (DataRow drcrd in dtCrd.Rows)
                        {
                            string cardNumber = drcrd["cardNumber"].ToString();
                            string idVisitorCardRequisition = drcrd["idVisitorCardRequisition"].ToString();
                            _acTrack.Cards.ReturnCard(new ArrayList(), cardNumber, idVisitor, idVisitorCardRequisition);
                        }
                    }
                }
                // Called before Credit and Debit are read for ChargeVisitorCard, so it has to stay
                // ahead of that step.
                _acTrack.Acounts.GetVisitorCurrentAcount(idVisitor);
                string idDeviceType = getidDeviceType(devType);
                string cardId = _acTrack.CardRequisition.AddVisitorRFIDcardRequisition(cardData, DateTime.Now, idVisitor, idDeviceType, cardData, 0, DateTime.Now.AddYears(5));
                // A "-1" result skips the requisition update and every account step below.
                if (cardId != "-1")
                {
                    _acTrack.CardRequisition.UpdateVisitorRfidCardRequisiton(cardId, idVisitor);

                    // Chained steps: if charging succeeds and the current account closes, a new
                    // account with zero amounts is opened, dated now. When any step fails, the
                    // later ones are not run.
                    if (_acTrack.CardRequisition.ChargeVisitorCard(_acTrack.Acounts.Credit, _acTrack.Acounts.Debit, cardId))
                        if (_acTrack.Acounts.CloseCurrentAcount(idVisitor))
                            _acTrack.Acounts.AddAcount(idVisitor, 0, 0, string.Empty, DateTime.Now);

                }
            }

            if (hasFace)
            {
                DataTable dtFace;
                if (faceData == null) dtFace = new DataTable(); else dtFace = (DataTable)faceData;
                ArrayList faces = _acTrack.Faces.BuildFaceList(idVisitor, dtFace, devType);
                if (faces.Count > 0)
                {
                    _acTrack.Faces.DelAllEmployeeFace(idVisitor);
                    for (int i = 0; i < faces.Count; i++)
                    {
                        ((AccessLogic.AccessEntities.Faces)faces[i]).AddFaceToDB();
                    }
                }
            }

            _acTrack.Devs.AddVisitorToDevice(idVisitor, idDevice, doorsInBio, privilege, password != "" ? 1 : 0, Convert.ToInt32(hasCard),
                Convert.ToInt32(hasFingerPrint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(true), number);

            return true;
        }

        /// <summary>
        /// Maps a device type enum to its device-type oid for card records. DEVTYPE_UNKNOWN and any
        /// value without a case give the generic Oids.oidDevicesType.
        /// </summary>
        private string getidDeviceType(Devices.DeviceType devType)
        {
            string idDevType = Oids.oidDevicesType;

            switch (devType)
            {
                case Devices.DeviceType.DEVTYPE_ANVIZ: { idDevType = Oids.oidDevicesTypeAnviz; break; }
                case Devices.DeviceType.DEVTYPE_ANVIZ_T50N: { idDevType = Oids.oidDevicesTypeAnvizT50; break; }
                case Devices.DeviceType.DEVTYPE_ANVIZ_USB: { idDevType = Oids.oidDevicesTypeAnvizUSB; break; }
                // Enum and oid names do not always match: DEVTYPE_ANVIZ_7400K maps to the T58 oid,
                // and DEVTYPE_ZKRFID_MIFARE maps to the ZKBioRFID oid further down.
                case Devices.DeviceType.DEVTYPE_ANVIZ_7400K: { idDevType = Oids.oidDevicesTypeT58; break; }
                case Devices.DeviceType.DEVTYPE_GPRS: { idDevType = Oids.oidDevicesTypeGPRS; break; }
                case Devices.DeviceType.DEVTYPE_ICLOCK: { idDevType = Oids.oidDevicesTypeZKiClock; break; }
                case Devices.DeviceType.DEVTYPE_INGECOM: { idDevType = Oids.oidDevicesTypeIngecom; break; }
                case Devices.DeviceType.DEVTYPE_KIMALDI: { idDevType = Oids.oidDevicesTypeKimaldi; break; }
                case Devices.DeviceType.DEVTYPE_KIMALDI_BIOMAX2: { idDevType = Oids.oidDevicesTypeKimaldiBiomax2; break; }
                case Devices.DeviceType.DEVTYPE_MARKTRACE: { idDevType = Oids.oidDevicesTypeMarkTraceNew; break; }
                case Devices.DeviceType.DEVTYPE_MOBILE: { idDevType = Oids.oidDevicesTypeMobile; break; }
                case Devices.DeviceType.DEVTYPE_PROMAG_USB: { idDevType = Oids.oidDevicesTypePromagUSB; break; }
                case Devices.DeviceType.DEVTYPE_SUPREMA_BIOSTATION: { idDevType = Oids.oidDevicesTypeSupremaBiostation; break; }
                case Devices.DeviceType.DEVTYPE_SUPREMA_BIOLITE: { idDevType = Oids.oidDevicesTypeSupremaBiolite; break; }
                case Devices.DeviceType.DEVTYPE_SUPREMA_USB: { idDevType = Oids.oidDevicesTypeSupremaUSB; break; }
                case Devices.DeviceType.DEVTYPE_SUPREMA_BIOENTRY_PLUS: { idDevType = Oids.oidDevicesTypeSupremaBioEntry; break; }
                case Devices.DeviceType.DEVTYPE_SUPREMA_BIOENTRY_W: { idDevType = Oids.oidDevicesTypeSupremaBioEntryW; break; }
                case Devices.DeviceType.DEVTYPE_SUPREMA_BIOSTATION_2: { idDevType = Oids.oidDevicesTypeSupremaBiostation2; break; }
                case Devices.DeviceType.DEVTYPE_SUPREMA_DSTATION: { idDevType = Oids.oidDevicesTypeSupremaDStation; break; }
                case Devices.DeviceType.DEVTYPE_SUPREMA_FACESTATION: { idDevType = Oids.oidDevicesTypeSupremaFacestation; break; }
                case Devices.DeviceType.DEVTYPE_SUPREMA_XPASS: { idDevType = Oids.oidDevicesTypeSupremaXPass; break; }
                case Devices.DeviceType.DEVTYPE_SUPREMA_XPASS2: { idDevType = Oids.oidDevicesTypeSupremaXPassSlim; break; }
                case Devices.DeviceType.DEVTYPE_SUPREMA_XSTATION: { idDevType = Oids.oidDevicesTypeSupremaXStation; break; }
                case Devices.DeviceType.DEVTYPE_T53: { idDevType = Oids.oidDevicesTypeT53; break; }
                case Devices.DeviceType.DEVTYPE_TA50: { idDevType = Oids.oidDevicesTypeTA50; break; }
                case Devices.DeviceType.DEVTYPE_UNKNOWN: { idDevType = Oids.oidDevicesType; break; }
                case Devices.DeviceType.DEVTYPE_ZKBIO: { idDevType = Oids.oidDevicesTypeZKBio; break; }
                case Devices.DeviceType.DEVTYPE_ZKRFID: { idDevType = Oids.oidDevicesTypeZKRFID; break; }
                case Devices.DeviceType.DEVTYPE_ZKRFID_MIFARE: { idDevType = Oids.oidDevicesTypeZKBioRFID; break; }
                case Devices.DeviceType.DEVTYPE_ZKUSB_V9: { idDevType = Oids.oidDevicesTypeZKUSBv9; break; }
                case Devices.DeviceType.DEVTYPE_ZKUSB_V10: { idDevType = Oids.oidDevicesTypeZKUSBv10; break; }
                case Devices.DeviceType.DEVTYPE_CACCESS3: { idDevType = Oids.oidDevicesTypeZKC3; break; }
                case Devices.DeviceType.DEVTYPE_ZKIFACE: { idDevType = Oids.oidDevicesTypeZKiFace; break; }
                // DEVTYPE_BIOMETRIC maps to the ZK InBio oid and DEVTYPE_CACCESS3 to ZK C3, the
                // same pairing CheckCommands uses when it picks devices for SendInbioInformation.
                case Devices.DeviceType.DEVTYPE_BIOMETRIC: { idDevType = Oids.oidDevicesTypeZKInbio; break; }
                case Devices.DeviceType.DEVTYPE_ZKWORKCODE: { idDevType = Oids.oidDevicesTypeZKWorkCode; break; }
                case Devices.DeviceType.DEVTYPE_SUPREMA_2: { idDevType = Oids.oidDevicesTypeSuprema2; break; }
                case Devices.DeviceType.DEVTYPE_VIRDI: { idDevType = Oids.oidDevicesTypeVirdi; break; }
                case Devices.DeviceType.DEVTYPE_VIRDI_USB: { idDevType = Oids.oidDevicesTypeVirdiUSB; break; }
                case Devices.DeviceType.DEVTYPE_ZK_USBSLK: { idDevType = Oids.oidDevicesTypeZKUSBSLK; break; }
                case Devices.DeviceType.DEVTYPE_LPR: { idDevType = Oids.oidDevicesTypeLPR; break; }
                case Devices.DeviceType.DEVTYPE_COUNTPEOPLE: { idDevType = Oids.oidDevicesTypeCountPeople; break; }
                case Devices.DeviceType.DEVTYPE_NG_SPEED: { idDevType = Oids.oidDevicesTypeNG; break; }
                case Devices.DeviceType.DEVTYPE_LEDPANEL: { idDevType = Oids.oidDevicesTypeLedPanel; break; }
                case Devices.DeviceType.DEVTYPE_ZKPATROL: { idDevType = Oids.oidDevicesTypeZKPatrol; break; }
                case Devices.DeviceType.DEVTYPE_PCBOXTV: { idDevType = Oids.oidDevicesTypePCboxTV; break; }
                case Devices.DeviceType.DEVTYPE_RASPBERRY: { idDevType = Oids.oidDevicesTypeRaspberry; break; }
            }

            return idDevType;
        }
        #endregion
        /// <summary>
        /// Opens relays for queued grant commands: each row's command text is a relay number passed
        /// to GrantAccessDevice. The command is marked 1 whatever that call returns. The static
        /// flag makes overlapping calls return at once, and it is reset after the catch, so an
        /// exception does not leave it set.
        /// </summary>
        public void CheckGrant()
        {
            if (!isProccesingGrant)
            {
                isProccesingGrant = true;

                try
                {
                    // The argument values differ from the CheckCommands read: 1 and 600 here,
                    // where that call passes 8 and TimeRepeatTasks.
                    DataTable dtCommands = _acTrack.Param.AllAuxTab.GetCommands(1, DateTime.MinValue, DateTime.MinValue, "", "", false, "", "", 600, 0);

                    if (dtCommands != null && dtCommands.Rows.Count > 0)
                    {
                        for (int i = 0; i < dtCommands.Rows.Count; i++)
                        {
                            string idCommand = dtCommands.Rows[i]["idCommandsDevices"].ToString();
                            string deviceID = dtCommands.Rows[i]["idDevices"].ToString();
                            string command = dtCommands.Rows[i]["command"].ToString();
                            // A non-numeric command throws here and ends the loop, leaving this
                            // row and later rows unmarked.
                            int relayNumber = Convert.ToInt32(command);

                            _deviceManager.GrantAccessDevice(deviceID, relayNumber);

                            _acTrack.Param.AllAuxTab.UpdateCommand(idCommand, 1, "", "");
                        }
                    }
                }
                catch (Exception ex)
                {
                    AccessUtils.AccessUtils.Log.Error("CheckGrant " + ex);
                }

                isProccesingGrant = false;
            }
        }

        public void CheckDevices()
        {
            // Delegates the periodic device check to the current manager.
            _deviceManager.CheckDevices();
        }

        /// <summary>
        /// Releases the push server, events and device connections, then drops the manager and
        /// forces a garbage collection. After this, every method that uses _deviceManager fails
        /// until a new manager is created, as destroyAndBuild does.
        /// </summary>
        public void CloseAndClean()
        {
            _acTrack.Devs.CleanPushServer();
            _deviceManager.UnregisterEvents();
            _deviceManager.DisconnectAllDevices();
            _deviceManager = null;
            System.GC.Collect();
        }

        public void UpdatePushServerLicence(int numberUsers, int numberUsersCloud)
        {
            // Passes both licence counts straight to the device layer.
            _acTrack.Devs.UpdatePushServerLicence(numberUsers, numberUsersCloud);
        }

        /// <summary>
        /// This and the following one-line methods pass straight through to the current manager and
        /// return its results unchanged.
        /// </summary>
        public bool GrantAccessDevice(string idDevices, int relayNumber)
        {
            return _deviceManager.GrantAccessDevice(idDevices, relayNumber);
        }

        public string LprScreenShot(string idDevices)
        {
            return _deviceManager.LprScreenShot(idDevices);
        }

        public string ReadCard(string idDevices)
        {
            return _deviceManager.ReadCard(idDevices);
        }

        public byte[] StartEnroll(string idDevices)
        {
            return _deviceManager.StartEnroll(idDevices);
        }

        public bool SendTextToLedPanel(string idDevices, int windows, string text)
        {
            return _deviceManager.SendTextToLedPanel(idDevices, windows, text);
        }

        public void ProcessUsersOnDevices(bool proccessEmployeeData)
        {
            // Calls DeleteAndSyncUsers for every device in DeviceList with no Enable check,
            // passing proccessEmployeeData through. The delete-and-sync command in CheckCommands
            // calls the same method for a single device with false.
            foreach (string deviceId in _deviceManager.DeviceList.Keys)
            {
                _deviceManager.DeleteAndSyncUsers(deviceId, proccessEmployeeData);
            }
        }

        public bool ResetAntiPassBack()
        {
            return _deviceManager.ResetAntiPassBack();
        }

        public void ProcessReserves()
        {
            // Runs reserve processing for every device in DeviceList, enabled or not.
            foreach (string deviceId in _deviceManager.DeviceList.Keys)
            {
                _deviceManager.ProcessReserves(deviceId);
            }
        }

        public void UpdateDynamicText(string idDevices)
        {
            _deviceManager.UpdateDynamicText(idDevices);
        }

        public void DeleteDeviceMovements()
        {
            // Deletes logs on every device in DeviceList with no Enable check; the out message of
            // each call is discarded.
            foreach (string deviceId in _deviceManager.DeviceList.Keys)
            {
                string customMessage;
                _deviceManager.DelLog(deviceId, out customMessage);
            }
        }

        public void CheckDevicesOpenTimeZones()
        {
            try
            {
                // Each row pairs a device id with a time zone id and a relay number. All three are
                // passed to the manager, and a bad row ends the loop through the catch.
                DataTable dtDevicesOpenTimeZones = _acTrack.Devs.GetAllDevicesOpenTimeZones();
                if (dtDevicesOpenTimeZones != null && dtDevicesOpenTimeZones.Rows.Count > 0)
                {
                    for (int i = 0; i < dtDevicesOpenTimeZones.Rows.Count; i++)
                    {
                        _deviceManager.CheckDevicesOpenTimeZones(dtDevicesOpenTimeZones.Rows[i]["idDevices"].ToString(), dtDevicesOpenTimeZones.Rows[i]["idTimeZones"].ToString(),
                            Convert.ToInt32(dtDevicesOpenTimeZones.Rows[i]["relay"]));
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("CleanDailyVisitorsTickets " + ex);
            }
        }

        #endregion
    }
}
