/*
 * Handles events raised by device connections: licence-plate reads, people-count reports,
 * controller trigger events, keypad key presses with their completed keyboard results, and device
 * connection errors. Most handlers first refresh the device's last-communication time, then read
 * gates, zones, employees or visitors from the database to decide whether to pulse a relay, unlock
 * doors or record a movement. Plate reads on a device that belongs to a gate, and every connection
 * error, end by broadcasting a server-to-client TCP message. Key presses go to one keyboard
 * manager per device, kept in _devicesKeyManagers. That manager's result event returns to
 * keyManag_OnResultKeyboard, which resolves an enrol number and hands it to ProcessNewMoviment.
 * Card-plus-password checks read the shared _readedCardNumber field, which the keypad's Others key
 * resets to "0".
 */
using System;
using System.IO;
using System.Threading;
using System.Data;
using System.Collections;
using System.Windows.Forms;
using System.Linq;
using AccessEntities = AccessLogic.AccessEntities;
using AccessLogic;
using AccessUtils;
using AccessDevices = AccessLogic.AccessDevices;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        /// <summary>
        /// Processes one plate read. It stores the captured image, finds the gate that the reading
        /// device belongs to, and matches the plate to an employee or visitor. It then opens the
        /// gate's relay when access checks pass, or builds a denied message, and broadcasts the
        /// outcome. If no gate is found for the device, nothing is opened or broadcast. Any
        /// exception outside the inner try blocks ends processing at the outer catch, with no
        /// broadcast.
        /// </summary>
        void _device_OnLprPlateReceived(object sender, DeviceConnections.LprPlateReceived e)
        {
            AccessUtils.AccessUtils.Log.Debug(string.Format("_device_OnLprPlateReceived:  ip: {0}, name: {1}, plate: {2}, file: {3} ", e.Ip, e.DeviceName, e.Plate, e.FileName));


            try
            {
                // The id carried by the event is only a fallback. When a device row matches the
                // sender's IP, the first matching row's idDevices replaces it, and all later
                // lookups use that id.
                string idDevice = e.IdDevice;
                AccessDevices.Devices devices = new AccessDevices.Devices();
                DataTable dtDevice = devices.GetDevicesByIp(e.Ip);
                if (dtDevice != null && dtDevice.Rows.Count > 0)
                {
                    idDevice = dtDevice.Rows[0]["idDevices"].ToString();
                }

                


                UpdateDeviceLastCommunication(idDevice);

                // "-1" means no LPR record was stored. Both the employee and visitor branches
                // check this value before linking the stored record to the movement that resulted.
                string lastLprIdLprInfo = "-1";

                AccessEntities.Gates gates = new AccessEntities.Gates();
                // Image storage has its own try so that a failed read, insert or delete is logged
                // and the access decision still runs, with lastLprIdLprInfo left at "-1" unless
                // the insert already returned.
                try
                {
                    if (File.Exists(e.FileName))
                    {
                        byte[] plateImage = File.ReadAllBytes(e.FileName);

                        lastLprIdLprInfo = gates.AddLprInfoReceived(e.FileName, plateImage, e.Plate,idDevice);

                        // The file is deleted only after the insert returns. If reading or
                        // inserting throws, the image file stays on disk.
                        File.Delete(e.FileName);
                        AccessUtils.AccessUtils.Log.Debug(string.Format("idLprInfoReceived: {0} ", lastLprIdLprInfo));
                    }

                }
                catch (Exception ex)
                {
                    AccessUtils.AccessUtils.Log.Error("", ex);
                }

                // Only the first gate row for the device is used. Its idDeviceOpen can differ from
                // the reading device, so the relay pulsed may belong to another controller.
                DataTable dtGates = gates.GetGatesDetailsByDevice(idDevice);
                if (dtGates != null && dtGates.Rows.Count > 0)
                {
                    DataRow rGates = dtGates.Rows[0];

                    string idDeviceOpen = rGates["idDeviceOpen"].ToString();
                    string relayOpen = rGates["relayOpen"].ToString();
                    string direction = rGates["idMovimentsDirection"].ToString();

                    #region Get Relay Number

                    // Maps the gate's relay identifier to a relay index. For example, a relayOpen
                    // equal to oidRelay3 gives 3. A value matching none of the four leaves 0, and
                    // that 0 is still passed to GrantAccess.
                    int intRelayNumber = 0;
                    if (relayOpen == AccessUtils.Oids.oidRelay1)
                    {
                        intRelayNumber = 1;
                    }
                    else if (relayOpen == AccessUtils.Oids.oidRelay2)
                    {
                        intRelayNumber = 2;
                    }
                    else if (relayOpen == AccessUtils.Oids.oidRelay3)
                    {
                        intRelayNumber = 3;
                    }
                    else if (relayOpen == AccessUtils.Oids.oidRelay4)
                    {
                        intRelayNumber = 4;
                    }

                    #endregion

                    #region Process Card


                    string receivedPlate = e.Plate;


                    // Starts as a default-constructed message. Each branch below replaces it, and
                    // whatever it holds when the branches finish is what gets broadcast.
                    TCP_Messages.ServerToClientMessages.OnlineMoviments_SC _oEMoviments_SC = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC();
                    AccessUtils.AccessUtils.Log.Debug("Process plate: " + receivedPlate);

                    AccessEntities.Employees emp = new AccessEntities.Employees();
                    // The plate lookup returns a row that carries both idEmployees and idVisitors.
                    // Only the first row is used, and if no row is found the plate is reported as
                    // unrecognised.
                    DataTable dtEmpPlate = emp.GetEmployeePlate(receivedPlate);
                    if (dtEmpPlate != null && dtEmpPlate.Rows.Count > 0)
                    {
                        AccessDevices.Doors door = new AccessDevices.Doors();
                        // The gate's direction sets the door's movement type. Entry and exit map
                        // directly, and any other value, including an empty one, falls to
                        // entry-exit.
                        if (direction == AccessUtils.Oids.oidMovimentsDirectionEntry)
                        {
                            door.DoorMovimentType = AccessUtils.Oids.oidDoorMovimentTypeEntry;
                        }
                        else if (direction == AccessUtils.Oids.oidMovimentsDirectionExit)
                        {
                            door.DoorMovimentType = AccessUtils.Oids.oidDoorMovimentTypeExit;
                        }
                        else
                        {
                            door.DoorMovimentType = AccessUtils.Oids.oidDoorMovimentTypeEntryExit;

                        }

                        string idEmployee = dtEmpPlate.Rows[0]["idEmployees"].ToString();
                        string idVisitor = dtEmpPlate.Rows[0]["idVisitors"].ToString();

                        // The employee id is tested first, so a row holding both ids is treated as
                        // an employee and the visitor id is ignored.
                        if (idEmployee != "")
                        {
                            DataTable dataT = emp.GetEmployee(idEmployee, false);

                            if (dataT != null && dataT.Rows.Count > 0)
                            {
                                // A null or non-numeric number column throws here and lands in the
                                // outer catch, so no message is broadcast for this read.
                                int number = Convert.ToInt32(dataT.Rows[0]["number"]);
                                // The check uses the current time and the reader's device id, not
                                // idDeviceOpen. Both outcome messages below read their direction,
                                // info string and type string from emp.EmpMoviments after this
                                // call.
                                bool hasPerm = emp.HasEmployeeAccess(number, idDevice, DateTime.Now, 1, door, _acTrack.Param.AllowAccessOnHolidays, _acTrack.Param.AllowAccessOnVacations, _acTrack.Param.AllowAccessOnAbsences, false, _acTrack.Param.ToleranceEntry, _acTrack.Param.ToleranceOut, true, true, -1, -1, -1, -1, "-1", false);

                                if (hasPerm)
                                {

                                    // The gate's last-open time is written before the relay
                                    // command, so it is recorded even if GrantAccess then fails.
                                    gates.UpdateGatesLastOpen(dtGates.Rows[0]["idGates"].ToString(), DateTime.Now);

                                    AccessUtils.AccessUtils.Log.Debug("Acesso garantido ao utilizador: ");
                                    // The connection is looked up under the opening device's id. A
                                    // missing entry yields null, and that null is passed to
                                    // GrantAccess unchanged.
                                    DeviceConnections.DeviceConnection deviceConn = (DeviceConnections.DeviceConnection)_deviceList[idDeviceOpen];
                                    _acTrack.Devs.GrantAccess(idDeviceOpen, deviceConn, intRelayNumber, -1);

                                    _oEMoviments_SC = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(
                                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), number.ToString(), dataT.Rows[0]["name"].ToString(),
                                        AccessEntities.Moviments.GetMovimentTypeStr(emp.EmpMoviments.MovimentType), e.DeviceName, "",
                                         AccessEntities.Moviments.GetMovimentDirectionStr(emp.EmpMoviments.MovimentsDirectionType),
                                        emp.EmpMoviments.InfoString, emp.EmpMoviments.MovimentType.ToString(),
                                        "");

                                }
                                else
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Utilizador sem permissão de acesso: ");
                                    // On denial the displayed type is forced to access denied,
                                    // while the info and type-string fields still come from
                                    // emp.EmpMoviments.
                                    _oEMoviments_SC = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(
                                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), number.ToString(), dataT.Rows[0]["name"].ToString(),
                                         AccessEntities.Moviments.GetMovimentTypeStr(AccessUtils.Oids.oidMovimentsTypeAccessDenied), e.DeviceName, "",
                                        AccessEntities.Moviments.GetMovimentDirectionStr(emp.EmpMoviments.MovimentsDirectionType),
                                        emp.EmpMoviments.InfoString, emp.EmpMoviments.MovimentType.ToString(),
                                        "");
                                }

                                // Links the stored plate image to the employee and the movement id
                                // held by EmpMoviments. This runs for both granted and denied
                                // results, but only when the image insert returned an id.
                                if (lastLprIdLprInfo != "-1")
                                {
                                    gates.UpdateLprInfoReceived(lastLprIdLprInfo, idEmployee, "", emp.EmpMoviments.IdMovimentsEmployees);
                                }
                            }
                            else
                            {
                                AccessUtils.AccessUtils.Log.Debug("Utilizador não reconhecido: ");
                                // The plate matched an employee id with no employee record. This
                                // is reported as an invalid card, with number "-1" and the entry
                                // direction.
                                _oEMoviments_SC = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(
                                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "-1", "DESCONHECIDO",
                                     AccessEntities.Moviments.GetMovimentTypeStr(AccessUtils.Oids.oidMovimentsTypeAccessDenied), e.DeviceName, "",
                                    AccessEntities.Moviments.GetMovimentDirectionStr(AccessUtils.Oids.oidMovimentsDirectionEntry),
                                    AccessEntities.Moviments.GetMovInfoString(AccessLogic.AccessEntities.Moviments.MovInfoString.InvalidCard), AccessUtils.Oids.oidMovimentsTypeAccessDenied.ToString(),
                                    "");
                            }
                        }
                        else if (idVisitor != "")
                        {
                            AccessEntities.Visitors visitor = new AccessEntities.Visitors();

                            DataTable dtV = visitor.GetVisitor(idVisitor, false);

                            if (dtV != null && dtV.Rows.Count > 0)
                            {
                                #region Test Antipassback

                                // Zero disables each limit. The antipassback check below runs only
                                // when at least one count limit is positive.
                                int antiPassbackEntryMinutes = 0;
                                int numberMaxEntry = 0;
                                int numberMaxExit = 0;

                                // These columns are read in order. If the first conversion throws,
                                // all three stay 0; if a later one throws, only the columns before
                                // it are set. The failure is logged and processing continues.
                                try
                                {
                                    antiPassbackEntryMinutes = Convert.ToInt32(dtGates.Rows[0]["entryMinutes"]);
                                    numberMaxEntry = Convert.ToInt32(dtGates.Rows[0]["numberEntries"]);
                                    numberMaxExit = Convert.ToInt32(dtGates.Rows[0]["numberExits"]);
                                }
                                catch (Exception ex)
                                {
                                    AccessUtils.AccessUtils.Log.Error("", ex);
                                }

                                bool hasAccess = true;
                                if (numberMaxEntry > 0 || numberMaxExit > 0)
                                {
                                    // The counting window defaults to the last 24 hours. A
                                    // positive entryMinutes narrows it, so 30 counts only
                                    // movements from the last 30 minutes.
                                    DateTime dtStart = DateTime.Now.AddDays(-1);

                                    if (antiPassbackEntryMinutes > 0)
                                    {
                                        dtStart = DateTime.Now.AddMinutes(-antiPassbackEntryMinutes);
                                    }

                                    AccessLogic.AccessEntities.VisitorMoviments visM = new AccessEntities.VisitorMoviments();
                                    DataTable dtVM = visM.GetMovimentVisitorsFromInterval(idVisitor, dtStart, DateTime.Now);
                                    // Selects the visitor's movements in the window that match the
                                    // first pair of literal direction and movement-type ids. The
                                    // count of these rows is compared against numberMaxEntry.
                                    DataRow[] visMovsEntry = dtVM.Select("idMovimentsDirection = '9e2bd17b-a423-48be-b412-8d1b898cd3df' AND movimentType = '36fed3ea-aede-4fa4-b826-b2e647d372b4' ");
                                    // For example, with numberEntries 3 and three matching rows in
                                    // the window, the visitor is refused. A denied movement is
                                    // stored and the message reports the maximum-entries reason.
                                    if (numberMaxEntry > 0 && visMovsEntry.Length >= numberMaxEntry)
                                    {
                                        try
                                        {
                                            AccessUtils.AccessUtils.Log.Debug("Number de entradas atingido");
                                            // The denied movement is written to the database here,
                                            // so refusals from antipassback are recorded even
                                            // though HasVisitorAccess is never called.
                                            visitor.VisitorMovs = new AccessLogic.AccessEntities.VisitorMoviments(idVisitor, DateTime.Now.Day, DateTime.Now.Month, DateTime.Now.Year, DateTime.Now, AccessUtils.Oids.oidMovimentsTypeAccessDenied, idDevice, "", false, AccessLogic.AccessEntities.Moviments.GetMovInfoString(AccessLogic.AccessEntities.Moviments.MovInfoString.MaxEntriesNumberReached), door, AccessUtils.Oids.oidDoorMovimentTypeEntry, "", -1);
                                            visitor.VisitorMovs.AddMoveDB(false);

                                            _oEMoviments_SC = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(
                                                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), dtV.Rows[0]["number"].ToString(), dtV.Rows[0]["name"].ToString(),
                                                AccessEntities.Moviments.GetMovimentTypeStr(AccessUtils.Oids.oidMovimentsTypeAccessDenied), e.DeviceName, "",
                                                AccessEntities.Moviments.GetMovimentDirectionStr(AccessUtils.Oids.oidMovimentsDirectionEntry),
                                                AccessEntities.Moviments.GetMovInfoString(AccessLogic.AccessEntities.Moviments.MovInfoString.MaxEntriesNumberReached), AccessUtils.Oids.oidMovimentsTypeAccessDenied.ToString(),
                                                "");
                                            // hasAccess is cleared only if recording and message
                                            // building succeed. If they throw, the exception is
                                            // logged and the visitor still proceeds to the normal
                                            // permission check.
                                            hasAccess = false;
                                        }
                                        catch (Exception ex)
                                        {
                                            AccessUtils.AccessUtils.Log.Error("", ex);
                                        }
                                    }
                                    // Same count for the second literal direction id, compared
                                    // against numberMaxExit. Both checks always run, so if both
                                    // limits are reached, the exit message replaces the entry one.
                                    DataRow[] visMovsExit = dtVM.Select("idMovimentsDirection = 'd4a7affe-5bb3-421f-a164-9165291a737f' AND movimentType = '36fed3ea-aede-4fa4-b826-b2e647d372b4' ");
                                    if (numberMaxExit > 0 && visMovsExit.Length >= numberMaxExit)
                                    {
                                        try
                                        {
                                            AccessUtils.AccessUtils.Log.Debug("Number de saídas atingido");
                                            visitor.VisitorMovs = new AccessLogic.AccessEntities.VisitorMoviments(idVisitor, DateTime.Now.Day, DateTime.Now.Month, DateTime.Now.Year, DateTime.Now, AccessUtils.Oids.oidMovimentsTypeAccessDenied, idDevice, "", false, AccessLogic.AccessEntities.Moviments.GetMovInfoString(AccessLogic.AccessEntities.Moviments.MovInfoString.MaxExitNumberReached), door, AccessUtils.Oids.oidDoorMovimentTypeExit, "", -1);
                                            visitor.VisitorMovs.AddMoveDB(false);

                                            _oEMoviments_SC = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(
                                                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), dtV.Rows[0]["number"].ToString(), dtV.Rows[0]["name"].ToString(),
                                                AccessEntities.Moviments.GetMovimentTypeStr(AccessUtils.Oids.oidMovimentsTypeAccessDenied), e.DeviceName, "",
                                                AccessEntities.Moviments.GetMovimentDirectionStr(AccessUtils.Oids.oidMovimentsDirectionExit),
                                                AccessEntities.Moviments.GetMovInfoString(AccessLogic.AccessEntities.Moviments.MovInfoString.MaxExitNumberReached), AccessUtils.Oids.oidMovimentsTypeAccessDenied.ToString(),
                                                "");
                                            hasAccess = false;
                                        }
                                        catch (Exception ex)
                                        {
                                            AccessUtils.AccessUtils.Log.Error("", ex);
                                        }
                                    }

                                }
                                #endregion
                                // Runs only when no antipassback limit was hit, or when a limit
                                // was hit but recording it failed.
                                if (hasAccess)
                                {
                                    // Gives the visitor a fresh card requisition before the
                                    // permission check runs.
                                    visitor.CardReq = new AccessEntities.CardRequisition();
                                    int number = Convert.ToInt32(dtV.Rows[0]["number"]);
                                    // Permission is checked with vacations and absences passed as
                                    // false, unlike the employee path, which passes the configured
                                    // parameters.
                                    bool hasPerm = visitor.HasVisitorAccess(number, idDevice, DateTime.Now, 1, door, _acTrack.Param.AllowAccessOnHolidays, false, false, _acTrack.Param.ToleranceEntry, _acTrack.Param.ToleranceOut, true, "", false, -1, true);

                                    if (hasPerm)
                                    {

                                        gates.UpdateGatesLastOpen(dtGates.Rows[0]["idGates"].ToString(), DateTime.Now);

                                        AccessUtils.AccessUtils.Log.Debug("Acesso garantido ao visitate: ");
                                        DeviceConnections.DeviceConnection deviceConn = (DeviceConnections.DeviceConnection)_deviceList[idDeviceOpen];
                                        _acTrack.Devs.GrantAccess(idDeviceOpen, deviceConn, intRelayNumber, -1);
                                        // Building the message reads visitor.VisitorMovs. If that
                                        // throws, the error is logged, the relay has already been
                                        // pulsed, and the previous message is kept.
                                        try
                                        {
                                            _oEMoviments_SC = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(
                                                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), number.ToString(), dtV.Rows[0]["name"].ToString(),
                                                AccessEntities.Moviments.GetMovimentTypeStr(visitor.VisitorMovs.MovimentType), e.DeviceName, "",
                                                AccessEntities.Moviments.GetMovimentDirectionStr(visitor.VisitorMovs.MovimentsDirectionType),
                                                visitor.VisitorMovs.InfoString, visitor.VisitorMovs.MovimentType.ToString(),
                                                "");

                                        }
                                        catch (Exception ex)
                                        {
                                            AccessUtils.AccessUtils.Log.Error("", ex);
                                        }

                                    }
                                    else
                                    {
                                        try
                                        {
                                            AccessUtils.AccessUtils.Log.Debug("Visitante sem permissão de acesso: ");
                                            _oEMoviments_SC = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(
                                                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), number.ToString(), dtV.Rows[0]["name"].ToString(),
                                                AccessEntities.Moviments.GetMovimentTypeStr(AccessUtils.Oids.oidMovimentsTypeAccessDenied), e.DeviceName, "",
                                                AccessEntities.Moviments.GetMovimentDirectionStr(visitor.VisitorMovs.MovimentsDirectionType),
                                                visitor.VisitorMovs.InfoString, visitor.VisitorMovs.MovimentType.ToString(),
                                                "");
                                        }
                                        catch (Exception ex)
                                        {
                                            AccessUtils.AccessUtils.Log.Error("", ex);
                                        }
                                    }
                                }
                                // Links the stored image to the visitor and visitor.VisitorMovs'
                                // movement id. This runs whether access was granted, denied or
                                // refused by antipassback.
                                if (lastLprIdLprInfo != "-1")
                                {
                                    gates.UpdateLprInfoReceived(lastLprIdLprInfo, "", idVisitor, visitor.VisitorMovs.IdMovimentsVisitors);
                                }
                            }
                            else
                            {
                                AccessUtils.AccessUtils.Log.Debug("Utilizador não reconhecido: ");
                                // The visitor id had no visitor record, which is reported the same
                                // way as an unknown employee.
                                _oEMoviments_SC = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(
                                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "-1", "DESCONHECIDO",
                                     AccessEntities.Moviments.GetMovimentTypeStr(AccessUtils.Oids.oidMovimentsTypeAccessDenied), e.DeviceName, "",
                                    AccessEntities.Moviments.GetMovimentDirectionStr(AccessUtils.Oids.oidMovimentsDirectionEntry),
                                    AccessEntities.Moviments.GetMovInfoString(AccessLogic.AccessEntities.Moviments.MovInfoString.InvalidCard), AccessUtils.Oids.oidMovimentsTypeAccessDenied.ToString(),
                                    "");
                            }
                        }
                        else
                        {
                            // The plate row had neither an employee nor a visitor id.
                            AccessUtils.AccessUtils.Log.Debug("Utilizador não reconhecido: ");
                            _oEMoviments_SC = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(
                                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "-1", "DESCONHECIDO",
                                 AccessEntities.Moviments.GetMovimentTypeStr(AccessUtils.Oids.oidMovimentsTypeAccessDenied), e.DeviceName, "",
                                AccessEntities.Moviments.GetMovimentDirectionStr(AccessUtils.Oids.oidMovimentsDirectionEntry),
                                AccessEntities.Moviments.GetMovInfoString(AccessLogic.AccessEntities.Moviments.MovInfoString.InvalidCard), AccessUtils.Oids.oidMovimentsTypeAccessDenied.ToString(),
                                "");
                        }

                    }
                    else
                    {
                        // No row matched the plate at all.
                        AccessUtils.AccessUtils.Log.Debug("Tag não reconhecida: ");
                        _oEMoviments_SC = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "-1", "DESCONHECIDO",
                            AccessEntities.Moviments.GetMovimentTypeStr(AccessUtils.Oids.oidMovimentsTypeAccessDenied), e.DeviceName, "",
                            AccessEntities.Moviments.GetMovimentDirectionStr(AccessUtils.Oids.oidMovimentsDirectionEntry),
                            AccessEntities.Moviments.GetMovInfoString(AccessLogic.AccessEntities.Moviments.MovInfoString.InvalidCard), AccessUtils.Oids.oidMovimentsTypeAccessDenied.ToString(),
                            "");
                    }

                    #endregion


                    // Broadcast happens only inside the gate branch, so plate reads from a device
                    // without a gate send nothing to clients.
                    broadcastTCPMessage(_oEMoviments_SC.GetByteListFromObject());

                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error process plate", ex);
            }
        }

        /// <summary>
        /// Stores a people-count report, then recomputes the occupancy of the device's access zone.
        /// It pulses the zone's control relay only when occupancy crosses the capacity in either
        /// direction, and records the new state so the relay is not pulsed again until the next
        /// crossing.
        /// </summary>
        private void _device_OnCountPeopleReceived(object sender, DeviceConnections.CountPeopleReceived e)
        {
            AccessUtils.AccessUtils.Log.Debug(string.Format("_device_OnCountPeopleReceived:  ip: {0}, name: {1}, string: {2} ", e.Ip, e.DeviceName, e.Str));


            try
            {
                // As with plate reads, the IP lookup overrides the event's device id when a device
                // row matches.
                string idDevice = e.IdDevice;
                AccessDevices.Devices devices = new AccessDevices.Devices();
                DataTable dtDevice = devices.GetDevicesByIp(e.Ip);
                if (dtDevice != null && dtDevice.Rows.Count > 0)
                {
                    idDevice = dtDevice.Rows[0]["idDevices"].ToString();
                }

                UpdateDeviceLastCommunication(idDevice);

                // The count is stored before the zone total is computed, so the latest report is
                // included in the total read back below.
                devices.AddCountPeople(idDevice, e.NumberEntries, e.NumberExits, e.Type);

                #region Get Device Zone
                AccessEntities.Zones zone = new AccessEntities.Zones();
                // Only the first zone returned for the device is considered.
                DataTable dtZones = zone.getAccessZonesByDevice(idDevice);
                if (dtZones != null && dtZones.Rows.Count > 0)
                {
                    // A null or non-numeric value in any of these columns throws, and the outer
                    // catch ends processing after the count has already been stored.
                    int maxCap = Convert.ToInt32(dtZones.Rows[0]["maxCapacity"]);
                    string idAccessZonesRelay = dtZones.Rows[0]["idAccessZones"].ToString();
                    string idDeviceRelay = dtZones.Rows[0]["idDevicesRelayControl"].ToString();
                    
                    int intRelayNumber = Convert.ToInt32(dtZones.Rows[0]["relayNumber"]);
                    int openClose = Convert.ToInt32(dtZones.Rows[0]["lastOpenCloseStatus"]);
                    
                    // Relay control needs all of these: a positive capacity, a relay device that
                    // is set and differs from the Oids.oidDevices value, and a relay number above
                    // zero. Otherwise only the count is stored.
                    if (maxCap > 0 && idDeviceRelay != ""  && idDeviceRelay != AccessUtils.Oids.oidDevices && intRelayNumber > 0)
                    {

                        #region calculate count
                        DataTable dtAllZones = zone.GetAllAccessZonesDevices(idAccessZonesRelay);
                        // Builds a quoted, comma-separated id list for the query. For example,
                        // zone devices A and B give "'A', 'B'". If the zone lists no devices, the
                        // block is skipped and nothing is evaluated.
                        string allidDevices = "";
                        if (dtAllZones != null && dtAllZones.Rows.Count > 0)
                        {
                            for (int i = 0; i < dtAllZones.Rows.Count; i++)
                            {
                                if (allidDevices != "") { allidDevices += ", "; }
                                allidDevices += string.Format("'{0}'", dtAllZones.Rows[i]["idDevices"].ToString());
                            }

                            int totalPeople = 0;
                            DataTable dtCountPeople= devices.GetLastCountPeopleRegisterByDevices(allidDevices);
                            if(dtCountPeople != null && dtCountPeople.Rows.Count >0){
                                // An empty total, such as when no count rows exist for those
                                // devices, is treated as 0 people.
                                totalPeople = (dtCountPeople.Rows[0]["total"].ToString() != "") ? Convert.ToInt32(dtCountPeople.Rows[0]["total"]) : 0;
                            }

                            // lastOpenCloseStatus acts as a latch: 1 after reaching capacity, 0
                            // after dropping below it. For example, with capacity 50 and status 0,
                            // a total of 50 pulses the relay and stores 1. A total of 51 then does
                            // nothing, and a total of 49 pulses again and stores 0.
                            if (totalPeople >= maxCap)
                            {
                                if (openClose != 1)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Acesso garantido ao visitate: ");
                                    DeviceConnections.DeviceConnection deviceConn = (DeviceConnections.DeviceConnection)_deviceList[idDeviceRelay];
                                    _acTrack.Devs.GrantAccess(idDeviceRelay, deviceConn, intRelayNumber, -1);
                                    // The status is written after GrantAccess returns. If the
                                    // relay call throws, the status is not updated, and the next
                                    // report will try again.
                                    zone.UpdateAccessZoneLastOpenCloseStatus(idAccessZonesRelay, 1);
                                }

                            }
                            else
                            {
                                if (openClose != 0)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Acesso garantido ao visitate: ");
                                    DeviceConnections.DeviceConnection deviceConn = (DeviceConnections.DeviceConnection)_deviceList[idDeviceRelay];
                                    _acTrack.Devs.GrantAccess(idDeviceRelay, deviceConn, intRelayNumber, -1);
                                    zone.UpdateAccessZoneLastOpenCloseStatus(idAccessZonesRelay, 0);
                                }
                            }

                            
                        }
                        #endregion

                    }


                }

                #endregion
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error process CountPeople", ex);
            }
        }

        /// <summary>
        /// When one controller raises its trigger event, this unlocks every door on the other
        /// Inbio460 and Inbio260 controllers that share its access zone. One at a time, it
        /// reconnects any that are not connected. Any exception stops the remaining devices and is
        /// logged.
        /// </summary>
        private void _device_OnInbioEventTrigger(object sender, DeviceConnections.InbioEventTriggerEventArgs e)
        {
            AccessUtils.AccessUtils.Log.Debug(string.Format("_device_OnInbioEventTrigger:  idDevice: {0}, name: {1} ", e.IdDevice, e.DeviceName));
            UpdateDeviceLastCommunication(e.IdDevice);

            try
            {
                // The rows list every device in the same access zone, which may include the
                // triggering device itself. That device is skipped below.
                DataTable dtZoneDevices = this._acTrack.Devs.getDevicesInSameAccessZone(e.IdDevice);
                if (dtZoneDevices != null && dtZoneDevices.Rows.Count > 0)
                {
                    foreach (DataRow row in dtZoneDevices.Rows)
                    {
                        // The connection comes from AllDevices by id. An id with no entry gives
                        // null, and the next line then throws into the outer catch, which skips
                        // all remaining rows.
                        DeviceConnections.DeviceConnection device = (DeviceConnections.DeviceConnection)this._acTrack.Devs.AllDevices[row["idDevices"].ToString()];
                        // ADMS devices are skipped before the enabled check, so they are never
                        // logged here.
                        if (device.IsAdms) continue;

                        if (!device.Enable)
                        {
                            AccessUtils.AccessUtils.Log.Debug("Device is disabled, ignored connection. id dev : " + device.Name);
                            continue;
                        }

                        if (device.IdDevice == e.IdDevice)
                        {
                            AccessUtils.AccessUtils.Log.Debug("Device is the same that trigger the event, ignored trigger : " + device.Name);
                            continue;
                        }
                        

                        if (device.DeviceType == DeviceConnections.DeviceConnection.DevicesType.Inbio460 || device.DeviceType == DeviceConnections.DeviceConnection.DevicesType.Inbio260)
                        {
                            // A single connection attempt is made, followed by a 200 ms wait, and
                            // the connected state is then re-read. If it is still false, the
                            // device is skipped silently.
                            if (!device.Connected)
                            {
                                AccessUtils.AccessUtils.Log.Debug("Device not connected, try yo connect : " + device.Name);
                                device.ConnectEthernet();
                                System.Threading.Thread.Sleep(200);
                            }

                            if (device.Connected)
                            {
                                // The number of configuration rows decides how many doors are
                                // opened. Door numbers run from 1 upward by row index, so three
                                // rows unlock doors 1, 2 and 3.
                                DataTable dtInbioZones = this._acTrack.Devs.getDevicesInbioConfigurations(row["idDevices"].ToString());
                                if (dtInbioZones != null)
                                {

                                    AccessUtils.AccessUtils.Log.Debug(string.Format("Device is connected and will open the {1} doors: {0} ", device.Name,dtInbioZones.Rows.Count));
                                    for (int i = 0; i < dtInbioZones.Rows.Count; i++)
                                    {
                                        AccessUtils.AccessUtils.Log.Debug(string.Format("Result of open door {1}: {0} ", device.UnlockDoor(254, i + 1), (i + 1)));
                                        // A 500 ms pause separates door commands on the same
                                        // device. Each device therefore blocks this handler for
                                        // about half a second per door.
                                        System.Threading.Thread.Sleep(500);
                                    }
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error _device_OnInbioEventTrigger: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Routes one keypad key from a Kimaldi terminal to that terminal's keyboard manager. The
        /// manager is created on first use, and every key restarts the manager's timer. Digits
        /// accumulate, Enter submits, arrows are ignored, and Others resets the entry and the
        /// shared card number.
        /// </summary>
        private void _device_OnKimaldiKey(object sender, DeviceConnections.KimaldiOnKeyEventArgs e)
        {
            #region ...

            // The sender must be the DeviceConnection. A null sender is logged and dropped. A
            // sender of another type throws on the cast below, outside any try.
            if (sender == null)
            {
                AccessUtils.AccessUtils.Log.Error("Error -> sender of _device_OnKimaldiKey");
                return;
            }
            DeviceConnections.DeviceConnection device = (DeviceConnections.DeviceConnection)sender;

            UpdateDeviceLastCommunication(device.IdDevice);

            KimaldiKeyboardManager.KeyboardManager keyManager;
            KimaldiKeyboardManager.KeyboardManager.AutenticationType autType;
            try
            {
                #region Add a new Keyborad Device

                // The table of per-device keyboard managers is created lazily here. It is keyed by
                // device id and holds one manager per device for the life of this DeviceManager.
                if (_devicesKeyManagers == null)
                {
                    _devicesKeyManagers = new Hashtable();
                }

                if (!_devicesKeyManagers.ContainsKey(device.IdDevice))
                {
                    AccessLogic.AccessDevices.Devices devices = new AccessLogic.AccessDevices.Devices();
                    // The manager is built with the device's configured authentication type, and
                    // its result event is wired to keyManag_OnResultKeyboard before it is stored.
                    KimaldiKeyboardManager.KeyboardManager keyMan = new KimaldiKeyboardManager.KeyboardManager(device, devices.GetAutenticationType(device.IdDevice));
                    keyMan.OnResultKeyboard += new KimaldiKeyboardManager.OnResultKeyboardEventHandler(keyManag_OnResultKeyboard);

                    // Listening starts immediately for every type except card and password. For
                    // that type, listening is not started here.
                    if (devices.GetAutenticationType(device.IdDevice) != KimaldiKeyboardManager.KeyboardManager.AutenticationType.CardAndPassword)
                    {
                        keyMan.StartKeysListen();
                    }
                    // If creating or storing the manager throws, the catch below returns, so the
                    // key is dropped and the next key will try to create the manager again.
                    _devicesKeyManagers.Add(device.IdDevice, keyMan);
                }

                #endregion
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error geting sender (DeviceConnection) on _device_OnKimaldiKey", ex);
                return;
            }

            if (_devicesKeyManagers == null)
            {
                AccessUtils.AccessUtils.Log.Error("_devicesKeyManagers is null!! can't process received key!!");
                return;
            }
            // The manager's AutType decides processing. For card-or-password terminals, keys are
            // not collected or submitted at all.
            keyManager = (KimaldiKeyboardManager.KeyboardManager)_devicesKeyManagers[device.IdDevice];
            autType = ((KimaldiKeyboardManager.KeyboardManager)_devicesKeyManagers[device.IdDevice]).AutType;
            if (autType == KimaldiKeyboardManager.KeyboardManager.AutenticationType.CardOrPassword)
            {
                return;
            }
            // Restarting the timer on every key keeps the entry alive while the user types.
            keyManager.StopTimer();
            keyManager.StartTimer();

            #region Add new key


            switch (e.Key)
            {
                case DeviceConnections.DeviceConnection.KimaldiKey.Num0:
                    // Each digit key is appended to the manager's pending entry. All ten digit
                    // cases do the same.
                    keyManager.AddKey(e.Key);
                    break;
                case DeviceConnections.DeviceConnection.KimaldiKey.Num1:
                    keyManager.AddKey(e.Key);
                    break;
                case DeviceConnections.DeviceConnection.KimaldiKey.Num2:
                    keyManager.AddKey(e.Key);
                    break;
                case DeviceConnections.DeviceConnection.KimaldiKey.Num3:
                    keyManager.AddKey(e.Key);
                    break;
                case DeviceConnections.DeviceConnection.KimaldiKey.Num4:
                    keyManager.AddKey(e.Key);
                    break;
                case DeviceConnections.DeviceConnection.KimaldiKey.Num5:
                    keyManager.AddKey(e.Key);
                    break;
                case DeviceConnections.DeviceConnection.KimaldiKey.Num6:
                    keyManager.AddKey(e.Key);
                    break;
                case DeviceConnections.DeviceConnection.KimaldiKey.Num7:
                    keyManager.AddKey(e.Key);
                    break;
                case DeviceConnections.DeviceConnection.KimaldiKey.Num8:
                    keyManager.AddKey(e.Key);
                    break;
                case DeviceConnections.DeviceConnection.KimaldiKey.Num9:
                    keyManager.AddKey(e.Key);
                    break;

                // The arrow keys are accepted but do nothing.
                case DeviceConnections.DeviceConnection.KimaldiKey.Up:

                    break;
                case DeviceConnections.DeviceConnection.KimaldiKey.Down:

                    break;
                case DeviceConnections.DeviceConnection.KimaldiKey.Left:

                    break;
                case DeviceConnections.DeviceConnection.KimaldiKey.Right:

                    break;

                case DeviceConnections.DeviceConnection.KimaldiKey.Enter:
                    // Enter asks the manager to evaluate what was typed. Its result arrives
                    // through OnResultKeyboard.
                    keyManager.EnterCommand();
                    break;

                case DeviceConnections.DeviceConnection.KimaldiKey.Others:
                    // Others clears the pending entry and restores the default LCD text. For
                    // card-and-password terminals it also stops listening, so a new card read is
                    // needed before keys count again.
                    keyManager.ResetInfoListen();
                    keyManager.WriteToLCDDefaultMessage();
                    if (((KimaldiKeyboardManager.KeyboardManager)_devicesKeyManagers[device.IdDevice]).AutType == KimaldiKeyboardManager.KeyboardManager.AutenticationType.CardAndPassword)
                    {
                        ((KimaldiKeyboardManager.KeyboardManager)_devicesKeyManagers[device.IdDevice]).StopKeysListen();
                    }
                    // Resetting the shared card number means a later card-and-password result
                    // cannot reuse the previous card.
                    _readedCardNumber = "0";
                    break;
                default:
                    break;
            }

            #endregion

            #endregion
        }

        /// <summary>
        /// Turns a keyboard result into an enrol number and passes it to ProcessNewMoviment. The
        /// movement is processed even when no credential matched, in which case enrolNumber stays
        /// -1. Card-and-password matches against the shared _readedCardNumber, while password-only
        /// matches against the typed user number.
        /// </summary>
        void keyManag_OnResultKeyboard(object sender, KimaldiKeyboardManager.KeyboardInfoEventArgs e)
        {
            #region ...

            // -1 means no identity matched. It stays -1 for authentication types other than the
            // two handled below.
            int enrollNumber = -1;
            AccessEntities.CardRequisition cardRequi = new AccessEntities.CardRequisition();
            AccessEntities.Employees empls = new AccessEntities.Employees();
            KimaldiKeyboardManager.KeyboardManager keyMan = (KimaldiKeyboardManager.KeyboardManager)sender;
            // The device is looked up in _deviceList by the result's device id. A missing entry
            // gives null, and reading its Ip below would then throw.
            DeviceConnections.DeviceConnection device = (DeviceConnections.DeviceConnection)_deviceList[e.IdDevice];

            #region Card + Password

            // Listening stops first, so further keys are ignored until it is started again.
            if (keyMan.AutType == KimaldiKeyboardManager.KeyboardManager.AutenticationType.CardAndPassword)
            {

                ((KimaldiKeyboardManager.KeyboardManager)_devicesKeyManagers[e.IdDevice]).StopKeysListen();


                // Employees are tried first, by card number and password. Visitors are tried only
                // when that returns -1.
                enrollNumber = empls.GetIdEmployee(_readedCardNumber, e.Password);
                if (enrollNumber == -1)
                {
                    // Loads the visitor card requisition for the card. When the visitor password
                    // is confirmed, the requisition's visitor number becomes the enrol number.
                    cardRequi.GetVisitorCardRequisition(_readedCardNumber, false);
                    AccessEntities.Visitors visitors = new AccessEntities.Visitors();

                    if (visitors.ConfirmVisitorPassword(cardRequi.VisitorNumber, e.Password))
                    {
                        enrollNumber = cardRequi.VisitorNumber;
                    }
                }
            }
            #endregion

            #region Password

            else if (keyMan.AutType == KimaldiKeyboardManager.KeyboardManager.AutenticationType.Password)
            {

                // Password mode matches the typed user number and password against employees
                // first, then against visitors. In both cases the typed number is used as the
                // enrol number.
                if (empls.EmployeeExists(e.UserNumber, e.Password))
                {
                    enrollNumber = e.UserNumber;
                }

                if (enrollNumber == -1)
                {
                    AccessEntities.Visitors visitors = new AccessEntities.Visitors();
                    if (visitors.ConfirmVisitorPassword(e.UserNumber, e.Password))
                    {
                        enrollNumber = e.UserNumber;
                    }
                }

            }
            #endregion

            // The movement is attributed to the device's first door.
            AccessDevices.Doors door = GetFirstDeviceDoor(e.IdDevice);
            // cardRequi is the same object across both modes. In card-and-password mode it is
            // filled by GetVisitorCardRequisition when the employee match fails; otherwise it
            // stays freshly constructed.
            ProcessNewMoviment(0, enrollNumber, e.IdDevice, device.Ip, DateTime.Now, AccessDevices.Devices.GetDeviceName(this._acTrack.Devs.DtDevices, e.IdDevice), 1, door, true, cardRequi, new Hashtable(), e.CommonIdDevice, -1, -1, -1, "-1");

            #endregion
        }

        /// <summary>
        /// Marks the device's last communication even on error, then tells every connected client
        /// which device failed and why.
        /// </summary>
        private void _device_OnErrorConnectingDevice(object sender, DeviceConnections.DeviceConnErrorEventArgs e)
        {
            UpdateDeviceLastCommunication(e.IdDevice);

            TCP_Messages.ServerToClientMessages.ErrorDevice_SC objDevError = new TCP_Messages.ServerToClientMessages.ErrorDevice_SC(e.IdDevice, e.Error);
            broadcastTCPMessage(objDevError.GetByteListFromObject());
        }    
                
    }
}
