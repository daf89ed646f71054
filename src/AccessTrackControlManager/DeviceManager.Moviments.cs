/*
 * Turns a user verification reported by an access device into a recorded movement, an optional
 * relay action and an OnlineMoviments_SC broadcast to TCP clients. ProcessNewMoviment is the entry
 * point: it resolves the device connection, decides between employee and visitor, and loads
 * employee data. It then routes either to the plain Register methods or to
 * RegisterProcessedEmployeeMoviment / RegisterProcessedVisitorMoviment, which check duplicates,
 * parking lot capacity and access rights. Every path fills the same message object, which
 * ProcessNewMoviment broadcasts and uses to trigger the zone capacity check on granted access. The
 * Doors object is shared and mutated along the way: its MovimentType is reset to "-1" and may be
 * overwritten from biometric event codes, and RegisterVisitorMoviment reads it back to choose
 * between schedule-based and device-decided results.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Collections;
using System.Data;
using AccessLogic;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using DeviceConnections;
using AccessUtils;
using KimaldiKeyboardManager;
using AccessLogic.AccessCore;
using PanelDeviceConnection;
using log4net;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {



        /// <summary>
        /// Process new moviment received from a device
        /// </summary>
        /// <param name="attState"></param>
        /// <param name="enrollNumber"></param>
        /// <param name="idDevice"></param>
        /// <param name="ipAdress"></param>
        /// <param name="movimentDate"></param>
        /// <param name="deviceName"></param>
        /// <param name="verifyMethod"></param>
        /// <param name="accessDoor"></param>
        /// <param name="accessDoneByDoor"></param>
        /// <param name="cardReq"></param>
        /// <param name="digitalInput"></param>
        /// <param name="commonIdDevice"></param>
        /// <param name="doorID"></param>
        /// <param name="tnaEvent"></param>
        /// <param name="eventType"></param>
        /// <param name="workCode"></param>
        private void ProcessNewMoviment(int attState, int enrollNumber, String idDevice, String ipAdress, DateTime movimentDate, String deviceName,
                                        int verifyMethod, Doors accessDoor, bool accessDoneByDoor, CardRequisition cardReq, Hashtable digitalInput, string commonIdDevice, int doorID,
                                        int tnaEvent, int eventType, string workCode)
        {
            // Logs the enroll number as received, before any InEM conversion, with the timestamp
            // in yyyy-MM-dd HH:mm:ss, the same format every outgoing message uses.
            AccessUtils.AccessUtils.Log.Debug("device_OnVerifyUser - " + deviceName + ": " + enrollNumber + "|" + movimentDate.ToString("yyyy-MM-dd HH:mm:ss"));

            // Placeholder so the variable is assigned on every path; each branch below replaces it
            // before the broadcast.
            TCP_Messages.ServerToClientMessages.OnlineMoviments_SC message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC();
            Employees objEmp = new Employees();
            Visitors objVis = new Visitors();

            // _deviceList is looked up by commonIdDevice, while the database-facing calls below
            // use idDevice; the connection found here is the one whose relays and LCD are driven.
            DeviceConnection objDevice = ((DeviceConnection)_deviceList[commonIdDevice]);

            //Is Visitor?
            bool isVis = objVis.IsVisitor(enrollNumber);

            // The visitor check runs on the raw number, so only employee numbers are mapped
            // through ConvertDeviceToInemNumber when the InemConverter parameter is on;
            // LoadEmployeeData then receives the converted number.
            if (_acTrack.Param.InemConverter && !objVis.IsVisitor(enrollNumber))
            {
                enrollNumber = CommonMethods.ConvertDeviceToInemNumber(enrollNumber);
            }
            //LE user data
            objEmp.LoadEmployeeData(enrollNumber);


            //Get default message
            string defaultLcdMessage = string.Empty;

            // Falls back to an empty string when no keyboard manager is registered for this
            // device; the value is written back to the LCD at the end of both outcomes to restore
            // the idle display.
            if (_devicesKeyManagers != null && _devicesKeyManagers.ContainsKey(commonIdDevice))
            {
                defaultLcdMessage = ((KeyboardManager)_devicesKeyManagers[commonIdDevice]).DefaultLCDMessage;
            }

            // Assigned true and never changed here; it is passed to the RegisterProcessed methods
            // so their access checks include schedules.
            bool mustCheckAccessSchedules = true;

            // An enroll number of -1 is treated as an unknown user: the deny relay fires and an
            // anonymous denied movement is broadcast without calling any Register method.
            if (enrollNumber == -1)
            {
                AccessUtils.AccessUtils.Log.Warn("HasEmployeeAccess : Employee nr -1 dont exist! ");
                _acTrack.Devs.DenyAccess(idDevice, objDevice, accessDoor.RelayDenyNumber);

                // Multidesfechadura connections are asked for the door name; other devices use the
                // name already on accessDoor. This branch checks TimeTrackDeviceType, whereas the
                // routing further down checks DeviceType.
                if (objDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.Multidesfechadura
                    || objDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MultidesfechaduraNew)
                {
                    string door = "";
                    // If getDoorName throws, the exception is logged and the door name stays
                    // empty, so the broadcast still goes out.
                    try
                    {
                        door = objDevice.getDoorName();
                    }
                    catch (Exception ex)
                    {
                        AccessUtils.AccessUtils.Log.Warn("HasEmployeeAccess : First - objDevice.getDoorName() Error! " + ex.Message);
                    }
                    // The name is the fixed "Anónimo" label and the direction comes from the
                    // door's configured DoorMovimentType, since no user data exists to derive them
                    // from.
                    message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                        enrollNumber.ToString(),
                        "Anónimo",
                        AccessUtils.Oids.oidMovimentsTypeAccessDenied,
                        deviceName,
                        door,
                        Moviments.GetMovimentDirectionStr(accessDoor.DoorMovimentType),
                        Moviments.GetMovInfoString(Moviments.MovInfoString.DeniedAnonymousUser),
                        AccessUtils.Oids.oidMovimentsTypeAccessDenied.ToString(),
                        accessDoor.IdDoor);
                }
                else
                {
                    message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                        enrollNumber.ToString(),
                        "Anónimo",
                        AccessUtils.Oids.oidMovimentsTypeAccessDenied,
                        deviceName,
                        accessDoor.DoorName,
                        Moviments.GetMovimentDirectionStr(accessDoor.DoorMovimentType),
                        Moviments.GetMovInfoString(Moviments.MovInfoString.DeniedAnonymousUser),
                        AccessUtils.Oids.oidMovimentsTypeAccessDenied.ToString(),
                        accessDoor.IdDoor);
                }


                objDevice.WriteToLCD(0, 0, defaultLcdMessage);
                broadcastTCPMessage(message.GetByteListFromObject());
            }
            else
            {
                AccessUtils.AccessUtils.Log.Debug("User exists!");

                // Resets MovimentType to the "-1" marker meaning no verdict from the device. Only
                // the biometric branch below overwrites it; RegisterVisitorMoviment treats "-1" as
                // a request to decide by device schedule instead of by a device verdict.
                accessDoor.MovimentType = "-1";
                #region Biometric Devices
                // Virdi biometric terminals supply their own verdict and direction: attState sets
                // the door direction and eventType sets the granted or denied type on accessDoor
                // before any registration.
                if (objDevice.DeviceType == DeviceConnection.DevicesType.Biometrico1FVV_Virdi
                    || objDevice.DeviceType == DeviceConnection.DevicesType.Biometrico4FVV_Virdi)
                {
                    // attState 0 maps to entry and 1 to exit; any other value leaves the door's
                    // configured direction unchanged.
                    if (attState == 0)
                    {
                        accessDoor.DoorMovimentType = AccessUtils.Oids.oidDoorMovimentTypeEntry;
                    }
                    else if (attState == 1)
                    {
                        accessDoor.DoorMovimentType = AccessUtils.Oids.oidDoorMovimentTypeExit;
                    }

                    // The event codes listed here produce a denied type, every other code a
                    // granted one. Example: eventType 22 gives oidMovimentsTypeAccessDenied,
                    // eventType 1 gives oidMovimentsTypeAccessGranted.
                    switch (eventType)
                    {
                        case 20:
                        case 21:
                        case 22:
                        case 23:
                        case 24:
                        case 25:
                        case 27:
                        case 28:
                        case 29:
                        case 30:
                        case 31:
                        case 33:
                        case 34:
                        case 35:
                        case 36:
                        case 37:
                        case 102:
                            accessDoor.MovimentType = Oids.oidMovimentsTypeAccessDenied;
                            break;
                        default:
                            accessDoor.MovimentType = Oids.oidMovimentsTypeAccessGranted;
                            break;
                    }

                    // A positive doorID selects a door on the device; the first row from
                    // GetInbioDoorName replaces accessDoor.DoorName when any row comes back. Zero
                    // or a negative value keeps the existing name.
                    if (doorID > 0)
                    {
                        Devices dev = new Devices();
                        DataTable dtDoor = dev.GetInbioDoorName(idDevice, doorID);
                        if (dtDoor != null && dtDoor.Rows.Count > 0)
                        {
                            accessDoor.DoorName = dtDoor.Rows[0]["doorName"].ToString();
                        }
                    }
                }
                #endregion

                // When MustDeviceProcessMoviments returns false, the four device types listed next
                // go to the plain Register methods, which take no device connection, and any other
                // type goes through the processed path with mustOpenCloseDoor false, so no grant
                // or deny call is made there. When it returns true, the else branch processes in
                // software with mustOpenCloseDoor true.
                if (!Devices.MustDeviceProcessMoviments(_acTrack.Devs.DtDevices, idDevice))
                {
                    AccessUtils.AccessUtils.Log.Debug("Devices.MustDeviceProcessMoviments: ");
                    #region If device is Control Access Device!

                    if (objDevice.DeviceType == DeviceConnection.DevicesType.Multidesfechadura
                        || objDevice.DeviceType == DeviceConnection.DevicesType.MultidesfechaduraNew || objDevice.DeviceType == DeviceConnection.DevicesType.Biometrico1FVV_Virdi
                        || objDevice.DeviceType == DeviceConnection.DevicesType.Biometrico4FVV_Virdi)
                    {
                        if (!isVis)
                        {
                            // Records the movement, then reads the result back from
                            // objEmp.EmpMoviments, so the message reflects the type, direction and
                            // info string stored there.
                            RegisterEmployeeMoviment(objEmp, enrollNumber, movimentDate, idDevice, accessDoor, verifyMethod, doorID, eventType, workCode);

                            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(
                                movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                                enrollNumber.ToString(),
                                objEmp.Name,
                                Moviments.GetMovimentTypeStr(objEmp.EmpMoviments.MovimentType),
                                deviceName,
                                accessDoor.DoorName,
                                Moviments.GetMovimentDirectionStr(objEmp.EmpMoviments.MovimentsDirectionType),
                                objEmp.EmpMoviments.InfoString,
                                objEmp.EmpMoviments.MovimentType.ToString(),
                                accessDoor.IdDoor);
                        }
                        else
                        {
                            // RegisterVisitorMoviment decides granted or denied from
                            // accessDoor.MovimentType and stores the result on objVis.VisitorMovs,
                            // which the message below reads.
                            RegisterVisitorMoviment(objVis, movimentDate, enrollNumber, idDevice, accessDoor, verifyMethod, cardReq.CardNumber, doorID);
                            string number = enrollNumber.ToString();
                            try
                            {
                                // If the visitor row allows master association, the first visitor
                                // listed under it is loaded into objVis and its number replaces
                                // the reported one, so the broadcast names that associated
                                // visitor. Any exception is logged and the message is still built.
                                DataTable dtVis = objVis.GetVisitor(objVis.IdVisitors, false);
                                if (dtVis != null && dtVis.Rows.Count > 0)
                                {
                                    if (Convert.ToBoolean(dtVis.Rows[0]["allowMasterAssociation"]))
                                    {
                                        DataTable dtVisAss = objVis.GetVisitorsAssociationsUnder(objVis.IdVisitors);
                                        if (dtVisAss != null && dtVisAss.Rows.Count > 0)
                                        {
                                            DataTable dtVisA = objVis.GetVisitor(dtVisAss.Rows[0]["idVisitorsUnder"].ToString(), false);
                                            if (dtVisA != null && dtVisA.Rows.Count > 0)
                                            {
                                                number = dtVisA.Rows[0]["number"].ToString();
                                                objVis.LoadVisitorData(Convert.ToInt32(number));
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex1)
                            {
                                AccessUtils.AccessUtils.Log.Error("", ex1);
                            }

                            // Uses the possibly replaced number and reads name and movement data
                            // from objVis after any reload above.
                            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(
                                movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                                number,
                                objVis.Name,
                                Moviments.GetMovimentTypeStr(objVis.VisitorMovs.MovimentType),
                                deviceName,
                                accessDoor.DoorName,
                                Moviments.GetMovimentDirectionStr(objVis.VisitorMovs.MovimentsDirectionType),
                                objVis.VisitorMovs.InfoString,
                                objVis.VisitorMovs.MovimentType.ToString(),
                                accessDoor.IdDoor);
                        }
                    }
                    else
                    {
                        // Devices outside the four listed types go through the full processing
                        // path, but with mustOpenCloseDoor false; the out parameter replaces
                        // message.
                        if (!isVis)
                        {
                            RegisterProcessedEmployeeMoviment(out message, enrollNumber, movimentDate, idDevice, verifyMethod, accessDoor, accessDoneByDoor, objEmp, objDevice,
                                                              deviceName, false, mustCheckAccessSchedules, commonIdDevice, doorID, tnaEvent, eventType, attState, workCode);
                        }
                        else
                        {
                            RegisterProcessedVisitorMoviment(out message, objVis, cardReq, enrollNumber, movimentDate, idDevice, verifyMethod, accessDoor, accessDoneByDoor,
                                                              deviceName, objDevice, false, mustCheckAccessSchedules, commonIdDevice, doorID);
                        }
                    }
                    #endregion
                }
                else
                {
                    AccessUtils.AccessUtils.Log.Debug("MustDeviceProcessMoviments: else");
                    #region Else - Process moviments via software

                    // Software processing: mustOpenCloseDoor true lets the Register methods grant
                    // or deny on the device relays after their checks.
                    if (!isVis)
                    {
                        AccessUtils.AccessUtils.Log.Debug("is employee");
                        RegisterProcessedEmployeeMoviment(out message, enrollNumber, movimentDate, idDevice, verifyMethod, accessDoor, accessDoneByDoor, objEmp, objDevice,
                                                          deviceName, true, mustCheckAccessSchedules, commonIdDevice, doorID, tnaEvent, eventType, attState, workCode);
                    }
                    else
                    {
                        AccessUtils.AccessUtils.Log.Debug("is visitor");
                        RegisterProcessedVisitorMoviment(out message, objVis, cardReq, enrollNumber, movimentDate, idDevice, verifyMethod, accessDoor, accessDoneByDoor,
                                                          deviceName, objDevice, true, mustCheckAccessSchedules, commonIdDevice, doorID);
                    }
                    #endregion
                }

                // Zone capacity is re-evaluated only for granted movements, so a default or denied
                // message skips it; the broadcast below follows for every outcome.
                if(message.IdMovimentType ==  Oids.oidMovimentsTypeAccessGranted)
                {
                    CheckAccessZoneCapacity(idDevice, "");
                }
                broadcastTCPMessage(message.GetByteListFromObject());

                // Restores the idle LCD text after the result has been broadcast.
                objDevice.WriteToLCD(0, 0, defaultLcdMessage);
            }
        }

        /// <summary>
        /// Handles a visitor in the processed path. It rejects movements already logged for this
        /// number and time, and refuses non-exit movements when the device's parking lot is full.
        /// HasVisitorAccess decides the rest, the relays are driven when mustOpenCloseDoor is set,
        /// and the message is built from objVis.VisitorMovs. On a duplicate, message stays the
        /// empty instance and no relay is touched.
        /// </summary>
        private void RegisterProcessedVisitorMoviment(out TCP_Messages.ServerToClientMessages.OnlineMoviments_SC message, Visitors objVis,
            CardRequisition cardReq, int enrollNumber,
            DateTime movimentDate, String idDevice,
            int verifyMethod, Doors accessDoor, bool accessDoneByDoor, String deviceName, DeviceConnection objDevice,
            bool mustOpenCloseDoor, bool mustCheckAccessSchedules, string commonIdDevice, int doorID)
        {
            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC();

            //BioMax fix to not duplicate last visitor process
            if (DateTime.Now < _lastBioMaxLastVisitorProcess.AddSeconds(3))
            {
                AccessUtils.AccessUtils.Log.Debug("Ignore moviment");
            }
            _lastBioMaxLastVisitorProcess = DateTime.Now;

            AccessUtils.AccessUtils.Log.Debug("RegisterProcessedVisitorMoviment");

            // Attaches the card requisition to the visitor so HasVisitorAccess below receives its
            // CardNumber.
            objVis.CardReq = cardReq;
            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC();
            VisitorMoviments visMov = new VisitorMoviments();
            // Duplicate detection keys on enroll number and movement date; a repeat is only
            // logged, and message keeps the empty instance created above.
            if (visMov.IsDuplicatedMovementLog(enrollNumber, movimentDate))
            {
                AccessUtils.AccessUtils.Log.Warn("Visitor nr : " + enrollNumber + " Moviment ignored ! moviment date : "
                                                    + movimentDate.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            else //if visitor movements are not duplicated
            {
                //Check if not parkingLot is full or empty before continue with Access!!!
                bool visitorAccessDone = true;
                // Parking lot gate: once actual occupation reaches or passes MaxCapacity, any
                // non-exit movement is refused before HasVisitorAccess runs. Example: MaxCapacity
                // 40 and ActualOcupation 40 on an entry gives visitorAccessDone false; the same
                // values on an exit go on to the access check.
                if (Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, idDevice))
                {//Parque Visitantes : STN2P..  Multidesfechadura

                    ParkingLots pl = new ParkingLots();
                    pl.LoadParkingLotsDataByDevice(idDevice);

                    if (pl.ActualOcupation >= pl.MaxCapacity && accessDoor.DoorMovimentType != Oids.oidDoorMovimentTypeExit)
                    {
                        AccessUtils.AccessUtils.Log.Debug("Parking Lot actual ocupation " + pl.ActualOcupation + " >= " + pl.MaxCapacity);
                        visitorAccessDone = false;
                    }
                }

                // HasVisitorAccess runs only when the parking lot check passed, and its result
                // alone then decides the outcome, using the tolerance, holiday and anti-passback
                // parameters from _acTrack.Param.
                if (visitorAccessDone)
                {
                    AccessUtils.AccessUtils.Log.Debug("accessGranted");
                    //Has Access - check visitor restrictions
                    visitorAccessDone = objVis.HasVisitorAccess(enrollNumber, idDevice, movimentDate, verifyMethod, accessDoor,
                                                                _acTrack.Param.AllowAccessOnHolidays, accessDoneByDoor, false, _acTrack.Param.ToleranceEntry, _acTrack.Param.ToleranceOut, mustCheckAccessSchedules,
                                                                objVis.CardReq.CardNumber, _acTrack.Param.IsAntiPassback, doorID, false);
                }
                string _visitorNumber;

                // Relays are driven only in software-processing mode; otherwise the verdict is
                // only reported.
                if (mustOpenCloseDoor)
                {
                    #region Open/Close Door

                    if (visitorAccessDone)
                    {
                        // With iRetryAccessNr 1 the loop runs once with iRetry 0, so GrantAccess
                        // is called a single time and the 5000 ms sleep applies only to later
                        // retries.
                        for (int iRetryAccessNr = 1, iSleepTime = 5000, iRetry = 0; iRetry < iRetryAccessNr; iRetry++)
                        {
                            if (iRetry != 0)
                            {
                                Thread.Sleep(iSleepTime);
                            }

                            _acTrack.Devs.GrantAccess(idDevice, objDevice, accessDoor.RelayNumber, -1);
                        }
                    }
                    else
                    {
                        // Denial uses the door's separate RelayDenyNumber rather than RelayNumber.
                        _acTrack.Devs.DenyAccess(idDevice, objDevice, accessDoor.RelayDenyNumber);
                    }
                    #endregion
                }

                // Same master association lookup as in ProcessNewMoviment: if allowed, the first
                // visitor under this one replaces the reported number and is loaded into objVis
                // before the message is built.
                _visitorNumber = enrollNumber.ToString();
                try
                {
                    DataTable dtVis = objVis.GetVisitor(objVis.IdVisitors, false);
                    if (dtVis != null && dtVis.Rows.Count > 0)
                    {
                        if (Convert.ToBoolean(dtVis.Rows[0]["allowMasterAssociation"]))
                        {
                            DataTable dtVisAss = objVis.GetVisitorsAssociationsUnder(objVis.IdVisitors);
                            if (dtVisAss != null && dtVisAss.Rows.Count > 0)
                            {
                                DataTable dtVisA = objVis.GetVisitor(dtVisAss.Rows[0]["idVisitorsUnder"].ToString(), false);
                                if (dtVisA != null && dtVisA.Rows.Count > 0)
                                {
                                    _visitorNumber = dtVisA.Rows[0]["number"].ToString();
                                    objVis.LoadVisitorData(Convert.ToInt32(_visitorNumber));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex1)
                {
                    AccessUtils.AccessUtils.Log.Error("", ex1);
                }

                // Type, direction and info string come from objVis.VisitorMovs as it stands after
                // the access check and any reload above.
                message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(
                    movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                    _visitorNumber,
                    objVis.Name,
                    Moviments.GetMovimentTypeStr(objVis.VisitorMovs.MovimentType),
                    deviceName,
                    accessDoor.DoorName,
                    Moviments.GetMovimentDirectionStr(objVis.VisitorMovs.MovimentsDirectionType),
                    objVis.VisitorMovs.InfoString,
                    objVis.VisitorMovs.MovimentType.ToString(),
                    accessDoor.IdDoor);
            }
        }

        /// <summary>
        /// Employee counterpart of the processed path. It skips duplicates and computes a parking
        /// lot flag that HasEmployeeAccess receives. On acceptance it stamps the gate's last open
        /// time. When mustOpenCloseDoor is set and the device is not a Multidesfechadura time-track
        /// type, it also updates lot occupation and drives the relays. Any exception is logged and
        /// swallowed, leaving message as last assigned.
        /// </summary>
        private void RegisterProcessedEmployeeMoviment(out TCP_Messages.ServerToClientMessages.OnlineMoviments_SC message, int enrollNumber,
            DateTime movimentDate, String idDevice,
            int verifyMethod, Doors accessDoor, bool accessDoneByDoor, Employees objEmp, DeviceConnection objDevice, String deviceName,
            bool mustOpenCloseDoor, bool mustCheckAccessSchedules, string commonIdDevice, int doorID, int tnaEvent, int eventType, int attState, string workCode)
        {
            AccessUtils.AccessUtils.Log.Debug("RegisterProcessedEmployeeMoviment");
            EmployeeMoviments employeeMoviment = new EmployeeMoviments();
            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC();

            try
            {
                // A movement already logged for this number and date returns at once with the
                // empty message, which the caller still broadcasts, and no relay is touched.
                if (employeeMoviment.IsDuplicatedMovimentLog(enrollNumber, movimentDate))
                {
                    AccessUtils.AccessUtils.Log.Warn("Employee nr : " + enrollNumber + " Moviment ignored ! moviment date : "
                                     + movimentDate.ToString("yyyy-MM-dd HH:mm:ss"));
                    return;
                }

                bool _acceptMov = true;

                //## Parking Lot Capacity Control
                ParkingLots pl = new ParkingLots();
                // Stays true unless this device controls a parking lot and the loaded data shows
                // it full for entries or empty for exits; it is only an input to
                // HasEmployeeAccess, not a verdict on its own.
                bool _parkingLotAccess = true;
                if (Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, idDevice))
                {
                    pl.LoadParkingLotsDataByDevice(idDevice);

                    string groupNumber = objEmp.GetEmployeeGroupFromNumber(enrollNumber);
                    // The capacity checks use the lot referenced by _in_Out_Sequence.PLotSensors
                    // and run only when that load returns true; if it fails, _parkingLotAccess
                    // stays true.
                    bool bLoadData = pl.LoadParkingLotsData(_in_Out_Sequence.PLotSensors.IdParkingLots);

                    if (bLoadData)
                    {
                        // Group "02" is exempt from both checks. Equality is used: with
                        // MaxCapacity 100, an entry is flagged at ActualOcupation 100, and an exit
                        // is flagged only when ActualOcupation is 0.
                        if ((pl.ActualOcupation == pl.MaxCapacity) &&
                            accessDoor.DoorMovimentType == Oids.oidDoorMovimentTypeEntry && groupNumber != "02")
                        {
                            AccessUtils.AccessUtils.Log.Debug("Parking Lot actual ocupation " + pl.ActualOcupation + " ==" + pl.MaxCapacity);
                            _parkingLotAccess = false;
                        }
                        if ((pl.ActualOcupation == 0) && accessDoor.DoorMovimentType == Oids.oidDoorMovimentTypeExit && groupNumber != "02")
                        {
                            AccessUtils.AccessUtils.Log.Debug("Parking Lot actual ocupation " + pl.ActualOcupation + " == 0");
                            _parkingLotAccess = false;
                        }
                    }
                }

                if (_acceptMov)
                {
                    // _acceptMov is always true at this point, so HasEmployeeAccess decides; it
                    // receives the parking flag along with the holiday, vacation, absence and
                    // tolerance parameters.
                    _acceptMov = objEmp.HasEmployeeAccess(enrollNumber, idDevice, movimentDate, verifyMethod, accessDoor,
                        _acTrack.Param.AllowAccessOnHolidays, _acTrack.Param.AllowAccessOnVacations, _acTrack.Param.AllowAccessOnAbsences,
                        accessDoneByDoor, _acTrack.Param.ToleranceEntry, _acTrack.Param.ToleranceOut, mustCheckAccessSchedules, _parkingLotAccess,
                        doorID, tnaEvent, eventType, attState, workCode, false);
                }

                if (_acceptMov)
                {
                    // On acceptance the first gate linked to this device gets its last open time
                    // set to the server clock, not to movimentDate.
                    Gates g = new Gates();
                    DataTable dtGate = g.GetGatesDetailsByDevice(idDevice);
                    if (dtGate != null && dtGate.Rows.Count > 0)
                    {
                        g.UpdateGatesLastOpen(dtGate.Rows[0]["idGates"].ToString(), DateTime.Now);
                    }
                }

                // Relays and occupancy are handled only in software-processing mode and never for
                // Multidesfechadura time-track devices; for those the movement is still checked
                // and reported.
                if (mustOpenCloseDoor && objDevice.TimeTrackDeviceType != DeviceConnection.TimeTrackDevicesType.Multidesfechadura
                    && objDevice.TimeTrackDeviceType != DeviceConnection.TimeTrackDevicesType.MultidesfechaduraNew)
                {
                    if (_acceptMov)
                    {
                        //##### Parking Lot Controler
                        if (Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, idDevice))
                        {
                            //Update parkingLot Ocupation
                            string groupNumber = objEmp.GetEmployeeGroupFromNumber(enrollNumber);
                            // Occupation changes only for accepted entries or exits outside group
                            // "02". An entry increments and an exit decrements; each change is
                            // persisted with UpdateActualOcupation and broadcast as a
                            // ParkingLotCount_SC carrying lot id, capacity and new count. Other
                            // direction types leave the count unchanged.
                            if (accessDoor.DoorMovimentType == Oids.oidDoorMovimentTypeEntry & _acceptMov && groupNumber != "02")
                            {
                                pl.IncrementActualOcupation();
                                pl.UpdateActualOcupation();
                                //Send Capacity Update by TCP
                                TCP_Messages.ServerToClientMessages.ParkingLotCount_SC parkingLotCountMsg =
                                    new TCP_Messages.ServerToClientMessages.ParkingLotCount_SC(pl.IdParkingLots, pl.MaxCapacity, pl.ActualOcupation);
                                broadcastTCPMessage(parkingLotCountMsg.GetByteListFromObject());
                            }
                            else if (accessDoor.DoorMovimentType == Oids.oidDoorMovimentTypeExit & _acceptMov && groupNumber != "02")
                            {
                                pl.DecrementActualOcupation();
                                pl.UpdateActualOcupation();
                                //Send Capacity Update by TCP
                                TCP_Messages.ServerToClientMessages.ParkingLotCount_SC parkingLotCountMsg =
                                    new TCP_Messages.ServerToClientMessages.ParkingLotCount_SC(pl.IdParkingLots, pl.MaxCapacity, pl.ActualOcupation);
                                broadcastTCPMessage(parkingLotCountMsg.GetByteListFromObject());
                            }
                        }

                        AccessUtils.AccessUtils.Log.Debug("Employee nr : " + enrollNumber + " Access GRANTED ");
                        // Clients are sent the new occupation count before GrantAccess is called.
                        _acTrack.Devs.GrantAccess(idDevice, objDevice, accessDoor.RelayNumber, -1);
                    }
                    else
                    {
                        AccessUtils.AccessUtils.Log.Debug("Employee nr : " + enrollNumber + " Access DENIED ");
                        _acTrack.Devs.DenyAccess(idDevice, objDevice, accessDoor.RelayDenyNumber);
                    }
                }

                // Built for accepted and refused movements alike, reading type, direction and info
                // string from objEmp.EmpMoviments.
                message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(
                    movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                    enrollNumber.ToString(),
                    objEmp.Name,
                    Moviments.GetMovimentTypeStr(objEmp.EmpMoviments.MovimentType),
                    deviceName,
                    accessDoor.DoorName,
                    Moviments.GetMovimentDirectionStr(objEmp.EmpMoviments.MovimentsDirectionType),
                    objEmp.EmpMoviments.InfoString,
                    objEmp.EmpMoviments.MovimentType.ToString(),
                    accessDoor.IdDoor);
            }
            catch (Exception ex)
            {
                // Errors are logged with the exception and not rethrown, so ProcessNewMoviment
                // goes on to broadcast and reset the LCD.
                AccessUtils.AccessUtils.Log.Error("Error RegisterProcessedEmployeeMoviment: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Registers a visitor moviment on the database
        /// </summary>
        /// <param name="objVisitor"></param>
        /// <param name="date"></param>
        /// <param name="enrollNumber"></param>
        /// <param name="idDevice"></param>
        /// <param name="accessDoor"></param>
        /// <param name="verifyMethod"></param>
        /// <param name="cardNumber"></param>
        /// <param name="doorID"></param>
        private void RegisterVisitorMoviment(Visitors objVisitor, DateTime date, int enrollNumber, String idDevice,
            Doors accessDoor, int verifyMethod, string cardNumber, int doorID)
        {
            // Starts from a fresh VisitorMoviments and granted defaults; both values are
            // overwritten on every branch of the loaded-visitor case.
            objVisitor.VisitorMovs = new VisitorMoviments();
            string movType = Oids.oidMovimentsTypeAccessGranted;

            string movInfoStr = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessGranted);

            // When LoadVisitorData fails, a denied NotVisitor movement with visitor id "1" is
            // placed on VisitorMovs for the caller's message; AddMoveDB is called only on the
            // loaded-visitor branch.
            if (!objVisitor.LoadVisitorData(enrollNumber))
            {
                /*
                 * Visitor is not active..
                 */
                objVisitor.VisitorMovs = new VisitorMoviments("1",
                                                date.Day,
                                                date.Month,
                                                date.Year,
                                                date,
                                                Oids.oidMovimentsTypeAccessDenied,
                                                idDevice,
                                                string.Empty,
                                                false,
                                                Moviments.GetMovInfoString(Moviments.MovInfoString.NotVisitor),
                                                accessDoor,
                                                accessDoor.DoorMovimentType,
                                                cardNumber, doorID);//NAO EXISTE VISITANTE
                AccessUtils.AccessUtils.Log.Warn("HasVisitorsAccess : Visitors nr " + enrollNumber + " is not identify: idDev " + idDevice
                                                 + ", idDoor : " + accessDoor.IdDoor);
            }
            else
            {

                #region is visitor... check PointsSchedules
                // The "-1" marker means the device gave no verdict, as set in ProcessNewMoviment
                // and kept for non-biometric devices, so access is decided here from AllowAcess
                // and the device schedule.
                if (accessDoor.MovimentType == "-1")
                {
                    DevicesSchedules devSchedules = new DevicesSchedules();

                    // IsMovementInSchedule replaces devSchedules through its out parameter, and
                    // that instance supplies the hour interval appended to the granted info
                    // string.
                    bool bIsMovementInSchedule = devSchedules.IsMovementInSchedule(idDevice, date, out devSchedules);

                    if (objVisitor.AllowAcess & bIsMovementInSchedule)
                    {
                        movType = AccessUtils.Oids.oidMovimentsTypeAccessGranted;
                        movInfoStr = Moviments.GetMovInfoString(Moviments.MovInfoString.VisitorAccessGrantedSchedule)
                                     + devSchedules.GetStringHourInterval();
                    }
                    else
                    {
                        movType = AccessUtils.Oids.oidMovimentsTypeAccessDenied;
                        // Denial reason: VisitorNotAllowedAccess when the visitor itself is
                        // barred, otherwise AccessDenied, which here means the movement fell
                        // outside the device schedule.
                        if (!objVisitor.AllowAcess)
                        {
                            movInfoStr = Moviments.GetMovInfoString(Moviments.MovInfoString.VisitorNotAllowedAccess);
                        }
                        else
                        {
                            movInfoStr = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessDenied);
                        }
                    }
                }
                else
                {
                    // Otherwise the verdict set from the biometric event code is used: granted
                    // stays granted, and anything else is recorded as denied for a forbidden
                    // device.
                    if (accessDoor.MovimentType == AccessUtils.Oids.oidMovimentsTypeAccessGranted)
                    {
                        movType = AccessUtils.Oids.oidMovimentsTypeAccessGranted;
                        movInfoStr = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessGranted);
                    }
                    else
                    {
                        movType = AccessUtils.Oids.oidMovimentsTypeAccessDenied;
                        movInfoStr = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessDeniedForbiddenDevice);//Acesso não realizado, não existem zonas de acesso para o Visitante
                    }
                }
                /* To add or not to add moviment in VisitorMoviments table */

                objVisitor.VisitorMovs.AddMovimentsVisitorLogs(objVisitor.IdVisitors, date, date.Day, date.Month, date.Year,
                                                                verifyMethod, idDevice,
                                                                accessDoor.IdDoor, accessDoor.DoorMovimentType.ToString(), cardNumber);

                // After the raw log from AddMovimentsVisitorLogs above, VisitorMovs is replaced by
                // the evaluated movement and stored with AddMoveDB(false); the caller's message
                // reads this replacement.
                objVisitor.VisitorMovs = new VisitorMoviments(objVisitor.IdVisitors,
                                                            date.Day,
                                                            date.Month,
                                                            date.Year,
                                                            date,
                                                            movType,
                                                            idDevice,
                                                            string.Empty,
                                                            false,
                                                            movInfoStr,
                                                            accessDoor,
                                                            accessDoor.DoorMovimentType,
                                                            cardNumber, doorID);
                objVisitor.VisitorMovs.AddMoveDB(false);

                AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + enrollNumber + " is not active: idDev " + idDevice
                                                     + ", idDoor : " + accessDoor.IdDoor);

                #endregion


            }
        }

    }
}
