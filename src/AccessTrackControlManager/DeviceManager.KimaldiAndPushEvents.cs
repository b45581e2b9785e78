/*
 * Handles events raised by card readers, digital-input sensors, door-status reports and push
 * devices, turning each into an access decision, a recorded movement or a parking occupancy
 * update. A card read first goes through the device's authentication type: printed tickets are
 * checked against their print record, other cards are resolved to an employee or visitor and
 * passed to ProcessNewMoviment, and password devices start a keypad session. Digital inputs are
 * snapshotted per device and fed into the shared _in_Out_Sequence, which decides whether a parking
 * entry or exit changes the lot's occupancy. Push events resolve the employee, run the QR-code
 * check and, on success, pulse a relay over HTTP through doPost, with a background thread closing
 * it after the device's release time.
 */
using System;
using System.Data;
using System.Collections;
using AccessLogic;
using DeviceConnections;
using PushServer;
using PanelDeviceConnection;
using AccessUtils;
using System.Net;
using System.IO;
using System.Threading;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using KimaldiKeyboardManager;

using static KimaldiKeyboardManager.KeyboardManager;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        //KimaldiOnCardVerifyEventHandler                             

        private void _device_OnCardVerifyKimaldi(object sender, CardVerifyKimaldiEventArgs e)
        {
            //Check if the device is Beta
            UpdateDeviceLastCommunication(e.IdDevice);

            // Created before the authentication type is known because it is filled in by
            // GetVisitorCardRequisition and then passed on to ProcessNewMoviment.
            CardRequisition aCardRequisition = new CardRequisition(_acTrack.ClientId);
            // -1 means "no user found"; it stays -1 unless the employee lookup or the visitor
            // requisition below resolves the card.
            int visitorNumber = -1;
            // The authentication type picks the branch: card-based types do the full check, OPEN
            // does nothing here, and PASSWORD starts a keypad session. Any other value falls
            // through every branch with no action.
            AutenticationType autenticationType = _acTrack.Devs.GetAutenticationType(e.IdDevice);

            if (autenticationType == AutenticationType.EMPLOYEE_VISITOR || autenticationType == AutenticationType.EMPLOYEE)
            {
                // _deviceDoors is a two-level Hashtable keyed by device id, then by door type. A
                // missing device id makes the inner cast null and this line throws, so the door
                // must be registered before cards are read on it.
                Doors aDoor = (Doors)(((System.Collections.Hashtable)_deviceDoors[e.IdDevice])[e.DoorType]);

                // SE FOR QUALENO E FOR TICKET
                if (_acTrack.VerifyQualeno)
                {
                    // Only card data starting with "560" is treated as a printed ticket. Any other
                    // card, or a ticket with no row in the ticket table, skips this block and goes
                    // to the employee/visitor lookup below.
                    if (e.AllCardInfo.StartsWith("560"))
                    {
                        AccessUtils.AccessUtils.Log.Debug("Barcode number, check permissions direct in dailly table");
                        // Only the first row is read below, so if the same number has several
                        // rows, the rest are ignored.
                        DataTable tableVisitorsTickets = _acTrack.Visitors.GetVisitorsTickets(e.AllCardInfo);

                        // On a null or empty result the ticket path is abandoned without a denial
                        // record, and the number is then looked up as an employee card.
                        if (tableVisitorsTickets != null && tableVisitorsTickets.Rows.Count > 0)
                        {
                            AccessUtils.AccessUtils.Log.Debug("Ticket exist, number: " + e.AllCardInfo);

                            // One timestamp is captured so every movement record written in this
                            // branch carries the same date parts and time.
                            DateTime datetimeNow = DateTime.Now;
                            DateTime datetimeVisitorDocument = Convert.ToDateTime(tableVisitorsTickets.Rows[0]["datePrint"]);
                            String cardNumberVisitor = e.AllCardInfo;
                            String idVisitorsPrintTicktes = tableVisitorsTickets.Rows[0]["idVisitorsPrintTickets"].ToString();
                            String idDeviceVisitor = tableVisitorsTickets.Rows[0]["idDevices"].ToString();
                            String idDeviceExitEnter = e.IdDevice;
                            String idVisitorInOrOut = tableVisitorsTickets.Rows[0]["idVisitors"].ToString();
                            // These flags come from the ticket row and are updated by
                            // UpdateVisitorsPrintTicketsAlreadyEnter/Exit on a granted pass. They
                            // drive the dual-entry, dual-exit and exit-before-entry checks below.
                            Boolean alreadyEnter = Convert.ToBoolean(tableVisitorsTickets.Rows[0]["alreadyEnter"]);
                            Boolean alreadyExit = Convert.ToBoolean(tableVisitorsTickets.Rows[0]["alreadyExit"]);

                            AccessUtils.AccessUtils.Log.Debug("DateTime.Now.Date: " + datetimeNow.ToString("yyyy-MM-dd HH:mm:ss"));
                            AccessUtils.AccessUtils.Log.Debug("datePrint: " + datetimeVisitorDocument.ToString("yyyy-MM-dd HH:mm:ss"));
                            AccessUtils.AccessUtils.Log.Debug("aDoor.DoorMovimentType: " + aDoor.DoorMovimentType);
                            AccessUtils.AccessUtils.Log.Debug("idDevice: " + idDeviceExitEnter);
                            AccessUtils.AccessUtils.Log.Debug("idDevicePrint: " + idDeviceVisitor);
                            AccessUtils.AccessUtils.Log.Debug("idVisitors: " + idVisitorInOrOut);
                            AccessUtils.AccessUtils.Log.Debug("cardNumber: " + cardNumberVisitor);
                            AccessUtils.AccessUtils.Log.Debug("alreadyEnter: " + alreadyEnter);
                            AccessUtils.AccessUtils.Log.Debug("alreadyExit: " + alreadyExit);

                            //CHECK DOCUMENT E EXPIRATION => CASO DOCUMENTO ESTEJA EXPIRADO => ACESSO NEGADO
                            if (DateTime.Now > datetimeVisitorDocument.AddMinutes(15) && (aDoor.DoorMovimentType == AccessUtils.Oids.oidDoorMovimentTypeEntry || aDoor.DoorMovimentType == AccessUtils.Oids.oidMovimentsDirectionEntry))
                            {
                                AccessUtils.AccessUtils.Log.Debug("Access Denied because of entry after 15min");
                                VisitorMoviments moveVisitorExpired = new VisitorMoviments(_acTrack.ClientId, idVisitorInOrOut, datetimeNow.Day, datetimeNow.Month, datetimeNow.Year, datetimeNow, AccessUtils.Oids.oidMovimentsTypeAccessDenied, idDeviceExitEnter, string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.DocumentForEntryExpired), aDoor, aDoor.DoorMovimentType, cardNumberVisitor);
                                moveVisitorExpired.AddMoveDB(false, "");

                                AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitorInOrOut + " has card " + cardNumberVisitor + " expired: idDev " + idDeviceExitEnter + ", idDoor : " + aDoor.IdDoor);
                                return;
                            }

                            // Applies to every door direction, so the ticket is fully dead 60
                            // minutes after printing. Example: printed 10:00, entry 10:10, exit at
                            // 10:50 passes this check, exit at 11:01 is denied as DocumentExpired.
                            if (DateTime.Now > datetimeVisitorDocument.AddMinutes(60))
                            {
                                AccessUtils.AccessUtils.Log.Debug("Access Denied because of card expired");
                                VisitorMoviments moveVisitorExpired = new VisitorMoviments(_acTrack.ClientId, idVisitorInOrOut, datetimeNow.Day, datetimeNow.Month, datetimeNow.Year, datetimeNow, AccessUtils.Oids.oidMovimentsTypeAccessDenied, idDeviceExitEnter, string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.DocumentExpired), aDoor, aDoor.DoorMovimentType, cardNumberVisitor);
                                moveVisitorExpired.AddMoveDB(false, "");

                                AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitorInOrOut + " has card " + cardNumberVisitor + " expired: idDev " + idDeviceExitEnter + ", idDoor : " + aDoor.IdDoor);
                                return;
                            }

                            //CHECK ALREADY ENTERED
                            if (alreadyEnter == true && (aDoor.DoorMovimentType == AccessUtils.Oids.oidDoorMovimentTypeEntry || aDoor.DoorMovimentType == AccessUtils.Oids.oidMovimentsDirectionEntry))
                            {
                                //already entered => access denied
                                AccessUtils.AccessUtils.Log.Debug("Access Denied because of dual entry");
                                VisitorMoviments moveVisitorEntryDual = new VisitorMoviments(_acTrack.ClientId, idVisitorInOrOut, datetimeNow.Day, datetimeNow.Month, datetimeNow.Year, datetimeNow, AccessUtils.Oids.oidMovimentsTypeAccessDenied, idDeviceExitEnter, string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.DualEntry), aDoor, aDoor.DoorMovimentType, cardNumberVisitor);
                                moveVisitorEntryDual.AddMoveDB(false, "");

                                AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitorInOrOut + " has card " + cardNumberVisitor + ": idDev " + idDeviceExitEnter + ", idDoor : " + aDoor.IdDoor);
                                return;
                            }

                            // Exit requires a recorded entry; otherwise the movement is logged as
                            // NoEntryBeforeExit.
                            if (alreadyEnter == false && (aDoor.DoorMovimentType == AccessUtils.Oids.oidDoorMovimentTypeExit || aDoor.DoorMovimentType == AccessUtils.Oids.oidMovimentsDirectionExit))
                            {
                                //not entered => access denied
                                AccessUtils.AccessUtils.Log.Debug("Access Denied because no entry before exit");
                                VisitorMoviments moveVisitorNoEntry = new VisitorMoviments(_acTrack.ClientId, idVisitorInOrOut, datetimeNow.Day, datetimeNow.Month, datetimeNow.Year, datetimeNow, AccessUtils.Oids.oidMovimentsTypeAccessDenied, idDeviceExitEnter, string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.NoEntryBeforeExit), aDoor, aDoor.DoorMovimentType, cardNumberVisitor);
                                moveVisitorNoEntry.AddMoveDB(false, "");

                                AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitorInOrOut + " has card " + cardNumberVisitor + ": idDev " + idDeviceExitEnter + ", idDoor : " + aDoor.IdDoor);
                                return;
                            }

                            // A second exit on the same ticket is refused; alreadyExit is only set
                            // after a granted exit further down.
                            if (alreadyExit == true && (aDoor.DoorMovimentType == AccessUtils.Oids.oidDoorMovimentTypeExit || aDoor.DoorMovimentType == AccessUtils.Oids.oidMovimentsDirectionExit))
                            {
                                //already exited => access denied
                                AccessUtils.AccessUtils.Log.Debug("Access Denied because of dual exit");
                                VisitorMoviments moveVisitorExitDual = new VisitorMoviments(_acTrack.ClientId, idVisitorInOrOut, datetimeNow.Day, datetimeNow.Month, datetimeNow.Year, datetimeNow, AccessUtils.Oids.oidMovimentsTypeAccessDenied, idDeviceExitEnter, string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.DualExit), aDoor, aDoor.DoorMovimentType, cardNumberVisitor);
                                moveVisitorExitDual.AddMoveDB(false, "");

                                AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitorInOrOut + " has card " + cardNumberVisitor + ": idDev " + idDeviceExitEnter + ", idDoor : " + aDoor.IdDoor);
                                return;
                            }

                            // Check if visitor Print this ticket on this device
                            if (aDoor.DoorMovimentType == AccessUtils.Oids.oidDoorMovimentTypeEntry || aDoor.DoorMovimentType == AccessUtils.Oids.oidMovimentsDirectionEntry)
                            {
                                if (idDeviceExitEnter != idDeviceVisitor)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Access Denied because visitors does not print ticket on this device");
                                    VisitorMoviments moveVisitorNotPrintOnThisDevice = new VisitorMoviments(_acTrack.ClientId, idVisitorInOrOut, datetimeNow.Day, datetimeNow.Month, datetimeNow.Year, datetimeNow, AccessUtils.Oids.oidMovimentsTypeAccessDenied, idDeviceExitEnter, string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.UserNotPrintThisDevice), aDoor, aDoor.DoorMovimentType, cardNumberVisitor);
                                    moveVisitorNotPrintOnThisDevice.AddMoveDB(false, "");

                                    AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitorInOrOut + " has card " + cardNumberVisitor + ": idDev " + idDeviceExitEnter + ", idDoor : " + aDoor.IdDoor);
                                    return;
                                }
                            }

                            // Starts true so that entries, and exits for tickets printed on a
                            // device outside the listed groups, pass this stage unchanged.
                            Boolean exitEnterConfirmation = true;

                            //CHECK IF VISITORS IS IN DEVICE
                            if (aDoor.DoorMovimentType == AccessUtils.Oids.oidDoorMovimentTypeExit || aDoor.DoorMovimentType == AccessUtils.Oids.oidMovimentsDirectionExit)
                            {
                                AccessUtils.AccessUtils.Log.Debug("id device visitor is in: " + idDeviceVisitor);

                                // PRAGAL
                                if (idDeviceVisitor == "d3ccff05-4988-43a9-994c-926d6b1c3940" || idDeviceVisitor == "6a43bb9f-b98e-47c6-86d7-e23e988acd7e")
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Visitor is on PRAGAL");
                                    //PRAGAL
                                    if (idDeviceExitEnter == "6a43bb9f-b98e-47c6-86d7-e23e988acd7e" || idDeviceExitEnter == "d3ccff05-4988-43a9-994c-926d6b1c3940")
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on PRAGAL. Permit Access!");
                                        exitEnterConfirmation = true;
                                    }
                                    //FOGUETEIRO
                                    else if (idDeviceExitEnter == "2b0d4069-7583-4add-8b11-dcd6edf49043" || idDeviceExitEnter == "f7638c8a-424c-4635-9408-664eb1612e81")
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on FOGUETEIRO. Denied Access!");
                                        exitEnterConfirmation = false;
                                    }
                                    //CORROIOS
                                    else if (idDeviceExitEnter == "3b765107-c4c1-4d29-9c1a-c74de091f7be")
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on CORROIOS. Denied Access!");
                                        exitEnterConfirmation = false;
                                    }
                                    else
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on ID DEVICE NOT RECOGNIZED. Denied Access!");
                                        exitEnterConfirmation = false;
                                    }

                                }

                                // FOGUETEIRO
                                if (idDeviceVisitor == "2b0d4069-7583-4add-8b11-dcd6edf49043" || idDeviceVisitor == "f7638c8a-424c-4635-9408-664eb1612e81")
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Visitor is on FOGUETEIRO");
                                    //FOGUETEIRO
                                    if (idDeviceExitEnter == "2b0d4069-7583-4add-8b11-dcd6edf49043" || idDeviceExitEnter == "f7638c8a-424c-4635-9408-664eb1612e81")
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on FOGUETEIRO. Permit Access!");
                                        exitEnterConfirmation = true;
                                    }
                                    //PRAGAL
                                    else if (idDeviceExitEnter == "6a43bb9f-b98e-47c6-86d7-e23e988acd7e" || idDeviceExitEnter == "d3ccff05-4988-43a9-994c-926d6b1c3940")
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on PRAGAL. Denied Access!");
                                        exitEnterConfirmation = false;
                                    }
                                    //CORROIOS
                                    else if (idDeviceExitEnter == "3b765107-c4c1-4d29-9c1a-c74de091f7be")
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on CORROIOS. Denied Access!");
                                        exitEnterConfirmation = false;
                                    }
                                    else
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on ID DEVICE NOT RECOGNIZED. Denied Access!");
                                        exitEnterConfirmation = false;
                                    }
                                }

                                // CORROIOS
                                if (idDeviceVisitor == "3b765107-c4c1-4d29-9c1a-c74de091f7be")
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Visitor is on CORROIOS");
                                    //CORROIOS
                                    if (idDeviceExitEnter == "3b765107-c4c1-4d29-9c1a-c74de091f7be")
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on CORROIOS. Permit Access!");
                                        exitEnterConfirmation = true;
                                    }
                                    //FOGUETEIRO
                                    else if (idDeviceExitEnter == "2b0d4069-7583-4add-8b11-dcd6edf49043" || idDeviceExitEnter == "f7638c8a-424c-4635-9408-664eb1612e81")
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on FOGUETEIRO. Denied Access!");
                                        exitEnterConfirmation = false;
                                    }
                                    //PRAGAL
                                    else if (idDeviceExitEnter == "6a43bb9f-b98e-47c6-86d7-e23e988acd7e" || idDeviceExitEnter == "d3ccff05-4988-43a9-994c-926d6b1c3940")
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on PRAGAL. Denied Access!");
                                        exitEnterConfirmation = false;
                                    }
                                    else
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on ID DEVICE NOT RECOGNIZED. Denied Access!");
                                        exitEnterConfirmation = false;
                                    }
                                }
                            }

                            // One shared denial reason, UserIsNotInDeviceToExitEnter, is used for
                            // every cross-group or unknown-device exit.
                            if (!exitEnterConfirmation)
                            {
                                VisitorMoviments moveVisitorNotExitOrEnterDevice = new VisitorMoviments(_acTrack.ClientId, idVisitorInOrOut, datetimeNow.Day, datetimeNow.Month, datetimeNow.Year, datetimeNow, AccessUtils.Oids.oidMovimentsTypeAccessDenied, idDeviceExitEnter, string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.UserIsNotInDeviceToExitEnter), aDoor, aDoor.DoorMovimentType, cardNumberVisitor);
                                moveVisitorNotExitOrEnterDevice.AddMoveDB(false, "");
                                AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitorInOrOut + " is not in device: idDev " + idDeviceExitEnter + ", idDoor : " + aDoor.IdDoor);
                                return;
                            }

                            // Discount VALUE on card
                            AccessUtils.AccessUtils.Log.Debug("Qualeno: Discount card ");
                            //QUALENO   => UPDATE FIELD ALREADY ENTER OR ALREADY EXIT
                            if (aDoor.DoorMovimentType == AccessUtils.Oids.oidDoorMovimentTypeEntry || aDoor.DoorMovimentType == AccessUtils.Oids.oidMovimentsDirectionEntry)
                            {
                                // The entry/exit flag is written before the granted movement is
                                // stored and the relay is driven. This is why a repeated read of
                                // the same ticket hits the dual-entry or dual-exit check above.
                                _acTrack.Visitors.UpdateVisitorsPrintTicketsAlreadyEnter(idVisitorsPrintTicktes);
                            }
                            else if (aDoor.DoorMovimentType == AccessUtils.Oids.oidDoorMovimentTypeExit || aDoor.DoorMovimentType == AccessUtils.Oids.oidMovimentsDirectionExit)
                            {
                                _acTrack.Visitors.UpdateVisitorsPrintTicketsAlreadyExit(idVisitorsPrintTicktes);
                            }

                            // The granted movement uses the same constructor shape as the denials,
                            // differing only in movement type and info string, so reports can tell
                            // the cases apart by these two fields.
                            VisitorMoviments moveVisitor = new VisitorMoviments(_acTrack.ClientId, idVisitorInOrOut, datetimeNow.Day, datetimeNow.Month, datetimeNow.Year, datetimeNow, AccessUtils.Oids.oidMovimentsTypeAccessGranted, idDeviceExitEnter, string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.UserAccessGranted), aDoor, aDoor.DoorMovimentType, cardNumberVisitor);
                            moveVisitor.AddMoveDB(false, "");

                            AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitorInOrOut + " access on parking lot device " + idDeviceExitEnter + "  idDoor : " + aDoor.IdDoor); 

                            //O. ACESSO PARA ENTRAR
                            _acTrack.Devs.GrantAccess(idDeviceExitEnter, (DeviceConnection)_deviceList[e.CommonIdDevice], aDoor.RelayNumber);

                            // Returns so a granted ticket is not processed a second time by the
                            // employee/visitor path below.
                            return;
                        }
                    }
                }

                // Cards that are not tickets are resolved first as employee RFID cards; -1 means
                // no employee matched.
                visitorNumber = _acTrack.Employees.GetEmployeeEnrollEmployeeByRfidCard(e.AllCardInfo);
                AccessUtils.AccessUtils.Log.Debug("User number from card kimaldi : " + visitorNumber);
                
                // Only when no employee matches is the card tried as a visitor card; the
                // requisition may still leave VisitorNumber at a "not found" value, which is
                // passed on as is.
                if (visitorNumber == -1)
                {
                    aCardRequisition.GetVisitorCardRequisition(e.AllCardInfo,false);
                    visitorNumber = aCardRequisition.VisitorNumber;
                }

                AccessUtils.AccessUtils.Log.Debug("_device_OnCardVerifyKimaldi: e.IdDevice: " + e.IdDevice + "  e.DoorType: " + e.DoorType);
                AccessUtils.AccessUtils.Log.Debug("aDoor:  " + aDoor.RelayNumber);
                // All access rules for employees and visitors are applied inside
                // ProcessNewMoviment. The device's DigitalInput is read from
                // _acTrack.Devs.AllDevices by IdDevice, so the device must be present there as
                // well as in _deviceList.
                ProcessNewMoviment(0, visitorNumber, e.IdDevice,e.IpAddressDevice, DateTime.Now, Devices.GetDeviceName(_acTrack.Devs.DtDevices, e.IdDevice), 1, aDoor, true, aCardRequisition, ((DeviceConnection)_acTrack.Devs.AllDevices[e.IdDevice]).DigitalInput, e.CommonIdDevice, e.DoorType, -1, -1, "-1");
            }
            else
            {
                // OPEN devices need no card decision here, so the event is dropped after the
                // last-communication update.
                if (autenticationType == AutenticationType.OPEN)
                {
                    //OPEN ACCESS, SO GRANT ACCESS TO ALL USERS
                    return;
                }

                if (autenticationType == AutenticationType.PASSWORD)
                {
                    //NEW METHOD OF ACCESS (ACCESS CONTROL + PIN (ONLY FOR KIMALDI READERS))
                    ((KeyboardManager)this._devicesKeyManagers[e.IdDevice]).StartKeysListen();                           //START LISTEN TO KIMALDI READER KEYBOARD EVENT
                    // The card number is kept in a single shared field, not per device, until the
                    // keypad input arrives. A card read on another password device before then
                    // replaces it.
                    _readedCardNumber = e.CardNumber.ToString();

                    ((DeviceConnection)_deviceList[e.IdDevice]).WriteToLCD(0, 0, "Introduza Password: ");

                    ((KeyboardManager)this._devicesKeyManagers[e.IdDevice]).StopTimer();
                    ((KeyboardManager)this._devicesKeyManagers[e.IdDevice]).StartTimer();
                }

            }
        }

        /// <summary>
        /// Each stage has its own try block, so a failure in logging or in the snapshot does not
        /// stop the parking-sensor processing that follows.
        /// </summary>
        private void _device_OnKimaldiDigitalInput(object sender, KimaldiOnDigitalInputEventArgs e)
        {
            try
            {
                UpdateDeviceLastCommunication(e.IdDevice);

                AccessUtils.AccessUtils.Log.Debug("entry on _device_OnKimaldiDigitalInput! idDevice : " + e.IdDevice);
                // DigitalInputs is indexed by input number 1 to 4. A missing key yields null and
                // throws on ToString, which only skips the remaining debug lines.
                AccessUtils.AccessUtils.Log.Debug("digital input 1 : " + e.DigitalInputs[1].ToString());
                AccessUtils.AccessUtils.Log.Debug("digital input 2 : " + e.DigitalInputs[2].ToString());
                AccessUtils.AccessUtils.Log.Debug("digital input 3 : " + e.DigitalInputs[3].ToString());
                AccessUtils.AccessUtils.Log.Debug("digital input 4 : " + e.DigitalInputs[4].ToString());
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Debug("error loging digital inputs on device", ex);
            }

            try
            {
                // The first event for a device adds the table by reference; the next line then
                // replaces it with a copy. Later events only overwrite the copy.
                if (!this._deviceDigitalInputs.ContainsKey(e.IdDevice))
                {
                    this._deviceDigitalInputs.Add(e.IdDevice, e.DigitalInputs);
                }

                // Keeping a copy means later changes made by the connection to its own Hashtable
                // do not alter the stored snapshot used by GetSensorsSequence.
                this._deviceDigitalInputs[e.IdDevice] = this.CopyHash(e.DigitalInputs);  //not reference copy   //Update hashtable list  <IdDevice,DigitalInputs>
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Digital input error!", ex);
            }

            try
            {
                //VERIFY IF SEQUENCE IS PERFORMED
                if (this._in_Out_Sequence.PerformedSequence.Count == 0)
                {
                    ParkingLotSensors aSensor = _acTrack.ParkingLotSensors;

                    // GetSensorsSequence reads the stored snapshot for this device and may replace
                    // aSensor through the ref argument. It returns false when no sensor is active,
                    // which ends processing with no occupancy change.
                    if (!aSensor.GetSensorsSequence(_deviceDigitalInputs[e.IdDevice], e.IdDevice, ref aSensor))  //If no one sensor is active
                    {
                        AccessUtils.AccessUtils.Log.Info("No one sensor is active");
                        return;
                    }else
                    {
                        _in_Out_Sequence = new IN_OUT_SensorsSequence(_acTrack.ClientId, aSensor.MovDirection, aSensor);
                    }
                }

                // Reloads the lot's counters from storage before comparing and updating, so the
                // checks below work on the current stored occupancy.
                _acTrack.ParkingLots.LoadParkingLotsData(this._in_Out_Sequence.PLotSensors.IdParkingLots);

                // At full capacity an entry is only logged here; there is no return, so the
                // increment below still runs.
                if (_acTrack.ParkingLots.ActualOcupation == _acTrack.ParkingLots.MaxCapacity && _in_Out_Sequence.MovimentType == Moviments.MovDirectionType.Entry)
                {
                    AccessUtils.AccessUtils.Log.Debug("Parking Lot actual ocupation " + _acTrack.ParkingLots.ActualOcupation + " > " + _acTrack.ParkingLots.MaxCapacity);
                }
                // An exit from an empty lot returns before the decrement, which keeps
                // ActualOcupation from going below zero.
                if (_acTrack.ParkingLots.ActualOcupation == 0 && _in_Out_Sequence.MovimentType == Moviments.MovDirectionType.Exit)
                {
                    AccessUtils.AccessUtils.Log.Debug("Parking Lot actual ocupation " + _acTrack.ParkingLots.ActualOcupation + " == 0");
                    return;
                }

                // Each change is applied in memory and then persisted with UpdateActualOcupation.
                // Example: occupancy 12 with an exit sequence becomes 11 and is saved.
                if (_in_Out_Sequence.MovimentType == Moviments.MovDirectionType.Entry)
                {
                    _acTrack.ParkingLots.IncrementActualOcupation();
                    _acTrack.ParkingLots.UpdateActualOcupation();
                }
                else if (_in_Out_Sequence.MovimentType == Moviments.MovDirectionType.Exit)
                {
                    _acTrack.ParkingLots.DecrementActualOcupation();
                    _acTrack.ParkingLots.UpdateActualOcupation();
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Fatal("Error on digital input!!", ex);
            }
        }

        /// <summary>
        /// Door status reports only refresh the device's last-communication time; the status itself
        /// is not used here.
        /// </summary>
        private void _device_DoorStatusHandler(object sender, DoorStatusEventArgs e)
        {
            //Check if the device is Beta
            UpdateDeviceLastCommunication(e.IdDevice);
        }

        /// <summary>
        /// Coping hashtable with all values, not only reference!
        /// </summary>
        /// <param name="hash"></param>
        /// <returns></returns>
        private Hashtable CopyHash(Hashtable hash)
        {
            // Produces a new table holding the same entries, so the caller can keep it apart from
            // the source table. The values themselves are not cloned.
            Hashtable newHash = new Hashtable();

            try
            {
                // Keys are enumerated as int, so a table with non-integer keys throws
                // InvalidCastException. The catch then returns the original table, which makes the
                // caller store the source reference instead of a copy.
                foreach (int key in hash.Keys)
                {
                    // Source keys are already unique, so this check only guards against adding the
                    // same key twice into the new table.
                    if (!newHash.ContainsKey(key))
                    {
                        newHash.Add(key, hash[key]);
                    }
                }
            }
            catch (Exception ex){

                AccessUtils.AccessUtils.Log.Error("Error copying hash!!!", ex);                    
                return hash;
            }
            return newHash;
        }


        /// <summary>
        /// relayToUnlock is filled by CheckEmployeeQRCode through its out argument; -1 means no
        /// relay should be opened.
        /// </summary>
        private void _device_OnPushEvent(object sender, PushEventArgs e)
        {
            Int32 relayToUnlock;

            AccessUtils.AccessUtils.Log.Debug("_device_OnPushEvent :  IdDevice: " + e.IdDevice + "; IdEmployees:" + e.IdEmployees + "; MovementDate:" + e.MovementDate + "; SerialNumber:" + e.SerialNumber + "; Card: " + e.Cardno + "; ClientId: " + e.ClientId);


            string idEmployee = e.IdEmployees;


            // "-1" means the device sent no employee id, so the card number is used to find one.
            // The lookup first tries the raw card text, then the text read as hexadecimal.
            if (idEmployee == "-1")
            {
                Employees aEmp = new Employees(e.ClientId);
                DataTable dtEmp = aEmp.GetEmployeeByRfidCardNumber(e.Cardno, false);

                if (dtEmp != null && dtEmp.Rows.Count > 0) {
                    idEmployee = dtEmp.Rows[0]["idEmployees"].ToString();
                }
                else
                {
                    try
                    {
                        // The card text is parsed as base-16 and retried as a decimal string.
                        // Example: "1A2B" becomes "6699". Non-hex text throws, is logged, and
                        // leaves idEmployee at "-1".
                        string longCard = Convert.ToInt64(e.Cardno, 16).ToString();
                        dtEmp = aEmp.GetEmployeeByRfidCardNumber(longCard, false);
                        if (dtEmp != null && dtEmp.Rows.Count > 0)
                        {
                            idEmployee = dtEmp.Rows[0]["idEmployees"].ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        AccessUtils.AccessUtils.Log.Error("", ex);
                    }


                }
            }

            string idDevice;
            // The check runs even when idEmployee is still "-1", so the QR-code logic receives the
            // unresolved value. idDevice and relayToUnlock come back as out values and choose
            // which device and relay to open.
            Shared.CheckEmployeeQRCode(e.ClientId, idEmployee,e.MovementDate, "", AccessUtils.Oids.oidUsers, e.IdDevice, null, null, null, null, out idDevice, out relayToUnlock, e.Inoutstatus);


            // se for -1 -> relayToUnlock mantém -1
            if (relayToUnlock != -1 && e.MovementDate > DateTime.Now.AddMinutes(-1))
            {
                try
                {
                    Devices dev = new Devices(e.ClientId);
                    DataTable dtDev = dev.GetDevicesById(idDevice);

                    // With no device row for the returned idDevice, nothing is opened and no error
                    // is logged.
                    if(dtDev != null && dtDev.Rows.Count > 0)// open door
                    {

                        // releaseTime is read as whole seconds; a non-numeric value throws into
                        // the catch below, so the door is not opened.
                        Int32 delay = Convert.ToInt32(dtDev.Rows[0]["releaseTime"].ToString());
                        string ip = dtDev.Rows[0]["ipAddress"].ToString();
                        string port = dtDev.Rows[0]["port"].ToString();
                        string communicationLogin = dtDev.Rows[0]["communicationLogin"].ToString();
                        string communicationPassword = dtDev.Rows[0]["communicationPassword"].ToString();

                        // The same relay request is used for opening and closing; the last
                        // argument only decides whether doPost inspects the response.
                        Boolean opened = this.doPost(relayToUnlock, ip, port, communicationLogin, communicationPassword, false);

                        // opened only means the HTTP request completed without an exception. The
                        // close is scheduled only in that case, so a failed open leaves nothing
                        // pending.
                        if (opened)//if opened is true close after delay
                        {
                          // A separate thread waits out the release time so the event handler
                          // returns at once. Example: releaseTime 5 sleeps 5000 ms before the
                          // closing request.
                          new Thread(delegate ()
                          {
                            // As a background thread it does not keep the process alive, so a
                            // pending close can be lost if the process exits during the sleep.
                            Thread.CurrentThread.IsBackground = true;
                            Thread.Sleep(delay * 1000);
                            this.doPost(relayToUnlock, ip, port, communicationLogin, communicationPassword, true);
                          }).Start();
                        }

                    }
                }
                catch (Exception ex)
                {
                    AccessUtils.AccessUtils.Log.Error("Error on unlock door: ", ex);
                }
            }
        }

        /// <summary>
        /// Sends an empty, authenticated POST to the device's relays.cgi for the given relay. It
        /// returns true when a response arrives and false when any exception is caught and logged.
        /// </summary>
        private Boolean doPost(Int32 doorNamber,string ip,string port,string communicationLogin,string communicationPassword,Boolean close)
        {
            try
            {

                string url = "http://" + ip + ":" + port + "/relays.cgi?relay=" + doorNamber;


                AccessUtils.AccessUtils.Log.Debug("HTTP_Req " + url + ": ACESSO PERMITIDO -> ABRIR");

                WebRequest req = WebRequest.Create(url);

                // Credentials come from the device row's communicationLogin and
                // communicationPassword and are sent with every request, for opening and closing
                // alike.
                req.Credentials = new NetworkCredential(communicationLogin, communicationPassword);

                req.Method = "POST";
                // The body is empty: the relay is selected only by the query string.
                req.ContentType = "";
                req.ContentLength = 0;

                // GetResponse throws on a failed connection or an HTTP error status, which lands
                // in the catch and makes the method return false.
                Stream rspstream = req.GetResponse().GetResponseStream();

                // The response is only examined on the closing call; on an opening call it is
                // closed unread.
                if (close)
                {
                    StreamReader rdr = new StreamReader(rspstream, System.Text.Encoding.UTF8);

                    string str = rdr.ReadToEnd();

                    char[] compare = new char[11];

                    // Slides an 11-character window over the response; a response shorter than 11
                    // characters is never scanned and counts as success.
                    for (int i = 0; i <= str.Length - 11; i++)
                    {
                        for (int j = 0; j < 11; j++)
                        {
                            compare[j] = str[i + j];
                        }

                        // Only a window whose first six characters are "Status" is considered. Its
                        // character at offset 8 belongs to relay 1 and the one at offset 10 to
                        // relay 2.
                        if (compare[0] == 'S' && compare[1] == 't' && compare[2] == 'a' && compare[3] == 't' && compare[4] == 'u' && compare[5] == 's')
                        {

                            // If the relay's character is '1' after the delay, one more identical
                            // POST is sent without inspection. Its result is ignored and the outer
                            // call still returns true.
                            if (doorNamber == 1 && compare[8] == '1')
                            {
                                this.doPost(doorNamber, ip, port, communicationLogin, communicationPassword, false);
                            }
                            if (doorNamber == 2 && compare[10] == '1')
                            {
                                this.doPost(doorNamber, ip, port, communicationLogin, communicationPassword, false);
                            }

                            // Only the first "Status" window is used; later ones are not read.
                            break;

                        }
                    }
                }

                // The stream is closed only on the success path; on an exception the method logs
                // and returns false without closing it.
                rspstream.Close();
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged with the relay number and device ip only, and the false
                // result tells the push handler not to schedule a close.
                AccessUtils.AccessUtils.Log.Error("Error on relay " + doorNamber + " of " + ip + ": ", ex);
                return false;
            }
        }
    }
}
