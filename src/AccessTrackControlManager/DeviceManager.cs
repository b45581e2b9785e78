/*
 * Handles what happens after a device reads a visitor or employee: it checks whether to grant
 * access, updates parking-lot occupancy, drives the door relays and writes movement records. It
 * also disconnects devices, detaches their event handlers, connects a single device and sends
 * access time windows to a device. The RegisterProcessed* methods decide access and open or deny
 * the door. RegisterVisitorMoviment and RegisterEmployeeMoviment turn a door's movement type and
 * the device schedule into a movement type and info text, then persist the record. All of them
 * work on the shared `_acTrack` context and on `_deviceList`, which is keyed by device id, so
 * schedule, parking and device data are reused between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Windows.Forms;
using AccessLogic;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using AccessUtils;
using DeviceConnections;
using KimaldiKeyboardManager;
using log4net;
using PanelDeviceConnection;
using PushServer;
using SupremaServer;
using VirdiServer;
using static DeviceConnections.DeviceConnection;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        /// <summary>
        /// Decides visitor access for one read and optionally opens or denies the door. A read is
        /// dropped if it arrives within three seconds of the last accepted visitor read on any
        /// device, or if it repeats a logged movement. A full parking lot denies access. After the
        /// door action, a visitor allowed master association gets the data of its first associated
        /// visitor loaded into `objVis`.
        /// </summary>
        private void RegisterProcessedVisitorMoviment(AccessLogic.AccessEntities.Visitors objVis, AccessLogic.AccessEntities.CardRequisition cardReq, int enrollNumber, System.DateTime movimentDate, string idDevice, int verifyMethod, AccessLogic.AccessDevices.Doors accessDoor, bool accessDoneByDoor, string deviceName,
                                                      DeviceConnections.DeviceConnection objDevice, bool mustOpenCloseDoor, bool mustCheckAccessSchedules, string commonIdDevice, int doorID)
        {
            // The throttle uses one shared timestamp for all visitors and devices. If a read is
            // accepted at 10:00:00, a read at 10:00:02 is ignored. A read at exactly 10:00:03 is
            // processed, because Now is no longer less than the last time plus three seconds.
            if (System.DateTime.Now < _lastBioMaxLastVisitorProcess.AddSeconds(3))
            {
                AccessUtils.AccessUtils.Log.Debug("Ignore moviment");
                return;
            }
            // The timestamp is set before the duplicate and access checks. A read that is later
            // rejected as a duplicate or denied still starts a new three-second window.
            _lastBioMaxLastVisitorProcess = System.DateTime.Now;
            AccessUtils.AccessUtils.Log.Debug("RegisterProcessedVisitorMoviment");

            // `HasVisitorAccess` below reads the card number from `objVis.CardReq`, so the
            // requisition must be attached first.
            objVis.CardReq = cardReq;

            //check if is duplicated
            if (_acTrack.VisitorMoviments.IsDuplicatedMovementLog(enrollNumber, movimentDate))
            {
                AccessUtils.AccessUtils.Log.Warn("Visitor nr : " + enrollNumber + " Moviment ignored ! moviment date : " + movimentDate.ToString("yyyy-MM-dd HH:mm:ss"));
                return;
            }

            //check terminal parking lot - restrict number of access
            bool hasAccess = true;
            // Visitors are limited only by occupancy here. This method never changes the lot
            // count.
            if (AccessLogic.AccessDevices.Devices.IsParkingLotControler(this._acTrack.Devs.DtDevices, idDevice))
            {
                ParkingLots objPLot = this._acTrack.ParkingLots;
                objPLot.LoadParkingLotsDataByDevice(idDevice);

                // The comparison uses >=, so a lot with MaxCapacity 50 and ActualOcupation 50
                // denies the visitor before any schedule check runs.
                if (objPLot.ActualOcupation >= objPLot.MaxCapacity)
                {
                    AccessUtils.AccessUtils.Log.Debug("Parking Lot actual ocupation " + objPLot.ActualOcupation + " >= " + objPLot.MaxCapacity);
                    hasAccess = false;
                }
            }

            //check if user has access
            if (hasAccess)
            {
                AccessUtils.AccessUtils.Log.Debug("check if visitor has access");
                // The long argument list passes the global tolerances, the holiday rule and the
                // anti-passback setting from `_acTrack.Param`. It also passes the card number and
                // the device type oid derived from `objDevice.DeviceType`.
                int resultTypeDoor = objVis.HasVisitorAccess(enrollNumber, idDevice, movimentDate, verifyMethod, accessDoor,
                                                             _acTrack.Param.AllowAccessOnHolidays, accessDoneByDoor, false, _acTrack.Param.ToleranceEntry, _acTrack.Param.ToleranceOut,
                                                             mustCheckAccessSchedules, objVis.CardReq.CardNumber, _acTrack.Param.IsAntiPassback, doorID, this._acTrack.VerifyQualeno,
                                                             AccessLogic.AccessDevices.Devices.GetDeviceTypeOids(objDevice.DeviceType), false);
                // `HasVisitorAccess` returns a door type code. Any value of 0 or more counts as
                // granted, and a negative value counts as denied.
                if (resultTypeDoor >= 0)//Visitor access OK
                {
                    hasAccess = true;
                }
                else hasAccess = false;
            }


            if (mustOpenCloseDoor)
            {
                if (hasAccess)// access granted
                {
                    // With `iTotal` set to 1, the loop runs once and the five-second sleep for
                    // later passes is never reached. It grants on the door's `RelayNumber` with -1
                    // as the last argument.
                    for (int i = 0, iTotal = 1, waitMilisecs = 5000; i < iTotal; i++)
                    {
                        if (i != 0)
                        {
                            System.Threading.Thread.Sleep(waitMilisecs);
                        }
                        this._acTrack.Devs.GrantAccess(idDevice, objDevice, accessDoor.RelayNumber, -1);
                    }
                    
                }
                else // access denied 
                {
                    // A denial fires the door's separate deny relay, `RelayDenyNumber`, not the
                    // grant relay.
                    this._acTrack.Devs.DenyAccess(idDevice, objDevice, accessDoor.RelayDenyNumber);
                }
            }

            //Update Access if visitor allow Maste access to sons cards
            try
            {
                // Only this post-access association step is wrapped in try/catch. Errors in the
                // throttle, access check or relay calls propagate to the caller.
                DataTable dt = objVis.GetVisitor(objVis.IdVisitors, false);
                if (dt != null && dt.Rows.Count > 0)
                {
                    if (Convert.ToBoolean(dt.Rows[0]["allowMasterAssociation"]))
                    {
                        //Check if have son association
                        DataTable dtSon = objVis.GetVisitorsAssociationsUnder(objVis.IdVisitors);
                        if (dtSon != null && dtSon.Rows.Count > 0)
                        {
                            // Only the first row of the association table is used, even if several
                            // associated visitors exist.
                            DataTable dtVisSon = objVis.GetVisitor(dtSon.Rows[0]["idVisitorsUnder"].ToString(), false);
                            if (dtVisSon != null && dtVisSon.Rows.Count > 0)
                            {
                                // `LoadVisitorData` on the same `objVis` replaces the current
                                // visitor's loaded data with that of the associated visitor.
                                // Callers reading `objVis` afterwards see the associated visitor.
                                objVis.LoadVisitorData(Convert.ToInt32(dtVisSon.Rows[0]["number"]));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("", ex);
            }
        }

        /// <summary>
        /// Decides employee access for one read, keeps the parking-lot count in step with entries
        /// and exits, records the gate opening time and drives the door relay. Every exception is
        /// caught and logged, so a failure never reaches the caller. Unlike the visitor path, there
        /// is no three-second throttle.
        /// </summary>
        private void RegisterProcessedEmployeeMoviment(int enrollNumber, DateTime movimentDate, string idDevice, int verifyMethod, Doors accessDoor, bool accessDoneByDoor, Employees objEmp, DeviceConnections.DeviceConnection objDevice,
                                                       string deviceName, bool mustOpenCloseDoor, bool mustCheckAccessSchedules, string commonIdDevice, int doorID, int tnaEvent, int eventType, int attState, string workCode)
        {
            AccessUtils.AccessUtils.Log.Debug("RegisterProcessedEmployeeMoviment");

            try
            {
                //check if is duplicated
                if (_acTrack.EmployeeMoviments.IsDuplicatedMovimentLog(enrollNumber, movimentDate))
                {
                    AccessUtils.AccessUtils.Log.Warn("Employee nr : " + enrollNumber + " Moviment ignored ! moviment date : " + movimentDate.ToString("yyyy-MM-dd HH:mm:ss"));
                    return;
                }

                // The parking-lot object comes from the shared `_acTrack` and is used both for the
                // capacity check and later for the occupancy update.
                ParkingLots objPLot = _acTrack.ParkingLots;
                bool hasAccess = true;
                // `updateLotParkCount` is passed into `HasEmployeeAccess`. It turns false when an
                // entry would push a full lot over capacity or an exit would take an empty lot
                // below zero.
                bool updateLotParkCount = true;
                if (AccessLogic.AccessDevices.Devices.IsParkingLotControler(this._acTrack.Devs.DtDevices, idDevice))
                {
                    objPLot.LoadParkingLotsDataByDevice(idDevice);

                    // Employees in group "02" bypass both occupancy checks here and are never
                    // counted in the increment and decrement below.
                    string empGroup = objEmp.GetEmployeeGroupFromNumber(enrollNumber);

                    // The capacity limits are checked only when loading the lot tied to the shared
                    // `_in_Out_Sequence` sensors returns true.
                    bool plotHasAccess = objPLot.LoadParkingLotsData(_in_Out_Sequence.PLotSensors.IdParkingLots);
                    if (plotHasAccess)
                    {
                        // This uses an equality check, unlike the visitor path. With MaxCapacity
                        // 30 and ActualOcupation 30, an entry by a non-"02" employee sets
                        // `updateLotParkCount` to false, but `hasAccess` stays true.
                        if (objPLot.ActualOcupation == objPLot.MaxCapacity && accessDoor.DoorMovimentType == Oids.oidDoorMovimentTypeEntry && empGroup != "02")
                        {
                            AccessUtils.AccessUtils.Log.Debug("Parking Lot actual ocupation " + objPLot.ActualOcupation + " ==" + objPLot.MaxCapacity);
                            updateLotParkCount = false;
                        }

                        // An exit recorded while occupancy is 0 would make the count negative, so
                        // counting is switched off for that read.
                        if (objPLot.ActualOcupation == 0 && accessDoor.DoorMovimentType == Oids.oidDoorMovimentTypeExit && empGroup != "02")
                        {
                            AccessUtils.AccessUtils.Log.Debug("Parking Lot actual ocupation " + objPLot.ActualOcupation + " == 0");
                            updateLotParkCount = false;
                        }
                    }
                }


                // `hasAccess` is still true at this point in every case, so the employee check
                // always runs.
                if (hasAccess)
                {
                    //get employee data
                    hasAccess = objEmp.HasEmployeeAccess(enrollNumber, idDevice, movimentDate, verifyMethod, accessDoor, this._acTrack.Param.AllowAccessOnHolidays, this._acTrack.Param.AllowAccessOnVacations,
                    this._acTrack.Param.AllowAccessOnAbsences, accessDoneByDoor, this._acTrack.Param.ToleranceEntry, this._acTrack.Param.ToleranceOut, mustCheckAccessSchedules, updateLotParkCount, doorID, tnaEvent, eventType, attState, workCode,
                    this._acTrack.VerifyQualeno, false);
                }

                if (hasAccess)
                {
                    // Only the first gate row for the device gets its last-open time, set to the
                    // current clock rather than the movement date.
                    DataTable dt = this._acTrack.Gates.GetGatesDetailsByDevice(idDevice);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        this._acTrack.Gates.UpdateGatesLastOpen(dt.Rows[0]["idGates"].ToString(), DateTime.Now);
                    }
                }

                if (mustOpenCloseDoor)
                {
                    // Virdi and ColossusPCBOX devices are skipped entirely. No relay is fired and
                    // the parking count is not changed for them, even when `mustOpenCloseDoor` is
                    // true.
                    if (objDevice.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi
                        && objDevice.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.ColossusPCBOX)
                    {
                        if (hasAccess)// access granted
                        {
                            // Occupancy changes only after access is granted and only for
                            // parking-lot controllers. Each change is persisted right away with
                            // `UpdateActualOcupation`.
                            if (Devices.IsParkingLotControler(this._acTrack.Devs.DtDevices, idDevice))
                            {
                                string empGroup = objEmp.GetEmployeeGroupFromNumber(enrollNumber);
                                // `&` evaluates both sides, but `hasAccess` is already true inside
                                // this branch. The outcome depends only on the door direction and
                                // the group.
                                if ((accessDoor.DoorMovimentType == Oids.oidDoorMovimentTypeEntry) & hasAccess && empGroup != "02")
                                {
                                    // An entry through the door increments the count and an exit
                                    // decrements it. This runs even when `updateLotParkCount` was
                                    // set to false above.
                                    objPLot.IncrementActualOcupation();
                                    objPLot.UpdateActualOcupation();
                                }
                                else if ((accessDoor.DoorMovimentType == Oids.oidDoorMovimentTypeExit) & hasAccess && empGroup != "02")
                                {
                                    objPLot.DecrementActualOcupation();
                                    objPLot.UpdateActualOcupation();
                                }
                            }

                            AccessUtils.AccessUtils.Log.Debug("Employee nr : " + enrollNumber + " Access GRANTED ");
                            // The grant uses `RelayNumber` with -1 as the last argument, the same
                            // call the visitor path makes.
                            this._acTrack.Devs.GrantAccess(idDevice, objDevice, accessDoor.RelayNumber, -1);
                        }
                        else // access denied 
                        {
                            AccessUtils.AccessUtils.Log.Debug("Employee nr : " + enrollNumber + " Access DENIED ");
                            this._acTrack.Devs.DenyAccess(idDevice, objDevice, accessDoor.RelayDenyNumber);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error RegisterProcessedEmployeeMoviment: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Builds and stores the movement record for a visitor read. The granted or denied outcome
        /// and its info text come from the door's `MovimentType` and, when that is "-1", from the
        /// device schedule. The outcome starts as access granted, and the branches below overwrite
        /// it.
        /// </summary>
        private void RegisterVisitorMoviment(Visitors objVisitor, System.DateTime date, int enrollNumber, string idDevice, AccessLogic.AccessDevices.Doors accessDoor, int verifyMethod, string cardNumber, int doorID)
        {
            AccessUtils.AccessUtils.Log.Debug("RegisterVisitorMoviment");
            string movOid = Oids.oidMovimentsTypeAccessGranted;
            string movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessGranted);
            //visitor does not exist
            if (!objVisitor.LoadVisitorData(enrollNumber))
            {
                AccessUtils.AccessUtils.Log.Warn("HasVisitorsAccess : Visitors nr " + enrollNumber + " is not identify: idDev " + idDevice + ", idDoor : " + accessDoor.IdDoor);
                //add log to visitorMovimentsTable
                objVisitor.VisitorMovs = new AccessLogic.AccessEntities.VisitorMoviments(this._acTrack.ClientId, "1", date.Day, date.Month, date.Year, date, Oids.oidMovimentsTypeAccessGranted, idDevice, string.Empty, false,
                    Moviments.GetMovInfoString(Moviments.MovInfoString.VisitorNotIdentified), accessDoor, accessDoor.DoorMovimentType, cardNumber, doorID);
            }
            else // visitor exists
            {
                // A `MovimentType` of "-1" means the outcome depends on both the visitor's
                // `AllowAcess` flag and whether the movement time falls inside the device
                // schedule.
                if (accessDoor.MovimentType == "-1")
                {
                    // `DevicesSchedules` is one instance shared through `_acTrack`, so its
                    // variables are reset before `IsMovementInSchedule` fills them for this device
                    // and date.
                    this._acTrack.DevicesSchedules.InitializeThisClassVariables();
                    DevicesSchedules objDevSch = this._acTrack.DevicesSchedules;
                    bool scheduleMoviment = objDevSch.IsMovementInSchedule(idDevice, date, ref objDevSch);

                    // Both conditions must hold. A visitor with `AllowAcess` true whose movement
                    // falls outside the schedule is denied with the not-in-schedule info.
                    if (objVisitor.AllowAcess & scheduleMoviment)
                    {
                        movOid = Oids.oidMovimentsTypeAccessGranted;
                        // The info text gets the matched hour interval from the schedule object
                        // appended, so the stored record shows which window allowed the movement.
                        movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.NormalAccess) + objDevSch.GetStringHourInterval();
                    }
                    else
                    {
                        movOid = Oids.oidMovimentsTypeAccessDenied;

                        // visitor access not allowed
                        if (!objVisitor.AllowAcess)
                        {
                            movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.VisitorNoAccess);
                        }
                        // schedule doors of device not allowed
                        else
                        {
                            movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.NotInDevicesSchedule);
                        }
                    }
                }
                else
                {
                    // Any `MovimentType` other than "-1" or the granted oid is recorded as access
                    // denied.
                    if (accessDoor.MovimentType == Oids.oidMovimentsTypeAccessGranted)
                    {
                        movOid = Oids.oidMovimentsTypeAccessGranted;
                        movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessGranted);
                    }
                    else
                    {
                        movOid = Oids.oidMovimentsTypeAccessDenied;
                        movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessDenied);
                    }
                }

                AccessUtils.AccessUtils.Log.Debug("AddMovimentsVisitorLogs");
                // Two writes follow: the raw log through `AddMovimentsVisitorLogs`, then the full
                // movement built into `VisitorMovs` and saved with `AddMoveDB(false, "")`.
                this._acTrack.VisitorMoviments.AddMovimentsVisitorLogs(objVisitor.IdVisitors, date, date.Day, date.Month, date.Year, verifyMethod, idDevice, accessDoor.IdDoor, accessDoor.DoorMovimentType.ToString(), cardNumber);
                //add log to visitorMovimentsTable
                AccessUtils.AccessUtils.Log.Debug("VisitorMoviments");
                objVisitor.VisitorMovs = new AccessLogic.AccessEntities.VisitorMoviments(this._acTrack.ClientId, objVisitor.IdVisitors, date.Day, date.Month, date.Year, date, movOid, idDevice, string.Empty, false,
                      movInfo, accessDoor, accessDoor.DoorMovimentType, cardNumber, doorID);
                AccessUtils.AccessUtils.Log.Debug("AddMoveDB");
                objVisitor.VisitorMovs.AddMoveDB(false, "");
                AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + enrollNumber + " is not active: idDev " + idDevice + ", idDoor : " + accessDoor.IdDoor);
            }
        }

        /// <summary>
        /// Builds and stores the movement record for an employee read. It first works out whether
        /// the device, or for ZK Inbio and ZK C3 the specific door, is a time-attendance device, an
        /// access device, or both. It then maps the door's `MovimentType` to a movement oid and
        /// info text. Time-attendance doors may record entry-work and exit-work movements, while
        /// access-only doors are limited to granted or denied.
        /// </summary>
        private void RegisterEmployeeMoviment(Employees objEmp, int enrollNumber, DateTime movimentDate, string idDevice, Doors accessDoor, int verifyMethod, int doorID, int eventType, string workCode)
        {
            AccessUtils.AccessUtils.Log.Debug("RegisterEmployeeMoviment");
            string movOid = Oids.oidMovimentsTypeAccessGranted;
            string movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessGranted);
            //employee does not exists
            if (!objEmp.LoadEmployeeData(enrollNumber))
            {
                //add log to employeeMovimentsTable
                objEmp.EmpMoviments = new AccessLogic.AccessEntities.EmployeeMoviments(this._acTrack.ClientId, "2f890c23-f934-4b95-ad6d-8a7cbda52b22", movimentDate.Day, movimentDate.Month, movimentDate.Year, movimentDate, Oids.oidMovimentsTypeAccessGranted, idDevice, string.Empty, false,
                                                                                        Moviments.GetMovInfoString(Moviments.MovInfoString.NotIdentified), accessDoor, accessDoor.DoorMovimentType, doorID, false, true, eventType, workCode);
                // For an unknown employee, the movement is built with a fixed employee id and the
                // not-identified info, and no `AddMoveDB` is called here.
                AccessUtils.AccessUtils.Log.Warn("HasEmployeeAccess : Employee nr " + enrollNumber + " is not identify :" + idDevice + ", idDoor : " + accessDoor.IdDoor);
            }
            else // employee exists
            {
                // The defaults treat a device as access control only. These values stay in force
                // when the device row is missing or its flags cannot be converted.
                bool isTimeDevice = false; // TIME ATTENDANCE DEVICE?
                bool isAccessDevice = true; // ACCESS CONTROL DEVICE?
                // Single quotes in the id are doubled so the `DataTable.Select` filter stays a
                // valid string literal. An id of ab'c becomes 'ab''c' in the expression. A null id
                // matches an empty string.
                DataRow[] deviceResult = this._acTrack.Devs.DtDevices.Select("idDevices = '" + (idDevice ?? string.Empty).Replace("'", "''") + "'");
                if (deviceResult != null && deviceResult.Length > 0)
                {
                    // ZK Inbio and ZK C3 panels can set time and access per door. Other device
                    // types use the flags on the device row.
                    if (deviceResult[0]["type"].ToString() == Oids.oidDevicesTypeZKInbio || deviceResult[0]["type"].ToString() == Oids.oidDevicesTypeZKC3)
                    {
                        DataTable dtDevicesInbioConfigurations = this._acTrack.Devs.getDevicesInbioConfigurations(idDevice);
                        if (dtDevicesInbioConfigurations != null && dtDevicesInbioConfigurations.Rows.Count > 0)
                        {
                            for (int i = 0; i < dtDevicesInbioConfigurations.Rows.Count; i++)
                            {
                                // Every configuration row whose `doorNumber` equals `doorID` is
                                // applied in order, so if two rows match, the later one wins.
                                // Values other than 0 or 1 leave the flag unchanged.
                                if (doorID == Convert.ToInt32(dtDevicesInbioConfigurations.Rows[i]["doorNumber"]))
                                {
                                    int isTime = Convert.ToInt32(dtDevicesInbioConfigurations.Rows[i]["isTimeDoor"]);
                                    int isAccess = Convert.ToInt32(dtDevicesInbioConfigurations.Rows[i]["isAccessDoor"]);
                                    if (isTime == 0)
                                    {
                                        isTimeDevice = false;
                                    }
                                    else if (isTime == 1)
                                    {
                                        isTimeDevice = true;
                                    }

                                    if (isAccess == 0)
                                    {
                                        isAccessDevice = false;
                                    }
                                    else if (isAccess == 1)
                                    {
                                        isAccessDevice = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // If the panel has no per-door configuration, the device-row flags are
                            // used. Each conversion is guarded on its own, so a bad value in one
                            // column does not prevent reading the other.
                            try
                            {
                                isAccessDevice = Convert.ToBoolean(deviceResult[0]["isAccessDevice"]);
                            }
                            catch { }
                            try
                            {
                                isTimeDevice = Convert.ToBoolean(deviceResult[0]["isTimeDevice"]);
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        try
                        {
                            isAccessDevice = Convert.ToBoolean(deviceResult[0]["isAccessDevice"]);
                        }
                        catch { }
                        try
                        {
                            isTimeDevice = Convert.ToBoolean(deviceResult[0]["isTimeDevice"]);
                        }
                        catch { }
                    }
                }


                // The "-1" path combines the employee's `HasAccess` with the device schedule, the
                // same way the visitor path does. When access is denied, `HasAccess` false takes
                // priority over the schedule reason in the info text.
                if (accessDoor.MovimentType == "-1")
                {
                    // The shared schedule object is reset before reuse, as in the visitor method.
                    this._acTrack.DevicesSchedules.InitializeThisClassVariables();
                    DevicesSchedules objDevSch = this._acTrack.DevicesSchedules;
                    bool scheduleMoviment = objDevSch.IsMovementInSchedule(idDevice, movimentDate, ref objDevSch);

                    if (objEmp.HasAccess & scheduleMoviment)
                    {
                        movOid = Oids.oidMovimentsTypeAccessGranted;
                        movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.NormalAccess) + objDevSch.GetStringHourInterval();
                    }
                    else
                    {
                        movOid = Oids.oidMovimentsTypeAccessDenied;

                        // pay day not allowed - if pay day employee can't open gates
                        if (!objEmp.HasAccess)
                        {
                            movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessDenied);
                        }
                        // schedule doors of device not allowed
                        else if (!scheduleMoviment)
                        {
                            movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.NotScheduleOfDevice);
                        }
                    }
                }
                else
                {
                    // Without the time-attendance flag, entry-work and exit-work door types fall
                    // into the else branch and are recorded as access denied.
                    if (!isTimeDevice)
                    {
                        if (accessDoor.MovimentType == Oids.oidMovimentsTypeAccessGranted)
                        {
                            movOid = Oids.oidMovimentsTypeAccessGranted;
                            movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessGranted);
                        }
                        else
                        {
                            movOid = Oids.oidMovimentsTypeAccessDenied;
                            movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessDenied);
                        }
                    }
                    else
                    {
                        // On a time-attendance device, for example, a door with `MovimentType`
                        // equal to `oidMovimentsTypeExitWork` stores an exit-work movement with
                        // the access-granted info text. Any unrecognised type is denied.
                        if (accessDoor.MovimentType == Oids.oidMovimentsTypeEntryWork)
                        {
                            movOid = Oids.oidMovimentsTypeEntryWork;
                            movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessGranted);
                        }
                        else if (accessDoor.MovimentType == Oids.oidMovimentsTypeExitWork)
                        {
                            movOid = Oids.oidMovimentsTypeExitWork;
                            movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessGranted);
                        }
                        else if (accessDoor.MovimentType == Oids.oidMovimentsTypeAccessGranted)
                        {
                            movOid = Oids.oidMovimentsTypeAccessGranted;
                            movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessGranted);
                        }
                        else
                        {
                            movOid = Oids.oidMovimentsTypeAccessDenied;
                            movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessDenied);
                        }
                    }
                }


                // As with visitors, the raw log goes in first. Then the full movement carries the
                // `isTimeDevice` and `isAccessDevice` flags, the event type and the work code.
                this._acTrack.EmployeeMoviments.AddMovimentsLogs(objEmp.IdEmployees, movimentDate, movimentDate.Day, movimentDate.Month, movimentDate.Year, verifyMethod, idDevice, accessDoor.IdDoor, accessDoor.DoorMovimentType.ToString());
                //add log to employeeMovimentsTable
                objEmp.EmpMoviments = new AccessLogic.AccessEntities.EmployeeMoviments(this._acTrack.ClientId, objEmp.IdEmployees, movimentDate.Day, movimentDate.Month, movimentDate.Year, movimentDate, movOid, idDevice, string.Empty, false,
                movInfo, accessDoor, accessDoor.DoorMovimentType, doorID, isTimeDevice, isAccessDevice, true, eventType, workCode);
                objEmp.EmpMoviments.AddMoveDB();
                AccessUtils.AccessUtils.Log.Info("HasEmployeeAccess : Employee nr " + enrollNumber + " is not in door of device :" + idDevice + ", idDoor : " + accessDoor.IdDoor);
            }
        }


        /// <summary>
        /// Each disconnect has its own try/catch, so an exception from one device is logged and the
        /// remaining devices are still disconnected.
        /// </summary>
        public void DisconnectAllDevices()
        {
            foreach (DeviceConnection objDevice in _deviceList.Values)
            {
                try
                {
                    objDevice.Disconnect();
                }
                catch (Exception ex)
                {
                    AccessUtils.AccessUtils.Log.Error("", ex);
                }
            }
        }

        /// <summary>
        /// Detaches the event handlers that match each device's type. ADMS devices are handled
        /// separately and skip the switch. Any exception for a device is logged, and the loop moves
        /// on to the next one.
        /// </summary>
        public void UnregisterEvents()
        {
            foreach (DeviceConnection objDevice in _deviceList.Values)
            {
                if (objDevice.IsAdms)
                {
                    // The push service is stopped and its port is removed from `admsEvent` only
                    // when both exist. Removing the port lets the same port be registered again
                    // later.
                    if (objDevice._pushServer != null && admsEvent.ContainsKey(objDevice.Port))
                    {
                        objDevice._pushServer.stopService();
                        admsEvent.Remove(objDevice.Port);
                        objDevice._pushServer.OnPushEvent -= _device_OnPushEvent;
                    }

                    continue;
                }

                try
                {
                    switch (objDevice.DeviceType)
                    {
                        case DevicesType.Multiscan:
                        case DevicesType.MultiscanGefran:
                            objDevice.OnErrorConnectingDevice -= _device_OnErrorConnectingDevice;
                            objDevice.OnConnect -= _device_OnConnect;
                            objDevice.OnDisconnect -= _device_OnDisconnect;
                            objDevice.onReceiveNewActiveTag -= (object o, ActiveTagReceivedEventArgs e) => { AccessUtils.AccessUtils.Log.Debug("-- Test onReceiveNewActiveTag -- Tag: " + e.Number); };
                            objDevice.onReceiveNewCumulativeListActiveTag -= (object o, ActiveTagCumulativeListReceivedEventArgs e) => { };
                            objDevice.onReceiveUpdatesMembersCumulativeListActiveTag -= (object o, ActiveCumulativeListUpdateRecievedEventArgs e) => { };
                            break;
                        case DevicesType.ControlCardKimaldi:
                            objDevice.OnErrorConnectingDevice -= _device_OnErrorConnectingDevice;
                            objDevice.OnVerifyCardKimaldi -= _device_OnCardVerifyKimaldi;
                            objDevice.OnKimaldiButtonClick -= _device_OnKimaldiButtonClick;

                            if (Devices.IsParkingLotControler(this._acTrack.Devs.DtDevices, objDevice.IdDevice))
                            {
                                objDevice.OnKimaldiDigitalInput -= _device_OnKimaldiDigitalInput;
                            }

                            objDevice.OnConnect -= _device_OnConnect;
                            objDevice.OnDisconnect -= _device_OnDisconnect;
                            break;
                        case DevicesType.Kimaldi32Combined:
                            objDevice.OnErrorConnectingDevice -= _device_OnErrorConnectingDevice;
                            objDevice.OnVerifyCardKimaldi -= _device_OnCardVerifyKimaldi;
                            objDevice.OnKimaldiKey -= _device_OnKimaldiKey;
                            objDevice.OnConnect -= _device_OnConnect;
                            objDevice.OnDisconnect -= _device_OnDisconnect;
                            break;
                        case DevicesType.Kimaldi8Op8Ip:
                        case DevicesType.Kimaldi8Op16Ip:
                        case DevicesType.Kimaldi24Combined:
                        case DevicesType.Kimaldi64Combined:
                        case DevicesType.VirdiAC25Inox:
                        case DevicesType.Virdi208:
                            objDevice.OnDoorStatusChanged -= _device_DoorStatusHandler;
                            objDevice.OnVerifyUser -= _device_OnVerifyUser;
                            objDevice.OnErrorConnectingDevice -= _device_OnErrorConnectingDevice;
                            objDevice.OnConnect -= _device_OnConnect;
                            objDevice.OnDisconnect -= _device_OnDisconnect;
                            break;
                        case DevicesType.ZKInbioEntryAccess:
                        case DevicesType.ColossusPCBOX:
                            objDevice.OnVerifyUser -= _device_OnVerifyUser;
                            objDevice.OnErrorConnectingDevice -= _device_OnErrorConnectingDevice;
                            objDevice.OnConnect -= _device_OnConnect;
                            objDevice.OnDisconnect -= _device_OnDisconnect;
                            objDevice.OnInbioEventTrigger -= _device_OnInbioEventTrigger;

                            // `timerTagInbioSchedule` is one shared field, not one per device. The
                            // first matching device disposes it and sets it to null, so later
                            // devices of these types skip it.
                            if (timerTagInbioSchedule != null)
                            {
                                timerTagInbioSchedule.Dispose();
                                timerTagInbioSchedule = null;
                            }

                            break;
                        case DevicesType.UHFIndusthinoAR88L:
                            objDevice.OnTagUHFReceived -= _device_OnTagUHFReceived;
                            objDevice.OnUHFReaderSchedule -= _device_OnUHFReaderSchedule;
                            break;
                        case DevicesType.SupremaBiostar1:
                        case DevicesType.SupremaBiostar2:
                        case DevicesType.SupremaBioentryPlus:
                        case DevicesType.SupremaXpass:
                        case DevicesType.SupremaBiolite:
                        case DevicesType.SupremaBiostationA2:
                        case DevicesType.SupremaSecuredoorBnt200:
                        case DevicesType.SupremaBioliteN2:
                        case DevicesType.SupremaBiostationL2:
                        case DevicesType.SupremaSecuredoorBnt20:
                            // The Suprema server log handler is detached only while `supremaEvent`
                            // is false. The flag is then set to true, so this happens at most once
                            // across all Suprema devices.
                            if (!supremaEvent && objDevice._supremaServer != null)
                            {
                                objDevice._supremaServer.OnLogEvent -= new SupremaServer.LogEventHandler(_device_OnLogEvent);
                                supremaEvent = true;
                            }
                            objDevice.OnVerifyUser -= _device_OnVerifyUser;
                            objDevice.OnErrorConnectingDevice -= _device_OnErrorConnectingDevice;
                            objDevice.OnConnect -= _device_OnConnect;
                            objDevice.OnDisconnect -= _device_OnDisconnect;
                            break;
                        case DevicesType.ZkTecoC3BioAccessPanel:
                            objDevice.OnVerifyUser -= _device_OnVerifyUser;
                            break;
                        case DevicesType.Anviz:
                            objDevice.OnVerifyUserAnviz -= _device_OnVerifyUserAnviz;
                            break;
                        case DevicesType.VirdiServerBiometric:
                            objDevice._virdiServer.OnLogEvent -= new VirdiServer.LogEventHandler(_device_OnLogEventVirdi);
                            break;
                        case DevicesType.USB100LPR:
                        case DevicesType.USB100PeopleCounter:
                            objDevice.OnLprPlateReceived -= _device_OnLprPlateReceived;
                            objDevice.OnCountPeopleReceived -= _device_OnCountPeopleReceived;

                            if (timerTagInbioSchedule != null)
                            {
                                timerTagInbioSchedule.Dispose();
                                timerTagInbioSchedule = null;
                            }

                            break;
                        case DevicesType.PCBoxTV:
                            // This reads the per-device timer by id. If no entry exists for the
                            // device, the exception goes to the catch below and is logged.
                            timerPCBoxTV[objDevice.IdDevice].Dispose();
                            timerPCBoxTV[objDevice.IdDevice] = null;
                            break;
                        default:
                            objDevice.OnVerifyUser -= _device_OnVerifyUser;
                            objDevice.OnErrorConnectingDevice -= _device_OnErrorConnectingDevice;
                            objDevice.OnConnect -= _device_OnConnect;
                            objDevice.OnDisconnect -= _device_OnDisconnect;
                            break;
                    }
                }
                catch (Exception ex) { AccessUtils.AccessUtils.Log.Error("UnregisterEvents: " + ex.Message, ex); }
            }
        }

        /// <summary>
        /// Connects one device from `_deviceList` and returns a status message for the user instead
        /// of throwing. There is a separate text for ADMS mode, a failed connection, a successful
        /// connection, an already-connected device, a null entry and an unknown id.
        /// </summary>
        public string ConnectDevice(string idDevice, bool sendMessage)
        {
            if (this._deviceList.ContainsKey(idDevice))
            {
                DeviceConnection objDevice = (DeviceConnection)this._deviceList[idDevice];

                if (objDevice.IsAdms)
                {
                    return "Terminal em modo ADMS";
                }

                if (objDevice != null)
                {
                    if (!objDevice.Connected)
                    {
                        bool connected = false;

                        // Multiscan devices connect over a COM port and start real-time reads only
                        // if the connection succeeds. Every other type initialises its SDK and
                        // then connects over Ethernet.
                        if (objDevice.DeviceType != DevicesType.Multiscan)
                        {
                            objDevice.InitSDK();
                            connected = objDevice.ConnectEthernet();
                        }
                        else
                        {
                            connected = objDevice.ConnectCOM();

                            if (connected)
                            {
                                objDevice.StartRealTimeReads();
                            }
                        }

                        if (!connected)
                        {
                            //disconnected
                            return "Erro na conexão ao terminal";
                        }
                        else
                        {
                            //connected
                            UpdateDeviceLastCommunication(idDevice);
                            // Only a new successful connection updates the device's
                            // last-communication time. An already-connected device returns without
                            // touching it.
                            return "Terminal conectado com sucesso";
                        }
                    }
                    else
                    {
                        //already connected
                        return "Terminal já se encontra conectado";
                    }
                }
                else
                {
                    AccessUtils.AccessUtils.Log.Error("Device Manager - > Error Connecting Device id : " + idDevice);
                    return "Não foi possível carregar as informações do terminal";
                }
            }
            else
            {
                AccessUtils.AccessUtils.Log.Warn("TCP connect device -> _deviceList dont contain idDevice : " + idDevice);
                return "O terminal não foi encontrado na listagem";
            }
        }

        //set access times
        public void SetAccessTime(string idDevice, DateTime startTime1, DateTime stopTime1, DateTime startTime2, DateTime stopTime2, DateTime startTime3, DateTime stopTime3)
        {
            // Sends up to three start and stop windows to a connected device and records the
            // communication. If the device is missing or not connected, nothing is sent and an
            // error is logged.
            DeviceConnection objDevice = (DeviceConnection)this._deviceList[idDevice];

            if (objDevice != null && objDevice.Connected)
            {
                UpdateDeviceLastCommunication(idDevice);
                objDevice.SetAccessPeriodOfTime(startTime1, stopTime1, startTime2, stopTime2, startTime3, stopTime3);
            }
            else
            {
                AccessUtils.AccessUtils.Log.Error("Device Manager - > Error Setting access time for device id : " + idDevice);
            }
        }
    }
}
