/*
 * Extends DeviceManager with work on single terminal connections looked up by device id:
 * connecting and disconnecting, setting the clock and access periods, clearing logs, opening
 * relays, pushing timezone and per-employee schedule data, importing stored log records into the
 * database, and recording an employee movement as granted or denied. Connections come from two
 * shared collections: _deviceList for connect, clock, log and relay operations, and
 * _acTrack.Devs.AllDevices for schedule operations. Most device calls first check Connected and
 * call UpdateDeviceLastCommunication, and several return a fixed result at once for terminals
 * flagged IsAdms. Schedule uploads run between EnableDevice(false) and EnableDevice(true), and the
 * log import pauses real-time reads while it runs.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

using AccessLogic;
using AccessLogic.AccessCore;
using AccessLogic.AccessEntities;
using AccessLogic.AccessDevices;
using TCP_Messages.ServerToClientMessages;

using AccessUtils;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted literal, both in
        /// DataTable.Select filter expressions and in the SQL text built for the movement import;
        /// e.g. ab'c becomes ab''c. A null value yields an empty string rather than throwing.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? String.Empty : value.Replace("'", "''");
        }

        /// <summary>
        /// Classifies one reader event as granted or denied and builds the matching movement on
        /// objEmp.EmpMoviments. For an identified employee it also writes a log entry, then the
        /// movement carrying the device's or door's time-track and access flags. enrollNumber is
        /// the number read from the device, and doorID is the door number used to find per-door
        /// configuration.
        /// </summary>
        private void RegisterEmployeeMoviment(Employees objEmp, int enrollNumber, DateTime movimentDate,
                                              string idDevice, Doors accessDoor, int verifyMethod, int doorID, int eventType, string workCode)
        {
            AccessUtils.AccessUtils.Log.Debug("RegisterEmployeeMoviment");

            // Clears any movement left on the shared Employees object by an earlier event before
            // this one is built.
            objEmp.EmpMoviments = new EmployeeMoviments();

            // These are only defaults. Every branch that later uses movimentType and
            // movimentInfoString overwrites both first.
            String movimentType = Oids.oidMovimentsTypeAccessGranted;

            String movimentInfoString = Moviments.GetMovInfoString(Moviments.MovInfoString.OPEN);

            // LoadEmployeeData fills objEmp from the enroll number. When it fails, the event is
            // kept as a denied movement with the identification-failed info string, under the
            // fixed identifier literal instead of an employee id, with the time-track flag false
            // and the access flag true.
            if (!objEmp.LoadEmployeeData(enrollNumber))
            {
                objEmp.EmpMoviments = new EmployeeMoviments("2f890c23-f934-4b95-ad6d-8a7cbda52b22",
                    movimentDate.Day, movimentDate.Month, movimentDate.Year, movimentDate, Oids.oidMovimentsTypeAccessDenied,
                    idDevice, String.Empty, false,
                    Moviments.GetMovInfoString(Moviments.MovInfoString.EMPLOYEE_IDENTIFY_FAILED), accessDoor,
                    accessDoor.DoorMovimentType, doorID, false, true, eventType, workCode);

                AccessUtils.AccessUtils.Log.Warn("HasEmployeeAccess : Employee nr " + enrollNumber + " is not identify :" + idDevice + ", idDoor : " + accessDoor.IdDoor);

            }
            else
            {
                // With a door MovimentType of "-1", the outcome depends on the employee's
                // HasAccess flag and on the device schedule. Any other value fixes the outcome for
                // the door whatever the employee's flags are.
                if (accessDoor.MovimentType == "-1")
                {
                    DevicesSchedules doorSchedule = new DevicesSchedules();
                    // IsMovementInSchedule replaces doorSchedule through the out parameter. The
                    // interval text appended below therefore comes from the object it returns, not
                    // from the instance created on the line above.
                    bool scheduleInOK = doorSchedule.IsMovementInSchedule(idDevice, movimentDate, out doorSchedule);

                    // Both conditions must hold. E.g. an employee with access who swipes outside
                    // the schedule is denied with OUT_SCHEDULE, while a missing access flag is
                    // checked first and gives NO_WAY even inside the schedule.
                    if (objEmp.HasAccess && scheduleInOK)
                    {
                        movimentType = Oids.oidMovimentsTypeAccessGranted;
                        movimentInfoString = Moviments.GetMovInfoString(Moviments.MovInfoString.IN_SCHEDULE) + doorSchedule.GetStringHourInterval();
                    }
                    else
                    {
                        movimentType = Oids.oidMovimentsTypeAccessDenied;
                        if (!objEmp.HasAccess)
                        {
                            movimentInfoString = Moviments.GetMovInfoString(Moviments.MovInfoString.NO_WAY);
                        }
                        else if (!scheduleInOK)
                        {
                            movimentInfoString = Moviments.GetMovInfoString(Moviments.MovInfoString.OUT_SCHEDULE);
                        }
                    }
                }
                else
                {
                    // For a fixed-outcome door, only the granted oid opens. Any other value except
                    // "-1", including unknown ones, is treated as denied with NO_WAY.
                    if (accessDoor.MovimentType == Oids.oidMovimentsTypeAccessGranted)
                    {
                        movimentType = Oids.oidMovimentsTypeAccessGranted;
                        movimentInfoString = Moviments.GetMovInfoString(Moviments.MovInfoString.OPEN);
                    }
                    else
                    {
                        movimentType = Oids.oidMovimentsTypeAccessDenied;
                        movimentInfoString = Moviments.GetMovInfoString(Moviments.MovInfoString.NO_WAY);
                    }
                }
                // The raw log entry is written for both granted and denied outcomes, before the
                // device flags are resolved.
                objEmp.EmpMoviments.AddMovimentsLogs(objEmp.IdEmployees, movimentDate, movimentDate.Day, movimentDate.Month, movimentDate.Year, verifyMethod, idDevice,accessDoor.IdDoor,accessDoor.DoorMovimentType.ToString());

                // These defaults apply when the device row or its configuration is missing or
                // unreadable: the event is not time-track but is an access event.
                bool is_timeTrack = false, isAccessDevice = true;
                // Looks up the device's row in the cached devices table. The id is escaped because
                // it is embedded in a filter expression.
                DataRow[] rows = _acTrack.Devs.DtDevices.Select("idDevices = '" + EscapeSqlLiteral(idDevice) + "'");
                if (rows != null && rows.Length > 0)
                {
                    // For the two device type oids compared here, the flags come from the
                    // configuration rows whose doorNumber equals doorID, not from the device row.
                    if (rows[0]["type"].ToString() == Oids.oidDevicesTypeZKInbio || rows[0]["type"].ToString() == Oids.oidDevicesTypeZKC3)
                    {
                        Devices objDevices = new Devices();
                        DataTable inbioConfigurations = objDevices.getDevicesInbioConfigurations(idDevice);
                        if (inbioConfigurations != null && inbioConfigurations.Rows.Count > 0)
                        {
                            for (int i = 0; i < inbioConfigurations.Rows.Count; i++)
                            {
                                // Only the values 0 and 1 change a flag; any other value keeps the
                                // previous one. If several rows share the doorNumber the last one
                                // wins, and if none matches the defaults stay.
                                if (doorID == Convert.ToInt32(inbioConfigurations.Rows[i]["doorNumber"]))
                                {
                                    int configTimeDoor = Convert.ToInt32(inbioConfigurations.Rows[i]["isTimeDoor"]);
                                    int configIsAccessDoor = Convert.ToInt32(inbioConfigurations.Rows[i]["isAccessDoor"]);
                                    if (configTimeDoor == 0) is_timeTrack = false;
                                    else if (configTimeDoor == 1) is_timeTrack = true;

                                    if (configIsAccessDoor == 0) isAccessDevice = false;
                                    else if (configIsAccessDoor == 1) isAccessDevice = true;
                                }
                            }
                        }
                        else
                        {
                            // With no configuration rows, the device-level columns are used
                            // instead. A null or unconvertible value throws inside the empty catch
                            // and the default is kept.
                            try { isAccessDevice = Convert.ToBoolean(rows[0]["isAccessDevice"]); }
                            catch { }
                            try { is_timeTrack = Convert.ToBoolean(rows[0]["isTimeDevice"]); }
                            catch { }
                        }
                    }
                    else
                    {
                        // All other device types use the device-level columns, with the same
                        // keep-the-default handling of unconvertible values.
                        try { isAccessDevice = Convert.ToBoolean(rows[0]["isAccessDevice"]); }
                        catch { }
                        try { is_timeTrack = Convert.ToBoolean(rows[0]["isTimeDevice"]); }
                        catch { }
                    }
                }

                // Replaces the object used for AddMovimentsLogs with the final movement, which
                // carries the decision, the info string and the resolved flags. AddMoveDB then
                // persists it.
                objEmp.EmpMoviments = new EmployeeMoviments(objEmp.IdEmployees,
                    movimentDate.Day, movimentDate.Month, movimentDate.Year, movimentDate, movimentType,
                    idDevice, String.Empty, false, movimentInfoString, accessDoor,
                    accessDoor.DoorMovimentType, doorID, is_timeTrack, isAccessDevice, eventType, workCode);
                objEmp.EmpMoviments.AddMoveDB();


                AccessUtils.AccessUtils.Log.Info("HasEmployeeAccess : Employee nr " + enrollNumber + " is not in door of device :" + idDevice + ", idDoor : " + accessDoor.IdDoor);
            }
        }

        /// <summary>
        /// Calls Disconnect on every entry in _deviceList without checking Connected or IsAdms, and
        /// ignores the results.
        /// </summary>
        public void DisconnectAllDevices()
        {
            foreach (DeviceConnections.DeviceConnection dc in _deviceList.Values)
            {
                dc.Disconnect();
            }
        }

        /// <summary>
        /// Connects one terminal from _deviceList and returns a user-facing status message instead
        /// of throwing. When sendMessage is true, a failed or already-connected result is also
        /// broadcast to TCP clients as a StatusDevice_SC message.
        /// </summary>
        public string ConnectDevice(string idDevice, bool sendMessage)
        {
            // Ids not present in _deviceList are logged and reported with the not-found message.
            if (_deviceList.ContainsKey(idDevice))
            {
                DeviceConnections.DeviceConnection dc = (DeviceConnections.DeviceConnection)_deviceList[idDevice];

                // Terminals in ADMS mode are not connected from here; the method returns a message
                // at once.
                if (dc.IsAdms)
                {
                    return "Terminal em modo ADMS";
                }
                else if (dc != null)
                {
                    if (!dc.Connected)
                    {
                        bool retval = false;
                        
                        // Every type except the one compared here goes through InitSDK and
                        // ConnectEthernet. That one type uses ConnectCOM and gets
                        // StartRealTimeReads after a successful connect, whereas the Ethernet path
                        // starts no reads here.
                        if (!(dc.DeviceType == DeviceConnections.DeviceConnection.DevicesType.Rosslare))
                        {
                            dc.InitSDK();
                            retval = dc.ConnectEthernet();
                        }
                        else
                        {
                            retval = dc.ConnectCOM();
                            if (retval)
                            {
                                dc.StartRealTimeReads();
                            }
                        }

                        // A successful connect is not broadcast. Only
                        // UpdateDeviceLastCommunication runs before the success message is
                        // returned.
                        if (!retval)
                        {
                            if (sendMessage)
                            {
                                StatusDevice_SC sdsc = new StatusDevice_SC(dc.IdDevice, false);
                                broadcastTCPMessage(sdsc.GetByteListFromObject());
                            }
                            return "Erro na conexão ao terminal";
                        }
                        else
                        {
                            UpdateDeviceLastCommunication(idDevice);
                            return "Terminal conectado com sucesso";
                        }
                    }
                    else
                    {
                        // An already open connection is broadcast as a true status, the same as a
                        // working terminal.
                        if (sendMessage)
                        {
                            StatusDevice_SC sdsc = new StatusDevice_SC(dc.IdDevice, true);
                            broadcastTCPMessage(sdsc.GetByteListFromObject());
                        }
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

        /// <summary>
        /// Sends three access periods, each a start/stop pair, to a connected terminal. Otherwise
        /// it only logs an error, so the caller gets no failure signal.
        /// </summary>
        public void SetAccessTime(String idDevice, DateTime startTime1, DateTime stopTime1, DateTime startTime2, DateTime stopTime2, DateTime startTime3, DateTime stopTime3)
        {
            DeviceConnections.DeviceConnection dc = (DeviceConnections.DeviceConnection)_deviceList[idDevice];

            if (dc != null && dc.Connected)
            {
                UpdateDeviceLastCommunication(idDevice);
                dc.SetAccessPeriodOfTime(startTime1, stopTime1, startTime2, stopTime2, startTime3, stopTime3);
            }
            else
            {
                AccessUtils.AccessUtils.Log.Error("Device Manager - > Error Setting access time for device id : " + idDevice);
            }
        }

        /// <summary>
        /// Sets the terminal clock. ADMS terminals return true without any device call. When the
        /// lookup gives null or the terminal is disconnected, it logs and returns false; otherwise
        /// it returns the result of dc.SetDeviceTime.
        /// </summary>
        public bool SetDeviceTime(String idDevice)
        {
            bool retval = false;

            DeviceConnections.DeviceConnection dc = (DeviceConnections.DeviceConnection)_deviceList[idDevice];
            if(dc != null && dc.IsAdms) {
                return true;
            }

            if (dc != null && dc.Connected)
            {
                UpdateDeviceLastCommunication(idDevice);
                retval = dc.SetDeviceTime(99);
            }
            else
            {
                AccessUtils.AccessUtils.Log.Error("Device Manager - > Error Setting the device time in device : " + idDevice);
            }

            return retval;
        }

        /// <summary>
        /// Clears the terminal's stored log. message stays empty on success and holds the failure
        /// text otherwise. ClearLog gets false and the current time for both dates, the same call
        /// used after the movement import.
        /// </summary>
        public bool DelLog(String idDevice, out String message)
        {
            message = "";
            bool retval = false;

            DeviceConnections.DeviceConnection dc = (DeviceConnections.DeviceConnection)_deviceList[idDevice];
            if (dc != null && dc.Connected)
            {
                UpdateDeviceLastCommunication(idDevice);

                retval = dc.ClearLog(false, DateTime.Now, DateTime.Now);

                if (!retval)
                {
                    message = "Erro ao eliminar movimentos";
                }
            }
            else
            {
                AccessUtils.AccessUtils.Log.Error("Device Manager - > Error deleting the log in device : " + idDevice);
                message = "O terminal não se encontra conectado";
            }

            return retval;
        }

        /// <summary>
        /// Uploads timezone idTimezone to one terminal from AllDevices and, only if SetTZInfo
        /// succeeds, stores the device-timezone association. Returns true when nothing had to be
        /// sent (not a timezone device, or disabled) and false when an enabled terminal is
        /// disconnected or SetTZInfo fails.
        /// </summary>
        public bool SetSchedule(String idDevice, String idTimezone)
        {
            bool retval = true;
            AccessTimeZone objATZ = new AccessTimeZone();
            objATZ.LoadAccessTimeZone(idTimezone);
            // The timezone is loaded and converted before the device checks, so this work happens
            // even when nothing is sent.
            Hashtable schedules = objATZ.ConvertSchedulesCollection();
            DeviceConnections.DeviceConnection dc = (DeviceConnections.DeviceConnection)_acTrack.Devs.AllDevices[idDevice];

            if (_acTrack.Devs.IsTimeZoneDevice(dc))
            {
                // An enabled but disconnected terminal counts as a failure; a disabled one is
                // skipped and counts as success.
                if (dc.Enable && !dc.Connected) retval = false;

                if (dc.Enable && dc.Connected)
                {
                    UpdateDeviceLastCommunication(idDevice);

                    // InitSDK runs for every type outside the nine listed in the inequality chain,
                    // and also for the single type named after ||. The nine listed types skip it.
                    if (!(dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Suprema &&
                        dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Suprema_C3 &&
                        dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.VIRDI_Suprema &&
                        dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.VIRDI_Suprema_C3 &&
                        dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi_Thermal &&
                        dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi_Thermal_C3 &&
                        dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.VIRDI_Universal &&
                        dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi &&
                        dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi_C3) ||
                        dc.TimeTrackDeviceType == DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi_Universal)
                    {
                        dc.InitSDK();
                    }

                    // The terminal is disabled for the upload and re-enabled afterwards, whether
                    // or not SetTZInfo succeeded.
                    dc.EnableDevice(false);

                    if (!dc.SetTZInfo(objATZ.NumberTimeZones, schedules))
                    {
                        retval = false;
                    }
                    else
                    {
                        // The association is saved only after a successful device write, so the
                        // database is not linked to a timezone the terminal rejected.
                        Devices objDevs = new Devices();
                        objDevs.AssociateDeviceTimeZone(dc.IdDevice, objATZ.IdTimeZones);
                    }

                    dc.EnableDevice(true);
                }
            }
            return retval;
        }

        /// <summary>
        /// Pushes one employee's schedule to one terminal from AllDevices, as either the full user
        /// record or just the timezone list, depending on device type. Returns true when the device
        /// is unknown, is not a timezone device or is disabled, and false when it is disconnected
        /// or the device call fails.
        /// </summary>
        private bool SetUserScheduleInDevice(String idTimezone, String idEmployee, String idDevice)
        {
            ArrayList userSchedules = new ArrayList();
            DeviceRestrictTimezone objDevRestrictTz = new DeviceRestrictTimezone();
            Visitors objVis = new Visitors();
            AccessTimeZone objATZ = new AccessTimeZone();
            bool retval = true;

            if (_acTrack.Devs.AllDevices.ContainsKey(idDevice))
            {
                DeviceConnections.DeviceConnection dc = (DeviceConnections.DeviceConnection)_acTrack.Devs.AllDevices[idDevice];
                if (_acTrack.Devs.IsTimeZoneDevice(dc))
                {
                    if (dc.Enable)
                    {
                        userSchedules.Clear();

                        // A device restriction overrides the requested timezone. When
                        // GetFirstDeviceRestrictTimezone returns anything other than the three
                        // literals compared below, that timezone's number is sent instead of the
                        // one for idTimezone.
                        String idDevRestTZ = objDevRestrictTz.GetFirstDeviceRestrictTimezone(dc.IdDevice);

                        if (idDevRestTZ != "0" && idDevRestTZ != "-1" && idDevRestTZ != "00000000-0000-0000-0000-000000000000")
                        {
                           objATZ.LoadAccessTimeZone(idDevRestTZ);
                           userSchedules.Add(objATZ.NumberTimeZones);
                        }
                        else
                        {
                            objATZ.LoadAccessTimeZone(idTimezone);
                            userSchedules.Add(objATZ.NumberTimeZones);
                        }

                        if (!(dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Suprema &&
                            dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Suprema_C3 &&
                            dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.VIRDI_Suprema &&
                            dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.VIRDI_Suprema_C3 &&
                            dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi_Thermal &&
                            dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi_Thermal_C3 &&
                            dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.VIRDI_Universal &&
                            dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi &&
                            dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi_C3) ||
                            dc.TimeTrackDeviceType == DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi_Universal)
                        {
                            // Uses the same InitSDK type selection as SetSchedule. Here it runs
                            // before the Connected check, so disconnected terminals reach it too.
                            dc.InitSDK();
                        }

                        if (!dc.Connected) retval = false;

                        if (dc.Connected)
                        {
                            // The terminal stays disabled while the user data is written and is
                            // re-enabled below.
                            dc.EnableDevice(false);
                            Employees objEmp = new Employees();

                            // Expects GetEmployee to return at least one row. The first row
                            // supplies number, name, password and the flags.
                            DataTable dt = objEmp.GetEmployee(idEmployee, false);
                            int enrollNumber = Convert.ToInt32(dt.Rows[0]["number"]);
                            string name = dt.Rows[0]["name"].ToString();
                            string pass = dt.Rows[0]["password"].ToString();
                            int privlege = 0;
                            uint enrollNumberCard = 0;
                            int cardConstumerID = 0;
                            bool enable = Convert.ToBoolean(dt.Rows[0]["enable"]);
                            bool hasAccess = Convert.ToBoolean(dt.Rows[0]["hasAccess"]);

                            // The full user record (card, fingerprints, password, schedule) goes
                            // to every type outside the ten listed and to the one type named after
                            // ||. The ten listed types get only the timezone list through
                            // SetUserTZ.
                            if (!(dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Suprema &&
                                dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Suprema_C3 &&
                                dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.VIRDI_Suprema &&
                                dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.VIRDI_Suprema_C3 &&
                                dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi_Thermal &&
                                dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi_Thermal_C3 &&
                                dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.VIRDI_Universal &&
                                dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi &&
                                dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi_C3 &&
                                dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi_Universal) ||
                                dc.TimeTrackDeviceType == DeviceConnections.DeviceConnection.TimeTrackDevicesType.Suprema_BioStation)
                            {

                                Cards objCards = new Cards();
                                DataTable dtCardRFID = objCards.GetEmployeeRFID_Card(idEmployee);
                                // The card number and custom ID are read from the first card row,
                                // and only when HasEmployeeActiveCard reports an active card;
                                // otherwise both stay 0.
                                if (dtCardRFID != null && dtCardRFID.Rows.Count > 0)
                                {
                                    bool hasCard = AccessUtils.AccessUtils.HasEmployeeActiveCard(dtCardRFID);

                                    if (hasCard)
                                    {
                                        enrollNumberCard = Convert.ToUInt32(dtCardRFID.Rows[0]["number"]);
                                        cardConstumerID = Convert.ToInt32(dtCardRFID.Rows[0]["customID"]);
                                    }
                                }

                                FingerPrints objFp = new FingerPrints();
                                DataTable fingerPrintsTable = objFp.GetEmployeeFingerPrint(idEmployee);

                                // A null fingerprint table is replaced by an empty one, so
                                // GetFilteredFingerPrintsList always receives a table.
                                if (fingerPrintsTable == null) fingerPrintsTable = new DataTable();
                                ArrayList toAdd = objFp.GetFilteredFingerPrintsList(fingerPrintsTable, dc.DeviceType, idEmployee);
                                // A password that is empty or not an integer makes Convert.ToInt32
                                // throw, and the value stays -1.
                                int password = -1;
                                try
                                {
                                    password = Convert.ToInt32(pass);
                                }
                                catch { }

                                // When the InemConverter parameter is on, non-visitor enroll
                                // numbers are converted to device numbering. IsVisitor checks the
                                // original number, and visitors keep it.
                                if (_acTrack.Param.InemConverter && !objVis.IsVisitor(enrollNumber))
                                {
                                    enrollNumber = CommonMethods.ConvertInemToDeviceNumber(enrollNumber);
                                }

                                // Only the first schedule entry is sent, and a value of 1 is sent
                                // as 255; e.g. timezone number 1 goes out as 255 while 2 stays 2.
                                int fingerSize = 768;
                                int schedule = (int)userSchedules[0];
                                if (schedule == 1) schedule = 255;
                                // privlege stays 0, and the last argument is an empty byte array.
                                retval = dc.SetCompleteUserInfo(enrollNumber, name, password, hasAccess,
                                                                privlege, enrollNumberCard, toAdd.Count,
                                                                FingerprintsToBytes(toAdd, fingerSize),
                                                                cardConstumerID, schedule, new Byte[0]);
                            }
                            else
                            {

                                if (_acTrack.Param.InemConverter && !objVis.IsVisitor(enrollNumber))
                                {
                                    enrollNumber = CommonMethods.ConvertInemToDeviceNumber(enrollNumber);
                                }

                                // Here userSchedules holds a single timezone number.
                                retval = dc.SetUserTZ(enrollNumber, userSchedules);
                            }

                            dc.EnableDevice(true);
                        }
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Pushes one employee's schedule to every enabled timezone terminal in AllDevices. Returns
        /// the ids where it could not be applied, because the terminal was disconnected or a device
        /// call returned false. Skipped devices (not timezone devices, or disabled) are not listed.
        /// </summary>
        public List<String> SetUserSchedule(String idTimezone, String idEmployee)
        {
            List<String> notPresentDevices = new List<string>();

            Visitors objVis = new Visitors();
            DeviceRestrictTimezone objDevRestrictTz = new DeviceRestrictTimezone();
            ArrayList userSchedules = new ArrayList();
            AccessTimeZone objATZ = new AccessTimeZone();

            // The requested timezone is loaded once for all devices. Device restrictions load into
            // their own AccessTimeZone below, so this object keeps the same value across
            // iterations.
            objATZ.LoadAccessTimeZone(idTimezone);
            foreach (string idDevice in _acTrack.Devs.AllDevices.Keys)
            {
                // Reset for each device so that one failure does not mark later devices.
                bool retval = true;
                DeviceConnections.DeviceConnection dc = (DeviceConnections.DeviceConnection)_acTrack.Devs.AllDevices[idDevice];

                if (_acTrack.Devs.IsTimeZoneDevice(dc))
                {
                    if (dc.Enable)
                    {
                        // The list is shared across iterations and must be cleared before this
                        // device's entries are added.
                        userSchedules.Clear();

                        String idDevRestTZ = objDevRestrictTz.GetFirstDeviceRestrictTimezone(dc.IdDevice);

                        if (idDevRestTZ != "0" && idDevRestTZ != "-1" && idDevRestTZ != "00000000-0000-0000-0000-000000000000")
                        {
                            AccessTimeZone objDevRestATZ = new AccessTimeZone();
                            objDevRestATZ.LoadAccessTimeZone(idDevRestTZ);
                            userSchedules.Add(objDevRestATZ.NumberTimeZones);
                        }
                        else
                        {
                            // For this device type, each timezone number maps to three consecutive
                            // slots plus a trailing 1. E.g. NumberTimeZones 2 gives tzStart 2*3-2
                            // = 4 and the list 4, 5, 6, 1; number 1 gives 1, 2, 3, 1.
                            if (dc.TimeTrackDeviceType == DeviceConnections.DeviceConnection.TimeTrackDevicesType.IClocking)
                            {
                                int tzStart = objATZ.NumberTimeZones * 3 - 2;
                                userSchedules.Add(tzStart);
                                userSchedules.Add(tzStart + 1);
                                userSchedules.Add(tzStart + 2);
                                userSchedules.Add(1);
                            }
                            else
                            {
                                userSchedules.Add(objATZ.NumberTimeZones);
                            }
                        }

                        if (!(dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Suprema &&
                            dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Suprema_C3 &&
                            dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.VIRDI_Suprema &&
                            dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.VIRDI_Suprema_C3 &&
                            dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi_Thermal &&
                            dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi_Thermal_C3 &&
                            dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.VIRDI_Universal &&
                            dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi &&
                            dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi_C3) ||
                            dc.TimeTrackDeviceType == DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi_Universal)
                        {
                            dc.InitSDK();
                        }

                        if (!dc.Connected) retval = false;

                        if (dc.Connected)
                        {
                            // Unlike SetUserScheduleInDevice, this loop refreshes the
                            // last-communication time before writing.
                            UpdateDeviceLastCommunication(dc.IdDevice);

                            dc.EnableDevice(false);
                            Employees objEmp = new Employees();

                            DataTable dt = objEmp.GetEmployee(idEmployee, false);
                            int enrollNumber = Convert.ToInt32(dt.Rows[0]["number"]);
                            string name = dt.Rows[0]["name"].ToString();
                            string pass = dt.Rows[0]["password"].ToString();
                            int privlege = 0;
                            uint enrollNumberCard = 0;
                            int cardConstumerID = 0;
                            bool enable = Convert.ToBoolean(dt.Rows[0]["enable"]);
                            bool hasAccess = Convert.ToBoolean(dt.Rows[0]["hasAccess"]);

                            if (!(dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Suprema &&
                                dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Suprema_C3 &&
                                dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.VIRDI_Suprema &&
                                dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.VIRDI_Suprema_C3 &&
                                dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi_Thermal &&
                                dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi_Thermal_C3 &&
                                dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.VIRDI_Universal &&
                                dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi &&
                                dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi_C3 &&
                                dc.TimeTrackDeviceType != DeviceConnections.DeviceConnection.TimeTrackDevicesType.Virdi_Universal) ||
                                dc.TimeTrackDeviceType == DeviceConnections.DeviceConnection.TimeTrackDevicesType.Suprema_BioStation)
                            {

                                Cards objCards = new Cards();
                                DataTable dtCardRFID = objCards.GetEmployeeRFID_Card(idEmployee);
                                if (dtCardRFID != null && dtCardRFID.Rows.Count > 0)
                                {
                                    bool hasCard = AccessUtils.AccessUtils.HasEmployeeActiveCard(dtCardRFID);

                                    if (hasCard)
                                    {
                                        enrollNumberCard = Convert.ToUInt32(dtCardRFID.Rows[0]["number"]);
                                        cardConstumerID = Convert.ToInt32(dtCardRFID.Rows[0]["customID"]);
                                    }
                                }

                                FingerPrints objFp = new FingerPrints();
                                DataTable fingerPrintsTable = objFp.GetEmployeeFingerPrint(idEmployee);

                                if (fingerPrintsTable == null) fingerPrintsTable = new DataTable();
                                ArrayList toAdd = objFp.GetFilteredFingerPrintsList(fingerPrintsTable, dc.DeviceType, idEmployee);
                                int password = -1;
                                try
                                {
                                    password = Convert.ToInt32(pass);
                                }
                                catch { }

                                if (_acTrack.Param.InemConverter && !objVis.IsVisitor(enrollNumber))
                                {
                                    enrollNumber = CommonMethods.ConvertInemToDeviceNumber(enrollNumber);
                                }

                                int fingerSize = 768;
                                // Only the first entry is sent here; for the three-slot list that
                                // is tzStart, e.g. 4.
                                int schedule = (int)userSchedules[0];
                                if (schedule == 1) schedule = 255;
                                retval = dc.SetCompleteUserInfo(enrollNumber, name, password, hasAccess,
                                                                privlege, enrollNumberCard, toAdd.Count,
                                                                FingerprintsToBytes(toAdd, fingerSize),
                                                                cardConstumerID, schedule, new Byte[0]);
                            }
                            else
                            {

                                if (_acTrack.Param.InemConverter && !objVis.IsVisitor(enrollNumber))
                                {
                                    enrollNumber = CommonMethods.ConvertInemToDeviceNumber(enrollNumber);
                                }

                                retval = dc.SetUserTZ(enrollNumber, userSchedules);
                            }

                            dc.EnableDevice(true);
                        }
                    }
                }

                // A false result, from a disconnected enabled terminal or a failed device call,
                // adds the id.
                if (!retval)
                {
                    notPresentDevices.Add(idDevice);
                }
            }
            return notPresentDevices;

        }

        /// <summary>
        /// Closes one connection. Returns true for ADMS terminals without touching them, the
        /// Disconnect result for connected ones, and false with a message when the terminal is
        /// unknown or not connected.
        /// </summary>
        public bool DisconnectDevice(string idDevice, out String message)
        {
            message = "";
            if (_deviceList.ContainsKey(idDevice))
            {
                DeviceConnections.DeviceConnection dc = (DeviceConnections.DeviceConnection)_deviceList[idDevice];

                if (dc.IsAdms)
                {
                    message = "O terminal está em modo ADMS";
                    return true;
                }
                else if (dc.Connected)
                {
                    UpdateDeviceLastCommunication(idDevice);

                    return dc.Disconnect();
                }
                else
                {
                    message = "O terminal não se encontra conectado";
                }
            }
            else
            {
                AccessUtils.AccessUtils.Log.Warn("TCP disconnect device ->  _deviceList dont contain idDevice : " + idDevice);
                message = "O terminal não foi encontrado na listagem";
            }

            return false;
        }

        /// <summary>
        /// Triggers relay relayNumber on a connected, non-ADMS terminal through
        /// _acTrack.Devs.GrantAccess. Any exception thrown in the try, including during the lookup,
        /// is logged and not rethrown.
        /// </summary>
        public void GrantAccessDevice(string idDevice, int relayNumber)
        {
            try
            {
                DeviceConnections.DeviceConnection dc = (DeviceConnections.DeviceConnection)_deviceList[idDevice];

                if (dc.Connected && !dc.IsAdms)
                {
                    UpdateDeviceLastCommunication(idDevice);
                    _acTrack.Devs.GrantAccess(idDevice, dc, relayNumber, -1);
                }
            }
            catch (Exception exc)
            {
                AccessUtils.AccessUtils.Log.Error("Error GrantAccessDevice!!!!", exc);
            }
        }

        /// <summary>
        /// Downloads the terminal's stored log, inserts recent records into MovimentsFromDevice in
        /// batches and returns the device's rows as read back from the database. An unknown, ADMS
        /// or disconnected terminal gives an empty table.
        /// </summary>
        public DataTable GetMovimentsOffLineDevice(String deviceID)
        {
            DataTable dtMoveDB = new DataTable();
            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnections.DeviceConnection dc = (DeviceConnections.DeviceConnection)_deviceList[deviceID];

                if (dc.IsAdms)
                {
                    return dtMoveDB;
                }
                else if (dc.Connected)
                {
                    UpdateDeviceLastCommunication(deviceID);

                    // Real-time reads are paused for the download and restarted at the end. The
                    // catch below lets execution reach StartRealTimeReads even after an import
                    // error.
                    dc.StopRealTimeReads();
                    dtMoveDB = dc.GetGeneralLogData(false, DateTime.Now, DateTime.Now);
                    string sSQLLine = "";
                    try
                    {
                        Moviments objMov = new Moviments();
                        // The cutoff begins as the literal start date and becomes the dwDate of
                        // the last row returned for the device, capped at now and moved back five
                        // days. E.g. a last stored record on day D at 14:00 gives a cutoff of day
                        // D-5 at 14:00, so five days of overlap are checked again.
                        DateTime lastDate = new DateTime(2000, 1, 1);
                        DataTable dtMovTmp = objMov.GetMovimentsFromDevice(dc.IdDevice, false, false, DateTime.Now.Date, DateTime.Now.Date);
                        if (dtMovTmp != null && dtMovTmp.Rows.Count > 0)
                        {
                            try
                            {
                                lastDate = Convert.ToDateTime(dtMovTmp.Rows[dtMovTmp.Rows.Count - 1]["dwDate"]);
                            }
                            catch (Exception exc)
                            {
                                AccessUtils.AccessUtils.Log.Error("", exc);
                            }
                        }

                        // A stored date in the future would push the cutoff past new records, so
                        // it is capped at now.
                        if (lastDate > DateTime.Now)
                        {
                            lastDate = DateTime.Now;
                        }

                        lastDate = lastDate.AddDays(-5);

                        // Select compares dwDate against the cutoff text, and the loop re-checks
                        // each row with a DateTime comparison before using it.
                        DataRow[] dRows = dtMoveDB.Select(string.Format("dwDate > '{0}'", lastDate.ToString("yyyy-MM-dd HH:mm:ss")));
                                                     
                        int c = 0;
                        bool batchFailed = false;
                        for (int i = 0; i < dRows.Length; i++)
                        {
                            if (Convert.ToDateTime(dRows[i]["dwDate"]) > lastDate)
                            {
                                AccessUtils.AccessUtils.Log.Debug(string.Format("dwEnrollNumber: {0}, dwVerifyMode: {1}, dwInOUTMode: {2}, dwWorkCode: {3}, dwDate: {4}, doorID: {5}, tnaEvent: {6}, eventType: {7} ",
                                    dRows[i]["dwEnrollNumber"].ToString(),
                                    dRows[i]["dwVerifyMode"].ToString(),
                                    dRows[i]["dwInOUTMode"].ToString(),
                                    dRows[i]["dwWorkCode"].ToString(),
                                    Convert.ToDateTime(dRows[i]["dwDate"]).ToString("yyyy-MM-dd HH:mm:ss.fff"),
                                    dRows[i]["doorID"].ToString(),
                                    dRows[i]["tnaEvent"].ToString(),
                                    dRows[i]["eventType"].ToString()
                                    ));
                                // Each statement inserts only when no row has the same values in
                                // all nine compared columns, so the overlap and repeated imports
                                // add no duplicates. Text values are quote-escaped, dwDate is
                                // written as yyyy-MM-dd HH:mm:ss, imported is 0 and createdAt is
                                // the current time.
                                sSQLLine += string.Format(
                                    "\r\nINSERT INTO [MovimentsFromDevice] (idDevices, dwEnrollNumber, dwVerifyMode, dwInOUTMode, dwWorkCode, dwDate, doorID, tnaEvent, eventType, imported, createdAt) " +
                                    "\r\nSELECT '{0}', '{1}', '{2}', '{3}', '{4}', '{5}', '{6}', '{7}', '{8}', '{9}', '{10}'" +
                                    "\r\nWHERE NOT EXISTS (select * from MovimentsFromDevice WHERE [idDevices] = '{0}' AND dwEnrollNumber = '{1}' AND dwVerifyMode = '{2}' AND dwInOUTMode = '{3}' AND dwWorkCode = '{4}' AND dwDate = '{5}' AND doorID = '{6}' AND tnaEvent = '{7}' AND eventType = '{8}');\r\n",
                                    EscapeSqlLiteral(dc.IdDevice),
                                    EscapeSqlLiteral(dRows[i]["dwEnrollNumber"].ToString()),
                                    EscapeSqlLiteral(dRows[i]["dwVerifyMode"].ToString()),
                                    EscapeSqlLiteral(dRows[i]["dwInOUTMode"].ToString()),
                                    EscapeSqlLiteral(dRows[i]["dwWorkCode"].ToString()),
                                    Convert.ToDateTime(dRows[i]["dwDate"]).ToString("yyyy-MM-dd HH:mm:ss"),
                                    EscapeSqlLiteral(dRows[i]["doorID"].ToString()),
                                    EscapeSqlLiteral(dRows[i]["tnaEvent"].ToString()),
                                    EscapeSqlLiteral(dRows[i]["eventType"].ToString()),
                                    0,
                                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                                    );
                                c++;

                                // Statements are sent in batches of 100; e.g. 250 qualifying rows
                                // run as 100, 100, then a final 50 at the call after the loop. A
                                // negative result from any batch is remembered so that the device
                                // log is not cleared.
                                if (c == 100)
                                {
                                    if (objMov.ExecuteQueries(sSQLLine) < 0) batchFailed = true;
                                    sSQLLine = "";
                                    c = 0;
                                }
                            }
                        }

                        // Sends the remainder. The device log is cleared only if
                        // DeleteMovimentsAfterImport is set and this call and every earlier batch
                        // returned a non-negative result.
                        long res = objMov.ExecuteQueries(sSQLLine);
                        if (!(res < 0) && !batchFailed)
                        {
                            if (dc.DeleteMovimentsAfterImport) dc.ClearLog(false, DateTime.Now, DateTime.Now);
                        }
                        // The returned table is read again from the database, replacing the raw
                        // data downloaded from the device.
                        dtMoveDB = objMov.GetMovimentsFromDevice(dc.IdDevice, true, false, DateTime.Now.Date, DateTime.Now.Date);
                    }
                    catch (Exception exc)
                    {
                        // Import errors are logged, and dtMoveDB keeps whatever it held when the
                        // failure happened.
                        AccessUtils.AccessUtils.Log.Error("", exc);
                    }

                    dc.StartRealTimeReads();
                    return dtMoveDB;
                }
            }
            return dtMoveDB;
        }
    }
}
