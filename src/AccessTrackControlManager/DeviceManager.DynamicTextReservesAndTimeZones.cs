/*
 * Runs three device jobs: it pages vehicle-operation rows into an HTML template and posts it to a
 * display device, it syncs visitor reserves to an Inbio device, and it moves an LPR device relay
 * to match a time-zone schedule. UpdateDynamicText keeps one start row per device id in
 * dicLastIndex, so each call shows the next page and wraps around the table. ProcessReserves first
 * removes visitors that have no reserve for now, then sends current reserves, then calls
 * SendInbioInformation. CheckDevicesOpenTimeZones checks whether now falls inside a schedule
 * block, reads the relay through CheckStatus, and calls doPost only when the two disagree.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DeviceConnections;
using AccessLogic;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        #region Public Methods

        
        #region Generic Inbio

        /// <summary>
        /// Builds one page of rows from GetFactoryRegisterVehicles, puts it into the device's
        /// static template and posts the result. Errors are logged and never thrown, so the caller
        /// gets no sign of failure.
        /// </summary>
        public void UpdateDynamicText(string idDevice)
        {
            try
            {
                AccessUtils.AccessUtils.Log.Debug("update dynamic text: " + idDevice);
                // When the lookup gives null, nothing is built or sent.
                DeviceConnection device = (DeviceConnection)_deviceList[idDevice];

                if (device != null)
                {
                    // Last communication is recorded before the database read and the post, so it
                    // changes even when those fail.
                    UpdateDeviceLastCommunication(idDevice);

                    // Only the first row returned is read. It supplies both templates, the page
                    // size, the completed-operations flag and the description sent with the post.
                    DataTable dt = _acTrack.Devs.GetDevicesById(device.IdDevice);

                    if (dt != null && dt.Rows.Count > 0)
                    {
                        string resultPost = "";
                        try
                        {
                            // Device endpoint that receives the finished HTML as form fields.
                            string uri = "http://" + device.Ip + ":" + device.Port + "/updatehtmltemplate";
                            string htmlTemplateStatic = dt.Rows[0]["templateStatic"].ToString();
                            string htmlTemplateDynamic = "";
                            string templateDynamic = dt.Rows[0]["templateDynamic"].ToString();
                            bool onlyOperationsNotCompleted = Convert.ToBoolean(dt.Rows[0]["onlyOperationsNotCompleted"]);
                            int numberLinesPerPageTemplateDynamic = Convert.ToInt32(dt.Rows[0]["numberLinesPerPageTemplateDynamic"]);
                            // Start row for this page. A device seen for the first time is
                            // registered with 0.
                            int lastIndex = 0;
                            if (dicLastIndex.ContainsKey(device.IdDevice))
                            {
                                lastIndex = dicLastIndex[device.IdDevice];
                            }
                            else
                            {
                                dicLastIndex.Add(device.IdDevice, 0);
                            }

                            int countLinesCurrentPage = 0;

                            // currentLastIndex walks the rows. When the call ends, it becomes the
                            // start row stored for the next call.
                            int currentLastIndex = lastIndex;

                            // The stored start index refers to the order the query returns. If
                            // rows are added or removed between calls, the rows a page shows
                            // shift.
                            DataTable dtRegisters = _acTrack.Devs.GetFactoryRegisterVehicles();
                            if (dtRegisters != null && dtRegisters.Rows.Count > 0)
                            {
                                // When every row fits on one page, paging is dropped and rendering
                                // restarts at row 0. Example: 3 rows, a page size of 5 and a
                                // stored start of 2 begin again at row 0.
                                if (currentLastIndex > 0 && dtRegisters.Rows.Count <= numberLinesPerPageTemplateDynamic)
                                {
                                    currentLastIndex = 0; //reinicio de loop
                                }

                                // Rows with state 1 whose load time falls within the last two
                                // minutes take over the whole display. The filter compares
                                // loadTime with now minus two minutes, formatted as text.
                                DataRow[] rowsWithOperationInProgress = dtRegisters.Select("state = 1 AND loadTime > '" + DateTime.Now.AddMinutes(-2).ToString("yyyy-MM-dd HH:mm:ss") + "'");
                                if (rowsWithOperationInProgress != null && rowsWithOperationInProgress.Length > 0)
                                {
                                    // Every in-progress row is shown, with no page-size limit. The
                                    // stored start becomes 0, so normal paging resumes from the
                                    // top on a later call.
                                    currentLastIndex = 0; //reinicio de loop
                                    foreach (DataRow rowX in rowsWithOperationInProgress)
                                    {
                                        DateTime arriveTime = Convert.ToDateTime(rowX["arriveTime"]);
                                        DateTime loadTime = Convert.ToDateTime(rowX["loadTime"]);
                                        DateTime finishTime = Convert.ToDateTime(rowX["finishTime"]);
                                        int state = Convert.ToInt32(rowX["state"]);

                                        string stateString = "EM PREPARAÇÃO";
                                        string color = "Back_state3";
                                        TimeSpan timeWaiting = loadTime - arriveTime;
                                        TimeSpan timeLoad = DateTime.Now - loadTime;
                                        // The hh\:mm format prints only the hours component (0 to
                                        // 23) and the minutes, so whole days are dropped. Example:
                                        // 1 day 2 h 5 min prints as 02:05.
                                        string waitingTimeString = timeWaiting.ToString("hh\\:mm");
                                        string loadTimeString = timeLoad.ToString("hh\\:mm");
                                        // The corrected plate wins. The raw plate is used only
                                        // when the corrected one is empty.
                                        string plate = rowX["correctedPlate"].ToString();
                                        if (plate == "")
                                        {
                                            plate = rowX["plate"].ToString();
                                        }

                                        // Each row appends its own filled copy of templateDynamic,
                                        // in table order. $nDoc$ is the series code followed
                                        // directly by the document number.
                                        htmlTemplateDynamic += templateDynamic
                                            .Replace("$type$", rowX["operationType"].ToString())
                                            .Replace("$plate$", plate)
                                            .Replace("$arriveTime$", arriveTime.ToString("HH:mm"))
                                            .Replace("$state$", stateString)
                                            .Replace("$color$", color)
                                            .Replace("$weight$", rowX["weight"].ToString())
                                            .Replace("$loadTime$", loadTimeString)
                                            .Replace("$waitingTime$", waitingTimeString)
                                            .Replace("$operator$", rowX["operator"].ToString())
                                            .Replace("$place$", rowX["place"].ToString())
                                            .Replace("$entity$", rowX["Desc_Entidade"].ToString())
                                            .Replace("$nDoc$", rowX["Codigo_Serie"].ToString() +
                                                rowX["Numero_Doc"].ToString());
                                    }
                                }
                                else
                                {
                                    // Stays -1 until the loop wraps past the last row. After that
                                    // it holds the page's start row, so the loop stops before
                                    // showing that row a second time.
                                    int lastIndexOffset = -1;

                                    // Example with 10 displayable rows and 4 per page: calls start
                                    // at 0, 4 and 8. From 8 the page shows rows 8 and 9, wraps,
                                    // shows rows 0 and 1, and stores 2 as the next start.
                                    while (currentLastIndex < dtRegisters.Rows.Count)
                                    {
                                        if (lastIndexOffset != -1 && currentLastIndex == lastIndexOffset)
                                        {
                                            break; //significa que já está a mostrar novamente as primeiras linhas, ao levar um reset
                                        }

                                        DataRow rowX = dtRegisters.Rows[currentLastIndex];
                                        DateTime arriveTime = Convert.ToDateTime(rowX["arriveTime"]);
                                        DateTime loadTime = Convert.ToDateTime(rowX["loadTime"]);
                                        DateTime finishTime = Convert.ToDateTime(rowX["finishTime"]);
                                        int state = Convert.ToInt32(rowX["state"]);
                                        
                                        string stateString = "";
                                        string color = "";
                                        TimeSpan timeWaiting = new TimeSpan();
                                        TimeSpan timeLoad = new TimeSpan();
                                        bool skipRow = false;
                                        // States other than 0, 1, 2 and 5 are not skipped. They
                                        // render with empty state text, an empty colour and zero
                                        // times.
                                        switch (state)
                                        {
                                            case 0: //espera
                                                stateString = "EM ESPERA";
                                                color = "Back_state2";
                                                timeWaiting = DateTime.Now - arriveTime;
                                                break;
                                            case 1: //carga (percurso)
                                                if (loadTime > DateTime.Now.AddMinutes(-2)) //So mostra em preparação durante os primeiros minutos, porque podem ir à janela
                                                {
                                                    stateString = "EM PREPARAÇÃO";
                                                    color = "Back_state3";
                                                }
                                                else
                                                {
                                                    stateString = "EM CARGA";
                                                    color = "Back_state1";
                                                }
                                                // Waiting runs from arrival to load. Load time runs
                                                // from load until now.
                                                timeWaiting = loadTime - arriveTime;
                                                timeLoad = DateTime.Now - loadTime;
                                                break;
                                            case 2: //finalizado
                                                // Finished rows are hidden unless completed
                                                // operations are allowed and the finish was at most
                                                // one hour ago. Example: a row finished at 10:00
                                                // shows until 11:00 inclusive.
                                                skipRow = true;
                                                if (!onlyOperationsNotCompleted)
                                                {
                                                    if (finishTime.AddHours(1) >= DateTime.Now)
                                                    {
                                                        stateString = "FINALIZADO";
                                                        color = "Back_state0";
                                                        timeWaiting = loadTime - arriveTime;
                                                        timeLoad = finishTime - loadTime;
                                                        skipRow = false;
                                                    }

                                                }
                                                break;
                                            case 5: //chamado no balcão de carga
                                                // State 5 rows are always hidden from the display.
                                                skipRow = true;
                                                break;
                                        }

                                        if (!skipRow)
                                        {
                                            string waitingTimeString = timeWaiting.ToString("hh\\:mm");
                                            string loadTimeString = timeLoad.ToString("hh\\:mm");
                                            string plate = rowX["correctedPlate"].ToString();
                                            if (plate == "")
                                            {
                                                plate = rowX["plate"].ToString();
                                            }

                                            htmlTemplateDynamic += templateDynamic
                                                .Replace("$type$", rowX["operationType"].ToString())
                                                .Replace("$plate$", plate)
                                                .Replace("$arriveTime$", arriveTime.ToString("HH:mm"))
                                                .Replace("$state$", stateString)
                                                .Replace("$color$", color)
                                                .Replace("$weight$", rowX["weight"].ToString())
                                                .Replace("$loadTime$", loadTimeString)
                                                .Replace("$waitingTime$", waitingTimeString)
                                                .Replace("$operator$", rowX["operator"].ToString())
                                                .Replace("$place$", rowX["place"].ToString())
                                                .Replace("$entity$", rowX["Desc_Entidade"].ToString())
                                                .Replace("$nDoc$", rowX["Codigo_Serie"].ToString() +
                                                    rowX["Numero_Doc"].ToString());

                                            // Only rendered rows count toward the page. Skipped
                                            // rows move the index forward without using a line.
                                            countLinesCurrentPage++;
                                            if (countLinesCurrentPage == numberLinesPerPageTemplateDynamic)
                                            {
                                                // Moving past the row that filled the page makes the
                                                // next call start right after it.
                                                currentLastIndex++;
                                                break;
                                            }

                                            // Wrapping happens only when the page did not begin at
                                            // row 0 and the last row was rendered. Setting -1 lets
                                            // the increment below land on row 0. If the last row
                                            // is skipped, the loop ends without wrapping.
                                            if (lastIndex > 0 && currentLastIndex == dtRegisters.Rows.Count - 1)
                                            {
                                                //significa que o index atual está no fim, reiniciar contagem
                                                currentLastIndex = -1;
                                                lastIndexOffset = lastIndex;
                                            }
                                        }

                                        currentLastIndex++;
                                    }

                                    // Running off the end without filling a page stores 0, so the
                                    // next call starts from the top.
                                    if (currentLastIndex == dtRegisters.Rows.Count)
                                    {
                                        currentLastIndex = 0;
                                    }
                                }
                                
                            }

                            

                            // Stored before the post, so the rotation moves on even when the post
                            // below fails.
                            dicLastIndex[device.IdDevice] = currentLastIndex;

                            // All generated rows replace $dynamic$ in the static template. When
                            // there are no rows, the placeholder is simply removed.
                            htmlTemplateStatic = htmlTemplateStatic.Replace("$dynamic$", htmlTemplateDynamic);

                            using (WebClient client = new WebClient())
                            {
                                var reqparm = new System.Collections.Specialized.NameValueCollection();
                                reqparm.Add("text", htmlTemplateStatic);
                                reqparm.Add("description", dt.Rows[0]["descriptionOfHtml"].ToString());
                                // UploadValues sends the two fields form-encoded. The reply is
                                // only logged, never checked.
                                byte[] responsebytes = client.UploadValues(uri, "POST", reqparm);
                                resultPost = Encoding.UTF8.GetString(responsebytes);
                                AccessUtils.AccessUtils.Log.Debug("result: " + resultPost);
                            }
                        }catch(Exception ex)
                        {
                            // Template and post errors are logged here and not rethrown.
                            AccessUtils.AccessUtils.Log.Error(ex.Message, ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the inner block, such as in the device lookup, the
                // last-communication update or the device query. Only the exception is logged,
                // with an empty message.
                AccessUtils.AccessUtils.Log.Error("", ex);
            }

        }

        /// <summary>
        /// Returns false when the id is unknown or the device stays disconnected after one connect
        /// attempt. Returns true when the device is disabled or the sync ran. The results of single
        /// deletes and sends never change the return value.
        /// </summary>
        public bool ProcessReserves(string idDevices)
        {
            // verify input parameters
            if (!_deviceList.ContainsKey(idDevices))
                // return
                return false;

            DeviceConnection device = (DeviceConnection)_deviceList[idDevices];

            if (device.Enable)
            {
                if (!device.Connected)
                {
                    AccessUtils.AccessUtils.Log.Debug("Device not connected, try to connect to process reserves: " + device.Name);

                    // One connect attempt. The Connected check below decides whether any work
                    // happens.
                    device.ConnectEthernet();
                }

                if (device.Connected)
                {
                    UpdateDeviceLastCommunication(idDevices);

                    // One timestamp is used for both reserve queries, so removal and sending judge
                    // the same instant.
                    DateTime dtNow = DateTime.Now;

                    DataTable dtVisitorsOutFromReserves = _acTrack.Devs.GetVisitorsInDevice(device.IdDevice, 0);

                    if(dtVisitorsOutFromReserves != null)
                    {
                        foreach(DataRow row in dtVisitorsOutFromReserves.Rows)
                        {
                            string idVisitor = row["idVisitors"].ToString();
                            DataTable dtReserves = _acTrack.Spaces.GetReservesByVisitorAndDateAndDevice(idVisitor, dtNow, device.IdDevice);
                            // A visitor with no reserve for now on this device is removed from the
                            // device by its number. The error message from DeleteUsers is
                            // discarded.
                            if(dtReserves == null || dtReserves.Rows.Count == 0)
                            {
                                AccessUtils.AccessUtils.Log.Info("delete visitor reserve, number: " + row["number"].ToString());

                                DeleteUsers(device.IdDevice, Convert.ToInt32(row["number"]), out string errorMessage);
                                Thread.Sleep(100);
                            }
                        }
                    }

                    // Runs after all removals. Each reserve valid now is sent with its own time
                    // zone id, while the other SetVisitorDevice arguments are the same for every
                    // reserve.
                    DataTable dtReserve = _acTrack.Spaces.GetReservesByDeviceAndDate(dtNow, device.IdDevice);

                    if (dtReserve != null && dtReserve.Rows.Count > 0)
                    {
                        for (int i = 0; i < dtReserve.Rows.Count; i++)
                        {
                            int carNumber = Convert.ToInt32(dtReserve.Rows[i]["number"]);

                            bool res = SetVisitorDevice(idDevices, carNumber, true, true, true, true, true, 0,
                                15, true, true, dtReserve.Rows[i]["idTimeZones"].ToString());

                            AccessUtils.AccessUtils.Log.Info("result of send visitor " + carNumber + ": " + res);

                            Thread.Sleep(100);
                        }
                    }

                    // Called after all deletions and sends, and only when the device is connected.
                    SendInbioInformation(device.IdDevice);
                    

                    return true;
                }
            }
            else
            {
                AccessUtils.AccessUtils.Log.Info("device not enabled " + device.Name);
                // A disabled device counts as handled and returns true without any contact with
                // the device.
                return true;
            }

            return false;
        }

        #endregion


        #region LPR Reader

        /// <summary>
        /// Only LPRACCESS devices are acted on; other types, unknown ids and exceptions return
        /// false. For an LPR device the result is true when nothing needed to change, or doPost's
        /// result when a request was sent.
        /// </summary>
        public bool CheckDevicesOpenTimeZones(string idDevices, string idTimeZones, int relay)
        {
            try
            {
                idDevices = idDevices.ToLower();

                // check the device
                DeviceConnection deviceConnection = (DeviceConnection)_deviceList[idDevices];

                if (deviceConnection == null)
                    return false;

                if (deviceConnection.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.LPRACCESS)
                {
                    // The AccessTimeZone object from _acTrack is loaded with idTimeZones before
                    // its schedules are converted into a table of day block collections.
                    AccessLogic.AccessEntities.AccessTimeZone accessTimeZone = _acTrack.AccessTimeZone;
                    accessTimeZone.LoadAccessTimeZone(idTimeZones);
                    Hashtable hashSchedules = accessTimeZone.ConvertSchedulesCollection();

                    DayOfWeek dayNow = DateTime.Now.DayOfWeek;

                    bool onlyUnlock = false;


                    // Holidays are reloaded on every call. When today is in the holiday list, the
                    // blocks under key 7 replace the weekday schedule.
                    _acTrack.Holidays.LoadAllHolidays();
                    if (_acTrack.Holidays.AllHolidays.ContainsKey(DateTime.Now.Date))
                    {
                        // If there is no entry under key 7, the Count access throws and the catch
                        // below returns false.
                        AccessUtils.DayScheduleBlockCollection dayScheduleBlockCollection = (AccessUtils.DayScheduleBlockCollection)hashSchedules[7];
                        AccessUtils.DayScheduleBlock dayScheduleBlock = new AccessUtils.DayScheduleBlock();

                        for (int j = 0; j < dayScheduleBlockCollection.Count; j++)
                        {
                            dayScheduleBlock = dayScheduleBlockCollection[j];

                            // Block times are set on today's date with seconds at zero and
                            // compared strictly. For an 08:00 to 18:00 block, 08:00:00 and
                            // 18:00:00 are outside and 08:00:01 is inside.
                            DateTime startTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day,
                                dayScheduleBlock.StartHour.Hour, dayScheduleBlock.StartHour.Minute, 0);
                            DateTime endTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day,
                                dayScheduleBlock.StopHour.Hour, dayScheduleBlock.StopHour.Minute, 0);

                            if (DateTime.Now > startTime && DateTime.Now < endTime)
                            {
                                onlyUnlock = true;

                                break;
                            }
                        }

                    }
                    else
                    {
                        // Only the entry for today's weekday is checked. With no entry for today,
                        // onlyUnlock stays false.
                        foreach (DayOfWeek actualHashSchedule in hashSchedules.Keys)
                        {
                            if (dayNow == actualHashSchedule)
                            {
                                AccessUtils.DayScheduleBlockCollection dayScheduleBlockCollection = (AccessUtils.DayScheduleBlockCollection)hashSchedules[actualHashSchedule];
                                AccessUtils.DayScheduleBlock dayScheduleBlock = new AccessUtils.DayScheduleBlock();

                                for (int j = 0; j < dayScheduleBlockCollection.Count; j++)
                                {
                                    dayScheduleBlock = dayScheduleBlockCollection[j];

                                    DateTime startTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day,
                                        dayScheduleBlock.StartHour.Hour, dayScheduleBlock.StartHour.Minute, 0);
                                    DateTime endTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day,
                                        dayScheduleBlock.StopHour.Hour, dayScheduleBlock.StopHour.Minute, 0);

                                    if (DateTime.Now > startTime && DateTime.Now < endTime)
                                    {
                                        onlyUnlock = true;

                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // True means CheckStatus found the relay's status digit set to 1. Network
                    // errors also read as false.
                    bool lockStatus = CheckStatus(relay, deviceConnection.Ip, deviceConnection.Port.ToString(), deviceConnection.CommunicationLogin, deviceConnection.CommunicationPassword);

                    // The relay is driven only when its reported state differs from the schedule.
                    // Both mismatches call doPost with the same arguments, and the two matching
                    // cases return true without a request.
                    if (lockStatus == true && onlyUnlock == true)
                    {
                        // do nothing
                    }

                    else if (lockStatus == true && onlyUnlock == false)
                    {
                        return doPost(relay, deviceConnection.Ip, deviceConnection.Port.ToString(), deviceConnection.CommunicationLogin, deviceConnection.CommunicationPassword, false);
                    }

                    else if (lockStatus == false && onlyUnlock == true)
                    {
                        return doPost(relay, deviceConnection.Ip, deviceConnection.Port.ToString(), deviceConnection.CommunicationLogin, deviceConnection.CommunicationPassword, false);
                    }

                    else if (lockStatus == false && onlyUnlock == false)
                    {
                        //do nothing
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error LprScreenShot: " + ex.Message, ex);
            }
            return false;
        }

        /// <summary>
        /// Reads relays.cgi with the device's login and reports whether the given relay's status
        /// digit is 1. Any failure, a short reply or a door number other than 1 or 2 gives false.
        /// </summary>
        private bool CheckStatus(int doorNumber, string ip, string port, string communicationLogin, string communicationPassword)
        {
            try
            {
                string uri = "http" + "://" + ip + ":" + port + "/relays.cgi";

                System.Net.WebRequest req = System.Net.WebRequest.Create(uri);

                req.Credentials = new NetworkCredential(communicationLogin, communicationPassword);

                // POST with an empty body. The credentials are used when the device asks for HTTP
                // authentication.
                req.Method = "POST";
                req.ContentType = "";
                req.ContentLength = 0;
                System.IO.Stream responseStream = req.GetResponse().GetResponseStream();
                // The timeout is set after GetResponse, so it limits only the body read, not the
                // connection or the wait for headers.
                responseStream.ReadTimeout = 1000;
                System.IO.StreamReader readStream = new System.IO.StreamReader(responseStream, Encoding.UTF8);
                String val = readStream.ReadToEnd();
                responseStream.Close();

                char[] chkstatus = new char[11];

                // Slides an 11-character window over the reply. A reply shorter than 11 characters
                // skips the loop and returns false.
                for (int i = 0; i <= val.Length - 11; i++)
                {
                    for (int j = 0; j < 11; j++)
                    {
                        chkstatus[j] = val[i + j];
                    }
                    bool startCheck = false;

                    // A match needs only the first six characters to be Status. Offsets 8 and 10
                    // then hold the digits for relays 1 and 2, so a window like Status: 1,0 would
                    // report relay 1 open and relay 2 closed.
                    if (chkstatus[0] == 'S' && chkstatus[1] == 't' && chkstatus[2] == 'a' && chkstatus[3] == 't' && chkstatus[4] == 'u' && chkstatus[5] == 's')
                    {
                        startCheck = true; // start of relay status
                    }

                    if (startCheck == true)
                    {
                        if (doorNumber == 1)
                        {
                            if (chkstatus[8] == '1')
                            {
                                return true; // lock open
                            }
                        }
                        else if (doorNumber == 2)
                        {
                            if (chkstatus[10] == '1')
                            {
                                return true; //lock open
                            }
                        }
                        // Only the first Status window is read. If its digit is not 1, the search
                        // ends and false is returned.
                        break;
                    }

                }

                return false; // lock close or no info.
            }
            catch
            {
                return false; //lock close or no info.
            }

        }

        #endregion


        #endregion


    }
}
