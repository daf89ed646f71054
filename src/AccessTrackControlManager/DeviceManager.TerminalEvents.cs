/*
 * Handles events raised by the terminal connections (Suprema log events, generic and Anviz verify
 * events, Virdi log events, and connect/disconnect notices). Each handler resolves the reporting
 * device, stamps its last communication, and either records the movement itself or passes it to
 * ProcessNewMoviment. The Suprema log handler does all of its work inline. It looks up the
 * employee or visitor, picks an entry, exit or access result, and stores the movement unless
 * another one lies within _acTrack.Param.timeBetweenMovs seconds. The Suprema log handler and the
 * connect/disconnect handlers then broadcast a TCP message to the connected clients.
 */
using System;
using System.Data;
using System.Threading;
using AccessLogic;
using AccessLogic.AccessEntities;
using AccessUtils;
using log4net;
using AccessLogic.AccessDevices;
using DeviceConnections;
using System.Collections;
using SupremaServer;
using VirdiServer;
using NetworkServerComunication;
using TCP_Messages;
using TCP_Messages.ServerToClientMessages;

namespace AccessTrackControlManager {
    public partial class DeviceManager {
        /// <summary>
        /// Processes one Suprema attendance/access log record. It finds the device, works out the
        /// movement type from TnaEvent, the device flags and, for access terminals, VerifyMethod,
        /// then writes the movement rows. It always ends by broadcasting an OnlineMoviments_SC
        /// message when the device is known, even if no employee or visitor matched.
        /// </summary>
        private void            _device_OnLogEvent(object sender, SupremaServer.LogEventArgs e) {
            AccessUtils.AccessUtils.Log.Debug("_device_OnLogEvent :  e.IP: " + e.IP + "; MovementDate:" + e.MovementDate + "; TnaEvent:" + e.TnaEvent + "; EnrollNumber:" + e.EnrollNumber);
            // The device is looked up by IP first. Only when that yields no rows is the serial
            // number tried, so a device whose IP is registered wins over one matching by serial.
            Devices devices = new Devices();
            DataTable dtDevices = devices.GetDevicesByIp(e.IP);

            if (dtDevices == null || dtDevices.Rows.Count == 0) {
                dtDevices = devices.GetDevicesBySerialNumber(e.SerialNumber.ToString());
            }

            if (dtDevices != null && dtDevices.Rows.Count > 0) {
                // Only the first matching device row is used when several share the IP or serial
                // number.
                string idDevices = dtDevices.Rows[0]["idDevices"].ToString();

                // The last-communication stamp is refreshed before any person lookup, so it
                // updates even when the enroll number matches nobody.
                UpdateDeviceLastCommunication(idDevices);

                string deviceName = dtDevices.Rows[0]["name"].ToString();
                string employeeName = "";
                string actionAccessResult = "";
                // Both flags default to true. If the column is missing, DBNull or not convertible,
                // Convert.ToBoolean or the column access throws, the empty catch swallows it, and
                // the default stays.
                bool isAccessDevice = true;
                try {
                    isAccessDevice = Convert.ToBoolean(dtDevices.Rows[0]["isAccessDevice"]);
                }
                catch { }

                bool isTimeDevice = true;
                try {
                    isTimeDevice = Convert.ToBoolean(dtDevices.Rows[0]["isTimeDevice"]);
                }
                catch { }

                Employees emp = new Employees();
                // An employee match takes precedence. The visitor table is consulted only when no
                // employee row is returned for the enroll number.
                DataTable employees = emp.GetEmployeeFromNumber(e.EnrollNumber, false);

                if (employees != null && employees.Rows.Count > 0) {
                    employeeName = employees.Rows[0]["name"].ToString();

                    // TnaEvent 0 is always recorded as an entry and 1 as an exit, regardless of
                    // the device flags. Any other value falls through to the automatic-marking or
                    // access-terminal logic below.
                    if (e.TnaEvent == 0) {
                        EmployeeMoviments empMov = new EmployeeMoviments(employees.Rows[0]["idEmployees"].ToString(), e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, e.MovementDate, Oids.oidMovimentsTypeEntryWork, idDevices, String.Empty, false, "Acesso Permitido", new Doors(), Oids.oidMovimentsDirectionEntry, -1, true, false, false, -1, "-1");
                        // The movement log row is written before the duplicate check, so it is
                        // stored even when AddMoveDB is skipped below.
                        empMov.AddMovimentsLogs(employees.Rows[0]["idEmployees"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, 0, idDevices, Oids.oidDoors, Oids.oidDoorMovimentTypeEntry);
                        // The duplicate window spans timeBetweenMovs seconds on each side of the
                        // event. For example, with 60 and an event at 08:00:00, any stored
                        // movement between 07:59:00 and 08:01:00 suppresses the new one.
                        DataTable dtMoves = empMov.GetEmployeeALLMovimentsFromintervalTime(employees.Rows[0]["idEmployees"].ToString(), e.MovementDate.AddSeconds(-_acTrack.Param.timeBetweenMovs), e.MovementDate.AddSeconds(_acTrack.Param.timeBetweenMovs));

                        if (dtMoves == null || dtMoves.Rows.Count == 0) {
                            empMov.AddMoveDB();

                            // For VerifyMethod 109, 111 or 120 the device is asked to read a card
                            // after a 500 ms pause. This happens only when a movement was actually
                            // stored. The Sleep blocks the event thread for that time.
                            if (e.VerifyMethod == 109 || e.VerifyMethod == 111 || e.VerifyMethod == 120) {
                                Thread.Sleep(500);
                                ReadCard(idDevices);
                            }
                        }

                        // The broadcast result is "Entrada" even when the movement was suppressed
                        // as a duplicate.
                        actionAccessResult = "Entrada";
                    }
                    else if (e.TnaEvent == 1) {
                        // Mirror of the entry branch, using the exit movement type, exit direction
                        // and exit door movement type.
                        EmployeeMoviments empMov = new EmployeeMoviments(employees.Rows[0]["idEmployees"].ToString(), e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, e.MovementDate, Oids.oidMovimentsTypeExitWork, idDevices, String.Empty, false, "Acesso Permitido", new Doors(), Oids.oidMovimentsDirectionExit, -1, true, false, false, -1, "-1");
                        empMov.AddMovimentsLogs(employees.Rows[0]["idEmployees"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, 0, idDevices, Oids.oidDoors, Oids.oidDoorMovimentTypeExit);
                        DataTable dtMoves = empMov.GetEmployeeALLMovimentsFromintervalTime(employees.Rows[0]["idEmployees"].ToString(), e.MovementDate.AddSeconds(-_acTrack.Param.timeBetweenMovs), e.MovementDate.AddSeconds(_acTrack.Param.timeBetweenMovs));

                        if (dtMoves == null || dtMoves.Rows.Count == 0) {
                            empMov.AddMoveDB();

                            if (e.VerifyMethod == 109 || e.VerifyMethod == 111 || e.VerifyMethod == 120) {
                                Thread.Sleep(500);
                                ReadCard(idDevices);
                            }
                        }

                        actionAccessResult = "Saída";
                    }
                    else {
                        // Automatic marking applies only to devices flagged as time-only. Any
                        // device flagged as an access device, including one flagged as both, takes
                        // the access-terminal branch.
                        if (isTimeDevice && !isAccessDevice) {
                            //Marcação automatica
                            string movimentType = Oids.oidMovimentsTypeEntryWork;
                            string direction = Oids.oidMovimentsDirectionEntry;
                            string doorMovementType = Oids.oidDoorMovimentTypeEntry;

                            EmployeeMoviments empMov1 = new EmployeeMoviments();

                            // The defaults above (entry) are kept when the employee has no earlier
                            // movement on this date, or when its type is in neither list below.
                            DataTable lastMovement = empMov1.GetLastEmployeeMovimentsOfDate(employees.Rows[0]["idEmployees"].ToString(), 1, e.MovementDate);

                            if (lastMovement != null && lastMovement.Rows.Count > 0) {
                                string oldMovementId = lastMovement.Rows[0]["idMoviments"].ToString();

                                Moviments mov = new Moviments();
                                DataTable lastMoves = mov.GetMoviment(oldMovementId);

                                if (lastMoves != null && lastMoves.Rows.Count > 0) {
                                    string movementType = lastMoves.Rows[0]["movimentType"].ToString();

                                    // Toggles from the last movement. Any entry kind (work, after
                                    // break, extra hours) makes this one an exit, and any exit
                                    // kind makes it an entry. For example, a last move of
                                    // ExitForBreak yields EntryWork.
                                    if (movementType == Oids.oidMovimentsTypeEntryWork || movementType == Oids.oidMovimentsTypeEntryAfterBreak || movementType == Oids.oidMovimentsTypeEntryExtraHours) {
                                        movimentType = Oids.oidMovimentsTypeExitWork;
                                        direction = Oids.oidMovimentsDirectionExit;
                                        doorMovementType = Oids.oidDoorMovimentTypeExit;
                                    }
                                    else if (movementType == Oids.oidMovimentsTypeExitExtraHours || movementType == Oids.oidMovimentsTypeExitForBreak || movementType == Oids.oidMovimentsTypeExitWork) {
                                        movimentType = Oids.oidMovimentsTypeEntryWork;
                                        direction = Oids.oidMovimentsDirectionEntry;
                                        doorMovementType = Oids.oidDoorMovimentTypeEntry;
                                    }
                                }
                            }

                            AccessUtils.AccessUtils.Log.Debug("HasEmployeeAccess : Param.timeBetweenMovs: " + _acTrack.Param.timeBetweenMovs);
                            // Unlike the TnaEvent 0/1 branches, here the log row, the movement and
                            // the card read are all skipped when a movement already exists within
                            // the window.
                            DataTable dtMoves = empMov1.GetEmployeeALLMovimentsFromintervalTime(employees.Rows[0]["idEmployees"].ToString(), e.MovementDate.AddSeconds(-_acTrack.Param.timeBetweenMovs), e.MovementDate.AddSeconds(_acTrack.Param.timeBetweenMovs));

                            if (dtMoves == null || dtMoves.Rows.Count == 0) {
                                empMov1 = new EmployeeMoviments(employees.Rows[0]["idEmployees"].ToString(), e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, e.MovementDate, movimentType, idDevices, String.Empty, false, "Acesso Permitido", new Doors(), direction, -1, true, false, false, -1, "-1");
                                empMov1.AddMovimentsLogs(employees.Rows[0]["idEmployees"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, 0, idDevices, Oids.oidDoors, doorMovementType);
                                empMov1.AddMoveDB();

                                if (e.VerifyMethod == 109 || e.VerifyMethod == 111 || e.VerifyMethod == 120) {
                                    Thread.Sleep(500);
                                    ReadCard(idDevices);
                                }

                                // When the event is a duplicate, actionAccessResult stays empty
                                // and the broadcast carries an empty result.
                                actionAccessResult = direction == Oids.oidMovimentsDirectionExit ? "Saída" : "Entrada";
                            }
                        }
                        else {
                            //Terminal de acesso
                            bool errorFace = false;
                            // Access terminals start from a granted result. Only the three
                            // VerifyMethod values below turn it into a denial that a schedule
                            // match can reverse.
                            string movementType = Oids.oidMovimentsTypeAccessGranted;
                            actionAccessResult = "Acesso Permitido";

                            if (e.VerifyMethod == 109 || e.VerifyMethod == 111 || e.VerifyMethod == 120) {
                                errorFace = true;
                                actionAccessResult = "Acesso Negado";
                                movementType = Oids.oidMovimentsTypeAccessDenied;

                                AccessUtils.AccessUtils.Log.Debug("Denied access: Check if device is right.");
                                Schedules schedules = new Schedules();
                                // The schedule is checked against the current clock
                                // (DateTime.Now), not the event's MovementDate, so a delayed log
                                // is judged by the time it is processed.
                                DataTable dtSc = schedules.GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(employees.Rows[0]["idEmployees"].ToString(), DateTime.Now, idDevices);

                                if (dtSc != null && dtSc.Rows.Count > 0) {
                                    //Check if it is the rigth device
                                    AccessTimeZone tmZone = new AccessTimeZone();
                                    tmZone.LoadAccessTimeZone(dtSc.Rows[0]["idTimeZones"].ToString());
                                    Hashtable dow = tmZone.ConvertSchedulesCollection();
                                    DayOfWeek actualDay = DateTime.Now.DayOfWeek;

                                    // Iterating all keys and comparing with today's DayOfWeek acts
                                    // as a lookup of today's schedule blocks. Other days are
                                    // ignored.
                                    foreach (DayOfWeek d in dow.Keys) {
                                        if (actualDay == d) {
                                            DayScheduleBlockCollection dayPeriods = (DayScheduleBlockCollection)dow[d];
                                            DayScheduleBlock block = new DayScheduleBlock();

                                            for (int i = 0; i < dayPeriods.Count; i++) {
                                                block = dayPeriods[i];
                                                // Each block is rebuilt on today's date with seconds
                                                // set to zero. For example, a block of 09:00–17:00
                                                // becomes today 09:00:00 to 17:00:00.
                                                DateTime startH = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, block.StartHour.Hour, block.StartHour.Minute, 0);
                                                DateTime endH = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, block.StopHour.Hour, block.StopHour.Minute, 0);

                                                // The bounds are strict, so a time exactly at start
                                                // or stop counts as outside. Each block is tested
                                                // separately, and any block containing now grants
                                                // access; later non-matching blocks only log.
                                                if (DateTime.Now > startH && DateTime.Now < endH) {
                                                    AccessUtils.AccessUtils.Log.Debug("Device wrong, employee has schedule, open door");
                                                    // Opens the device's relay/door 0. With overlapping
                                                    // blocks this can run more than once for the same
                                                    // event.
                                                    GrantAccessDevice(idDevices, 0);

                                                    actionAccessResult = "Acesso Permitido";
                                                    movementType = Oids.oidMovimentsTypeAccessGranted;
                                                }
                                                else {
                                                    AccessUtils.AccessUtils.Log.Debug("Device right, employee does not have schedule");
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // When the event carries one of the three VerifyMethod values
                            // (errorFace) and the device is also a time device, it is recorded as
                            // an entry with a card read. This holds whatever the schedule check
                            // decided, and the result is "Entrada".
                            if (errorFace && isTimeDevice) {
                                EmployeeMoviments empMov = new EmployeeMoviments(employees.Rows[0]["idEmployees"].ToString(), e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, e.MovementDate, Oids.oidMovimentsTypeEntryWork, idDevices, String.Empty, false, "Entrada", new Doors(), Oids.oidMovimentsDirectionEntry, -1, true, false, false, -1, "-1");
                                empMov.AddMovimentsLogs(employees.Rows[0]["idEmployees"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, 0, idDevices, Oids.oidDoors, Oids.oidDoorMovimentTypeEntry);
                                DataTable dtMoves = empMov.GetEmployeeALLMovimentsFromintervalTime(employees.Rows[0]["idEmployees"].ToString(), e.MovementDate.AddSeconds(-_acTrack.Param.timeBetweenMovs), e.MovementDate.AddSeconds(_acTrack.Param.timeBetweenMovs));

                                // Here the card read follows the pause whenever the movement is
                                // stored. No VerifyMethod test is needed, since errorFace already
                                // implies one of the three values.
                                if (dtMoves == null || dtMoves.Rows.Count == 0) {
                                    empMov.AddMoveDB();
                                    Thread.Sleep(500);
                                    ReadCard(idDevices);
                                }

                                actionAccessResult = "Entrada";
                            }
                            else {
                                // Stores the granted or denied access movement, always with entry
                                // direction. The constructor flags differ from the attendance
                                // paths, and there is no duplicate-window check.
                                EmployeeMoviments empMov = new EmployeeMoviments(employees.Rows[0]["idEmployees"].ToString(), e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, e.MovementDate, movementType, idDevices, String.Empty, false, actionAccessResult, new Doors(), Oids.oidMovimentsDirectionEntry, -1, false, true, true, -1, "-1");
                                empMov.AddMovimentsLogs(employees.Rows[0]["idEmployees"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, 0, idDevices, Oids.oidDoors, Oids.oidDoorMovimentTypeEntry);
                                empMov.AddMoveDB();
                            }
                        }
                    }
                }
                else {
                    Visitors vis = new Visitors();
                    // Visitors are matched by the same enroll number when no employee row exists.
                    // If neither matches, nothing is stored, but the broadcast below still goes
                    // out with empty name and result.
                    DataTable visitors = vis.GetVisitorFromNumber(e.EnrollNumber, false);

                    if (visitors != null && visitors.Rows.Count > 0) {
                        string movementType = Oids.oidMovimentsTypeAccessGranted;

                        if (e.VerifyMethod == 109 || e.VerifyMethod == 111 || e.VerifyMethod == 120) {
                            movementType = Oids.oidMovimentsTypeAccessDenied;
                            AccessUtils.AccessUtils.Log.Debug("Denied access: Check if device is right.");
                            Schedules schedules = new Schedules();
                            // Same current-clock schedule test as for employees, using the
                            // visitor's time zones for this device.
                            DataTable dtSc = schedules.GetTimeZonesVisitorsSchedulesDate(visitors.Rows[0]["idVisitors"].ToString(), idDevices, DateTime.Now);

                            if (dtSc != null && dtSc.Rows.Count > 0) {
                                //Check if it is the rigth device
                                AccessTimeZone tmZone = new AccessTimeZone();
                                tmZone.LoadAccessTimeZone(dtSc.Rows[0]["idTimeZones"].ToString());
                                Hashtable dow = tmZone.ConvertSchedulesCollection();
                                DayOfWeek actualDay = DateTime.Now.DayOfWeek;

                                foreach (DayOfWeek d in dow.Keys) {
                                    if (actualDay == d) {
                                        DayScheduleBlockCollection dayPeriods = (DayScheduleBlockCollection)dow[d];
                                        DayScheduleBlock block = new DayScheduleBlock();

                                        for (int i = 0; i < dayPeriods.Count; i++) {
                                            block = dayPeriods[i];
                                            DateTime startH = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, block.StartHour.Hour, block.StartHour.Minute, 0);
                                            DateTime endH = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, block.StopHour.Hour, block.StopHour.Minute, 0);

                                            if (DateTime.Now > startH && DateTime.Now < endH) {
                                                AccessUtils.AccessUtils.Log.Debug("Device wrong, visitor has schedule, open door");
                                                GrantAccessDevice(idDevices, 0);
                                                movementType = Oids.oidMovimentsTypeAccessGranted;
                                            }
                                            else {
                                                AccessUtils.AccessUtils.Log.Debug("Device right, visitor does not have schedule");
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Visitor movements are always entry direction with the chosen access
                        // type. They are stored with no duplicate-window check.
                        VisitorMoviments visMov = new VisitorMoviments(visitors.Rows[0]["idVisitors"].ToString(), e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, e.MovementDate, movementType, idDevices, String.Empty, false, "", new Doors(), Oids.oidMovimentsDirectionEntry, "", -1);
                        visMov.AddMovimentsVisitorLogs(visitors.Rows[0]["idVisitors"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, 0, idDevices, Oids.oidDoors, Oids.oidDoorMovimentTypeEntry, "");
                        visMov.AddMoveDB(false);
                    }
                }

                // The event time is formatted as year-month-day with 24-hour hours, minutes and
                // seconds. The message carries the raw enroll number plus whatever name and result
                // were set above, possibly empty.
                OnlineMoviments_SC status = new OnlineMoviments_SC(e.MovementDate.ToString("yyyy-MM-dd HH:mm:ss"), e.EnrollNumber.ToString(),
                    employeeName, actionAccessResult, deviceName, "", "", "", "", "");

                broadcastTCPMessage(status.GetByteListFromObject());
            }
            else {
                // Unknown devices produce only a log line. No movement is stored and nothing is
                // broadcast.
                AccessUtils.AccessUtils.Log.Debug("_device_OnLogEvent, moviment ignored, device not found, ip: " + e.IP + ", serialNumber: " + e.SerialNumber);
            }
        }

        /// <summary>
        /// Generic verify event. Everything after the device stamp is delegated to
        /// ProcessNewMoviment, with empty door and card-requisition objects and e.IdDevice passed
        /// as both device ids.
        /// </summary>
        private void            _device_OnVerifyUser(object sender, DeviceConnVerifyEventArgs e) {
            UpdateDeviceLastCommunication(e.IdDevice);
            AccessUtils.AccessUtils.Log.Debug("_device_OnVerifyUser event received, EnrollNumber: " + e.EnrollNumber + "; IdDevice: " + e.IdDevice);

            Doors doors = new Doors();
            int doorRef = -1;

            // doorRef stays -1 both when the device reports "-1" and when DoorID cannot be parsed
            // as an integer, since the exception is swallowed.
            if (e.DoorID != "-1") {
                try {
                    doorRef = Convert.ToInt32(e.DoorID);
                }
                catch { }
            }

            ProcessNewMoviment(e.AttState, e.EnrollNumber, e.IdDevice, e.IpAddressDevice, e.MovementDate, e.NameDevice, e.VerifyMethod, doors, false, new CardRequisition(), new Hashtable(), e.IdDevice, doorRef, e.TnaEvent, e.EventType, e.WorkCode);
        }

        private void            _device_OnVerifyUserAnviz(object sender, DeviceConnVerifyEventArgs e) {
            AccessUtils.AccessUtils.Log.Debug("_device_OnVerifyUser event received, EnrollNumber: " + e.EnrollNumber + "; IdDevice: " + e.IdDevice);
            // The stamp uses the Anviz-side id from the event, not the idDevices resolved from the
            // table below.
            UpdateDeviceLastCommunication(e.IdDevice);

            Doors doors = new Doors();
            Devices devs = new Devices();
            // If no device row matches the Anviz id, empty strings are passed on for id, name and
            // IP.
            DataTable device = devs.GetDevicesByIdAnviz(e.IdDevice);
            string idDevice = "";
            string deviceName = "";
            string ipAdress = "";

            if (device != null && device.Rows.Count > 0) {
                idDevice = device.Rows[0]["idDevices"].ToString();
                deviceName = device.Rows[0]["name"].ToString();
                ipAdress = device.Rows[0]["ipAddress"].ToString();
            }

            // Anviz events always use verify method 0, door 1, TnaEvent -1, event type -1 and work
            // code "-1", keeping only AttState and the enroll number from the event.
            ProcessNewMoviment(e.AttState, e.EnrollNumber, idDevice, ipAdress, e.MovementDate, deviceName, 0, doors, false, new CardRequisition(), new Hashtable(), idDevice, 1, -1, -1, "-1");
        }

        private void            _device_OnLogEventVirdi(object sender, VirdiServer.LogEventArgs e) {
            AccessUtils.AccessUtils.Log.Debug("_device_OnLogEventVirdi event received, EnrollNumber: " + e.UserID + "; IdDevice: " + e.TerminalID);

            Doors doors = new Doors();
            Devices devs = new Devices();

            // Virdi terminals are matched by terminal number. The last-communication stamp is
            // updated only when a device row is found.
            DataTable device = devs.GetDevicesByNumber(e.TerminalID.ToString());
            string idDevice = "";
            string deviceName = "";
            string ipAdress = "";

            if (device != null && device.Rows.Count > 0) {
                idDevice = device.Rows[0]["idDevices"].ToString();
                UpdateDeviceLastCommunication(idDevice);

                deviceName = device.Rows[0]["name"].ToString();
                ipAdress = device.Rows[0]["ipAddress"].ToString();
            }

            // AttState and verify method are fixed at 0 and door at 1. The event's MovementDate
            // goes through Convert.ToDateTime before being handed on.
            ProcessNewMoviment(0, e.UserID, idDevice, ipAdress, Convert.ToDateTime(e.MovementDate), deviceName, 0, doors, false, new CardRequisition(), new Hashtable(), idDevice, 1, -1, -1, "-1");
        }

        /// <summary>
        /// Stamps the device and tells every connected client it is offline. StatusDevice_SC
        /// carries false here and true in the connect handler below.
        /// </summary>
        private void            _device_OnDisconnect(object sender, string deviceID) {
            UpdateDeviceLastCommunication(deviceID);

            StatusDevice_SC status = new StatusDevice_SC(deviceID, false);
            broadcastTCPMessage(status.GetByteListFromObject());
        }

        /// <summary>
        /// Stamps the device and broadcasts an online status for it to all connected clients.
        /// </summary>
        private void            _device_OnConnect(object sender, string deviceID) {
            UpdateDeviceLastCommunication(deviceID);

            StatusDevice_SC status = new StatusDevice_SC(deviceID, true);
            broadcastTCPMessage(status.GetByteListFromObject());
        }
    }
}
