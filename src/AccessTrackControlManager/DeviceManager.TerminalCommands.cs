/*
 * Sends commands to terminals and reads data back from them. Each terminal is found by id in
 * _deviceList. The commands cover reading and deleting users, pushing schedules, InBio/C3
 * parameters, data and events, enrolment, card reads, and configuration. Most methods follow the
 * same path: look up the connection, stop if it is missing or not connected (several also stop on
 * ADMS terminals), call UpdateDeviceLastCommunication, then forward to the DeviceConnection.
 * Failures come back as false, null or an empty string. Some methods also use AccessLogic types,
 * to read per-device biometric flags and employee timezones or to remove device assignments from
 * the database after a deletion.
 */
#region ################################## USING'S ##################################

using System;
using System.Data;
using System.Net.Sockets;
using System.Windows.Forms;

using DeviceConnections;
using AccessUtils;

#endregion

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        /// <summary>
        /// Returns the users stored on a terminal as a table shaped by
        /// GenerateUserInformationTable. The out flag import is true only once the terminal is
        /// known, not ADMS and connected, so callers can tell a real read from the empty fallback
        /// table. Any exception is logged and the table built so far is returned. import may
        /// therefore be true while the table is still empty.
        /// </summary>
        public DataTable GetUsersOnDevice(string deviceID, int doorsInBio, out bool import)
        {
            import = false;
            // Created before any checks, so every early exit returns an empty table with the
            // expected columns rather than null.
            DataTable dtUsers = AccessUtils.AccessUtils.GenerateUserInformationTable();
            try
            {
                if (_deviceList.ContainsKey(deviceID))
                {
                    DeviceConnections.DeviceConnection devConn = (DeviceConnections.DeviceConnection)_deviceList[deviceID];

                    // ADMS terminals are not read here. The empty table goes back with import
                    // still false.
                    if (devConn.IsAdms)
                    {
                        return dtUsers;
                    }

                    if (devConn.Connected)
                    {                        
                        UpdateDeviceLastCommunication(deviceID);

                        import = true;
                        // The device list is loaded once and reused by the three flag lookups
                        // below.
                        AccessLogic.AccessDevices.Devices dev = new AccessLogic.AccessDevices.Devices();
                        DataTable dtAllDevices = dev.GetAllDevices();
                        bool getFingerPrints = false;
                        // Each biometric flag lookup has its own guard, so a failing lookup only
                        // leaves that flag false and does not stop the others or the user read.
                        try
                        {
                            getFingerPrints = dev.IsGetFingerPrintsSet(dtAllDevices, deviceID);
                        }
                        catch (Exception ex)
                        {
                            AccessUtils.AccessUtils.Log.Error("error getFingerPrints: ", ex);
                        }

                        bool getFaces = false;
                        try
                        {
                            getFaces = dev.IsGetFacesSet(dtAllDevices, deviceID);
                        }
                        catch (Exception ex)
                        {
                            AccessUtils.AccessUtils.Log.Error("error getFace: ", ex);
                        }

                        bool getPalms = false;
                        try
                        {
                            getPalms = dev.IsGetPalmSet(dtAllDevices, deviceID);
                        }
                        catch (Exception ex)
                        {
                            AccessUtils.AccessUtils.Log.Error("error getPalm: ", ex);
                        }

                        #region ############################# INBIO ##############################

                        // This branch is chosen by TimeTrackDeviceType, while the InBio methods
                        // further down check DeviceType. For inbio5 and c3 only the fingerprint
                        // flag and doorsInBio are passed on, so face and palm settings do not
                        // affect those terminals.
                        if (devConn.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.inbio5 || devConn.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.c3)
                        {
                            dtUsers = devConn.GetAllUserInfoInbioDoors(getFingerPrints, doorsInBio);
                        }
                        else
                        {
                            AccessUtils.AccessUtils.Log.Debug("getFingerPrints: " + getFingerPrints + "; getFace: " + getFaces);
                            dtUsers = devConn.GetAllUserInfo(getFingerPrints, getFaces, getPalms);
                        }
                        #endregion ############################# INBIO ##############################

                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from GetAllDevices or the user read itself. dtUsers stays as it
                // was before the failing call.
                AccessUtils.AccessUtils.Log.Error("error GetUsersOnDevice: ", ex);
            }
            return dtUsers;
        }

        /// <summary>
        /// Pushes a schedule to every user found on the terminal that matches an employee record,
        /// and returns false if any push fails. An unknown, ADMS or disconnected terminal returns
        /// false. A terminal with no users returns true, because there is nothing to change.
        /// </summary>
        public bool ChangeDeviceTimezone(string deviceID, string timezone)
        {
            string newTimezone = timezone;
            AccessLogic.AccessEntities.Employees emp = new AccessLogic.AccessEntities.Employees();
            bool alright = true;
            if (!_deviceList.ContainsKey(deviceID))
            {
                return false;
            }

            DeviceConnections.DeviceConnection devConn = (DeviceConnections.DeviceConnection)_deviceList[deviceID];


            if (devConn.IsAdms)
            {
                return false;
            }


            if (!devConn.Connected)
            {
                return false;
            }

            UpdateDeviceLastCommunication(deviceID);

            // All biometric flags are false, because only the enrolment numbers are needed here.
            DataTable dtUsers = devConn.GetAllUserInfo(false, false, false);
            if (dtUsers == null || dtUsers.Rows.Count < 1)
            {
                return true;
            }

            // Users whose enrolment number has no employee record are skipped and do not affect
            // the result. Convert.ToInt32 is not guarded, so a non-numeric dwEnrollNumber throws
            // out of the method.
            foreach (DataRow drow in dtUsers.Rows)
            {
                // Reset on each pass, so a timezone looked up for one employee does not carry over
                // to the next.
                newTimezone = timezone;

                int enrollNumber = Convert.ToInt32(drow["dwEnrollNumber"]);

                DataTable dtSelEmp = emp.GetEmployeeFromNumber(enrollNumber, false);

                if (dtSelEmp != null && dtSelEmp.Rows.Count > 0)
                {
                    string idEmployee = dtSelEmp.Rows[0]["idEmployees"].ToString();
                    // The values "0" and "-1" mean the stored per-employee timezone is used
                    // instead of the value passed in. If the lookup returns no row, the "0" or
                    // "-1" is sent unchanged.
                    if (newTimezone == "0" || newTimezone == "-1")
                    {
                        DataTable dtVerify = emp.DB_GetEmployeeTimeZone(idEmployee);

                        if (dtVerify != null && dtVerify.Rows.Count > 0)
                        {
                            if (dtVerify.Rows[0]["idTimezones"] == null || dtVerify.Rows[0]["idTimezones"].ToString().Equals(""))
                            {
                                newTimezone = dtSelEmp.Rows[0]["idEmployees"].ToString();
                            }
                            else
                            {
                                newTimezone = dtVerify.Rows[0]["idTimezones"].ToString();
                            }

                        }
                    }
                    // The call is placed before && alright so it still runs after an earlier
                    // failure. For example, if the first push returns false and the second returns
                    // true, alright becomes false && ... on the first and stays false, yet every
                    // employee is still pushed.
                    alright = SetUserScheduleInDevice(newTimezone, idEmployee, deviceID) && alright;
                }
            }
            return alright;
        }

        /// <summary>
        /// Forwards a parameter string to a C3 or InBio5 terminal. Any other device type, an
        /// unknown id or a disconnected terminal returns false without contacting the terminal.
        /// </summary>
        public bool ChangeInbioDeviceParameters(string deviceID, string value)
        {
            if (!_deviceList.ContainsKey(deviceID))
            {
                return false;
            }

            DeviceConnections.DeviceConnection devConn = (DeviceConnections.DeviceConnection)_deviceList[deviceID];
            if ((devConn.DeviceType == DeviceConnection.DevicesType.c3) || (devConn.DeviceType == DeviceConnection.DevicesType.inbio5))
            {
                if (devConn.Connected)
                {
                    UpdateDeviceLastCommunication(deviceID);
                    return devConn.setInbioParameters(value);
                }
            }
            return false;
        }

        /// <summary>
        /// Forwards a data operation to a C3 or InBio5 terminal. type, tableName, data, filter and
        /// options are passed through unchanged. strResult is set to an empty string first, so it
        /// is defined even when the method returns false before reaching the terminal.
        /// </summary>
        public bool AddInbioData(string deviceID, int type, string tableName, string data, string filter, string options, out string strResult)
        {
            strResult = "";
            if (!_deviceList.ContainsKey(deviceID))
            {
                return false;
            }

            DeviceConnections.DeviceConnection devConn = (DeviceConnections.DeviceConnection)_deviceList[deviceID];
            if ((devConn.DeviceType == DeviceConnection.DevicesType.c3) || (devConn.DeviceType == DeviceConnection.DevicesType.inbio5))
            {
                if (devConn.Connected)
                {
                    UpdateDeviceLastCommunication(deviceID);
                    return devConn.InbioData(type, tableName, data, filter, options, out strResult);
                }
            }
            return false;
        }

        /// <summary>
        /// Same checks as ChangeInbioDeviceParameters, but the value is sent as events through
        /// setInbioEvents.
        /// </summary>
        public bool AddInbioDeviceEvents(string deviceID, string value)
        {
            if (!_deviceList.ContainsKey(deviceID))
            {
                return false;
            }

            DeviceConnections.DeviceConnection devConn = (DeviceConnections.DeviceConnection)_deviceList[deviceID];
            if ((devConn.DeviceType == DeviceConnection.DevicesType.c3) || (devConn.DeviceType == DeviceConnection.DevicesType.inbio5))
            {
                if (devConn.Connected)
                {
                    UpdateDeviceLastCommunication(deviceID);
                    return devConn.setInbioEvents(value);
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes events on a C3 or InBio5 terminal and sets a user-facing message in Portuguese
        /// for each failure case. A terminal of another type returns true with a message, so a bulk
        /// caller is not stopped by terminals that have no such events. A missing or disconnected
        /// terminal returns false.
        /// </summary>
        public bool DeleteInbioDeviceEvents(string deviceID, string value, out string message)
        {
            bool ok = false;
            message = "";
            if (!_deviceList.ContainsKey(deviceID))
            {
                message = "O terminal não foi encontrado na listagem";
                return ok;
            }

            DeviceConnections.DeviceConnection devConn = (DeviceConnections.DeviceConnection)_deviceList[deviceID];
            if ((devConn.DeviceType == DeviceConnection.DevicesType.c3) || (devConn.DeviceType == DeviceConnection.DevicesType.inbio5))
            {
                if (devConn.Connected)
                {
                    UpdateDeviceLastCommunication(deviceID);
                    ok = devConn.deleteInbioEvents(value);
                    if (!ok)
                    {
                        message = "Erro ao eliminar eventos";
                    }
                }
                else
                {
                    message = "O terminal não se encontra conectado";
                    ok = false;
                }
            }
            else
            {
                message = "O terminal não é do tipo inbio/c3";
                ok = true;
            }
            return ok;
        }

        /// <summary>
        /// Clears the administrators on a terminal. The terminal is disabled for the operation and
        /// enabled again afterwards. message is set only when the terminal is missing or not
        /// connected.
        /// </summary>
        public bool DeleteAdmin(string deviceID, out string message)
        {
            message = "";
            if (!_deviceList.ContainsKey(deviceID))
            {
                message = "O terminal não foi encontrado na listagem";
                return false;
            }

            bool ok = false;
            DeviceConnections.DeviceConnection devConn = (DeviceConnections.DeviceConnection)_deviceList[deviceID];

            if (devConn.Connected)
            {
                UpdateDeviceLastCommunication(deviceID);
                // Disables the terminal for the length of the clear. The catch below swallows
                // errors from ClearAdministrators, so EnableDevice(true) still runs after a
                // failure. An exception from this first call is not caught and leaves the method
                // early.
                devConn.EnableDevice(false);
                try
                {

                    if (devConn.ClearAdministrators())
                    {
                        ok = true;
                    }
                }
                catch (Exception ex)
                {
                    AccessUtils.AccessUtils.Log.Error("error DeleteUsers: " + ex.Message, ex);
                }
                devConn.EnableDevice(true);
            }
            else
            {
                message = "O terminal não se encontra conectado";
            }
            return ok;
        }

        /// <summary>
        /// Deletes one enrolment number from the terminal. If that succeeds, it also removes the
        /// matching visitor or employee assignment for this device from the database, then
        /// refreshes the connection's data. The terminal is disabled during the work and re-enabled
        /// afterwards.
        /// </summary>
        public bool DeleteUsers(string deviceID, int number, out string message)
        {
            message = "";
            if (!_deviceList.ContainsKey(deviceID))
            {
                message = "O terminal não foi encontrado na listagem";
                return false;
            }

            bool ok = false;
            DeviceConnections.DeviceConnection devConn = (DeviceConnections.DeviceConnection)_deviceList[deviceID];

            if (devConn.Connected)
            {
                UpdateDeviceLastCommunication(deviceID);
                devConn.EnableDevice(false);
                try
                {

                    // The number is passed together with the constant 12 to DeleteEnrollData, as
                    // given.
                    if (devConn.DeleteEnrollData(number, 12))
                    {
                        // Set before the database cleanup. An exception in the cleanup is logged,
                        // but the method still returns true because the terminal deletion already
                        // happened.
                        ok = true;
                        AccessLogic.AccessEntities.Visitors visitors = new AccessLogic.AccessEntities.Visitors();
                        AccessLogic.AccessDevices.Devices dev = new AccessLogic.AccessDevices.Devices();
                        // The enrolment number is checked as a visitor first. Only when it is not
                        // a visitor is it looked up as an employee. "-1" from either lookup means
                        // no record, so no row is removed.
                        bool isVisitor = visitors.IsVisitor(number);
                        if (isVisitor)
                        {
                            string idVisitor = visitors.GetIdVisitor(number);
                            if (idVisitor != "-1")
                            {
                                dev.DelVisitorInDevice(idVisitor, devConn.IdDevice);
                            }
                        }
                        else
                        {
                            AccessLogic.AccessEntities.Employees emp = new AccessLogic.AccessEntities.Employees();
                            string idEmployee = emp.GetIdEmployee(number, true);
                            if (idEmployee != "-1")
                            {
                                dev.DelUserInDevice(devConn.IdDevice, idEmployee);
                            }
                        }
                        // Runs only after a successful deletion, so the connection's cached data
                        // matches the terminal again.
                        devConn.RefreshData();
                    }
                    else
                    {
                        message = "Erro ao eliminar funcionário " + number;
                    }
                }
                catch (Exception ex)
                {
                    AccessUtils.AccessUtils.Log.Error("error DeleteUsers: " + ex.Message, ex);
                }
                devConn.EnableDevice(true);
            }
            else
            {
                message = "O terminal não se encontra conectado";
            }
            return ok;
        }

        /// <summary>
        /// Starts enrolment on a connected, non-ADMS terminal and returns the bytes that
        /// StartEnrollWithReturn produces. It returns null for an unknown or ADMS terminal, when
        /// the terminal is disconnected, or when the call throws.
        /// </summary>
        public byte[] StartEnroll(string deviceID)
        {
            if (!_deviceList.ContainsKey(deviceID))
            {
                return null;
            }

            DeviceConnections.DeviceConnection devConn = (DeviceConnections.DeviceConnection)_deviceList[deviceID];

            if (devConn.IsAdms)
            {
                return null;
            }

            try
            {
                if (devConn.Connected)
                {
                    UpdateDeviceLastCommunication(deviceID);
                    return devConn.StartEnrollWithReturn(-1, -1);
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("error StartEnroll: " + ex.Message, ex);
            }
            return null;
        }

        /// <summary>
        /// Reads a card through the terminal and returns its value. Every failure path returns an
        /// empty string, so callers cannot tell a failure from an empty read.
        /// </summary>
        public string ReadCard(string deviceID)
        {
            if (!_deviceList.ContainsKey(deviceID))
            {
                return "";
            }

            DeviceConnections.DeviceConnection devConn = (DeviceConnections.DeviceConnection)_deviceList[deviceID];

            if (devConn.IsAdms)
            {
                return "";
            }

            try
            {
                if (devConn.Connected)
                {
                    UpdateDeviceLastCommunication(deviceID);
                    return devConn.ReadCardWithReturn();
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("error StartEnroll: " + ex.Message, ex);
            }
            return "";
        }

        /// <summary>
        /// Returns the terminal's system information text, or an empty string when the terminal is
        /// unknown, ADMS, disconnected, or the read throws.
        /// </summary>
        public string ReadSystemInfo(string deviceID)
        {
            if (!_deviceList.ContainsKey(deviceID))
            {
                return "";
            }

            DeviceConnections.DeviceConnection devConn = (DeviceConnections.DeviceConnection)_deviceList[deviceID];

            if (devConn.IsAdms)
            {
                return "";
            }

            try
            {
                if (devConn.Connected)
                {
                    UpdateDeviceLastCommunication(deviceID);
                    return devConn.ReadSystemInfo();
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("error StartEnroll: " + ex.Message, ex);
            }
            return "";
        }

        /// <summary>
        /// Returns the terminal's configuration text. The fallback rules are the same as in
        /// ReadSystemInfo.
        /// </summary>
        public string ReadConfig(string deviceID)
        {
            if (!_deviceList.ContainsKey(deviceID))
            {
                return "";
            }

            DeviceConnections.DeviceConnection devConn = (DeviceConnections.DeviceConnection)_deviceList[deviceID];

            if (devConn.IsAdms)
            {
                return "";
            }

            try
            {
                if (devConn.Connected)
                {
                    UpdateDeviceLastCommunication(deviceID);
                    return devConn.ReadConfig();
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("error StartEnroll: " + ex.Message, ex);
            }
            return "";

        }

        /// <summary>
        /// Applies settings given as one semicolon-separated string of at least eight fields. The
        /// order is: duress finger, duress password, show enter button (all booleans), then
        /// operation screen, operation info, base screen, bell schedule and warn schedule. For
        /// example, "true;false;true;a;b;c;d;e" splits into 8 fields and is applied. Fields after
        /// the eighth are ignored.
        /// </summary>
        public bool SetSystemInfo(string deviceID, string parameters)
        {
            if (!_deviceList.ContainsKey(deviceID))
            {
                return false;
            }

            DeviceConnections.DeviceConnection devConn = (DeviceConnections.DeviceConnection)_deviceList[deviceID];

            if (devConn.Connected)
            {
                UpdateDeviceLastCommunication(deviceID);

                try
                {
                    string[] split = parameters.Split(';');

                    // With seven or fewer fields nothing is sent and the method falls through to
                    // return false.
                    if (split.Length > 7)
                    {
                        // Convert.ToBoolean accepts only "true" or "false" text, ignoring case.
                        // Anything else throws FormatException, which the catch logs before the
                        // method returns false.
                        bool enableDuressFinger = Convert.ToBoolean(split[0]);
                        bool enableDuressPassword = Convert.ToBoolean(split[1]);
                        bool showEnterButton = Convert.ToBoolean(split[2]);
                        string operationScreenString = split[3];
                        string operationInfoString = split[4];
                        string baseScreenString = split[5];
                        string bellScheduleString = split[6];
                        string warnScheduleString = split[7];

                        return devConn.SetConfigurations(enableDuressFinger, enableDuressPassword, showEnterButton, operationScreenString, operationInfoString, baseScreenString, bellScheduleString, warnScheduleString);
                    }
                }
                catch (Exception ex)
                {
                    AccessUtils.AccessUtils.Log.Error("error SetSystemInfo: " + ex.Message, ex);
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Reports whether a known, non-ADMS terminal is reachable, and writes the result to the
        /// log and to the console.
        /// </summary>
        public bool IsDeviceConnected(string deviceID)
        {
            bool res = false;
            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnections.DeviceConnection devConn = (DeviceConnections.DeviceConnection)_deviceList[deviceID];

                if (devConn.IsAdms)
                {
                    return false;
                }

                // When SupremaMode is 1, the connection state comes from the Suprema server,
                // checked by the terminal's IP. If that server is null, the result stays false.
                if (devConn.SupremaMode == 1)
                {
                    if (devConn._supremaServer != null)
                    {
                        res = devConn._supremaServer.checkConnect(devConn.Ip);
                    }

                }
                else
                {
                    res = devConn.Connected;
                }

            }
            else
            {
                return true;
            }
            AccessUtils.AccessUtils.Log.Debug(deviceID + " -> " + res.ToString());
            Console.WriteLine("{0} -> {1}", deviceID, res);
            return res;
        }

        /// <summary>
        /// Records an "access granted" exit movement, stamped with the current time, for each
        /// employee in the list returned by GetAllEmployees. Each movement is written through
        /// AddMoveDB, and the method always returns true.
        /// </summary>
        public bool ResetAntiPassBack()
        {
            AccessLogic.AccessEntities.Employees emp = new AccessLogic.AccessEntities.Employees();
            DataTable dt = emp.GetAllEmployees("4a4ba34f-3395-4544-843c-db227dd9c1fb");
            AccessLogic.AccessEntities.EmployeeMoviments mov = null;
            // Read once, so every movement in this run carries the same timestamp.
            DateTime now = DateTime.Now;
            AccessLogic.AccessDevices.Doors doors = new AccessLogic.AccessDevices.Doors();
            foreach (DataRow dr in dt.Rows)
            {
                string idEmployee = dr["id"].ToString();
                mov = new AccessLogic.AccessEntities.EmployeeMoviments(idEmployee, now.Day, now.Month, now.Year, now, AccessUtils.Oids.oidMovimentsTypeAccessGranted, "1b427d1e-48e0-43b4-b960-30020af78eaa", "", false, "Movimento reset", doors, AccessUtils.Oids.oidMovimentsDirectionExit, -1, false, true, -1, "-1");
                mov.AddMoveDB();
            }

            return true;
        }

        /// <summary>
        /// Walks the enabled devices of InBio or C3 type that also have a live connection. For each
        /// one it reads the device's user and visitor assignments from the database.
        /// </summary>
        public void importerInBioSchedule()
        {
            AccessLogic.AccessDevices.Devices dev = new AccessLogic.AccessDevices.Devices();
            DataTable dtAllDev = dev.GetAllEnableDevices();

            for (int a = 0; a < dtAllDev.Rows.Count; a++)
            {
                if (dtAllDev.Rows[a]["type"].ToString() == AccessUtils.Oids.oidDevicesTypeZKInbio
                    || dtAllDev.Rows[a]["type"].ToString() == AccessUtils.Oids.oidDevicesTypeZKC3)
                {
                    string id = dtAllDev.Rows[a]["idDevices"].ToString();
                    if (_deviceList.ContainsKey(id))
                    {
                        DeviceConnections.DeviceConnection devConn = (DeviceConnections.DeviceConnection)_deviceList[id];

                        AccessLogic.AccessDevices.Devices dev1 = new AccessLogic.AccessDevices.Devices();

                        if (devConn.DeviceType == DeviceConnection.DevicesType.c3 || devConn.DeviceType == DeviceConnection.DevicesType.inbio5)
                        {

                            DataTable dtGetUsersConf = dev1.GetUsersInDevice(id, DeviceConnection.DevicesType.Undefined);

                            if (dtGetUsersConf == null)
                            {
                                // A null result ends the whole method, so the remaining devices in
                                // the list are not visited.
                                return;
                            }

                            DataTable dtGetVisitorsConf = dev1.GetVisitorsInDevice(id, DeviceConnection.DevicesType.Undefined);

                            if (dtGetVisitorsConf == null)
                            {
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Authorises an employee's enrolment number on a connected C3 or InBio5 terminal, using
        /// the access timezone of the first schedule row. A null or empty schedule table, or
        /// doorsInBio of -1 or 0, sends nothing. Exceptions are logged and not rethrown.
        /// </summary>
        public void ScheduleToInBio(DeviceConnections.DeviceConnection dev, string idEmployee, int enrollNumber, int doorsInBio, DataTable dtSchedules)
        {
            try
            {
                if ((dev.DeviceType == DeviceConnection.DevicesType.c3 || dev.DeviceType == DeviceConnection.DevicesType.inbio5) && dev.Connected)
                {
                    AccessLogic.AccessEntities.AccessTimeZone accTz = new AccessLogic.AccessEntities.AccessTimeZone();

                    if (dtSchedules != null && dtSchedules.Rows.Count > 0)
                    {
                        string idTimeZone = dtSchedules.Rows[0]["idTimeZones"].ToString();
                        if (doorsInBio != -1 && doorsInBio != 0)
                        {
                            // The timezone is loaded by id so its NumberTimeZones value can be
                            // sent to the terminal as a string.
                            accTz.LoadAccessTimeZone(idTimeZone);
                            dev.SetUserAuthorize(enrollNumber.ToString(), accTz.NumberTimeZones.ToString(), doorsInBio);
                        }
                    }


                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("ScheduleToInBio " + ex);
            }
        }

        /// <summary>
        /// Same path as ScheduleToInBio, used for a visitor's enrolment number. Only the first
        /// schedule row is used, and doorsInBio of -1 or 0 sends nothing.
        /// </summary>
        public void ScheduleToInBioVisitor(DeviceConnections.DeviceConnection dev, string idVisitor, int enrollNumber, int doorsInBio, DataTable dtSchedules)
        {
            try
            {
                if ((dev.DeviceType == DeviceConnection.DevicesType.c3 || dev.DeviceType == DeviceConnection.DevicesType.inbio5) && dev.Connected)
                {
                    AccessLogic.AccessEntities.AccessTimeZone accTz = new AccessLogic.AccessEntities.AccessTimeZone();
                    if (dtSchedules != null && dtSchedules.Rows.Count > 0)
                    {
                        string idTimeZone = dtSchedules.Rows[0]["idTimeZones"].ToString();
                        if (doorsInBio != -1 && doorsInBio != 0)
                        {
                            accTz.LoadAccessTimeZone(idTimeZone);
                            dev.SetUserAuthorize(enrollNumber.ToString(), accTz.NumberTimeZones.ToString(), doorsInBio);
                        }
                    }


                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("ScheduleToInBio " + ex);
            }
        }

    }
}
