/*
 * Coordinates the TCP message manager, the device manager and the AccessLogic database classes
 * from inside a Windows Forms form. The constructor links the two managers to each other and
 * starts a 30-second timer that runs clock, anti-passback and reconnect jobs at fixed wall-clock
 * minutes. The public methods are work steps for callers. CheckCommands reads pending command
 * rows, dispatches each by command type to the device manager and writes back a result, and
 * CheckGrant does the same for grant-access rows that carry a relay number. DeleteUsersFromDevices
 * drains three user queues onto the enabled devices, and device imports go through private helpers
 * that write people, cards, fingerprints, faces and the device-user link. The state they share is
 * the two manager fields, which the reconnect methods replace, and two processing flags that stop
 * overlapping runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using AccessLogic;
using AccessUtils;
using DeviceConnections;
using AccessLogic.AccessCore;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using System.Collections;
using System.Globalization;

namespace AccessTrackControlManager
{
    /// <summary>
    /// Derives from Form, and the task timer below is the Windows Forms timer, which raises Tick
    /// through the message loop of the thread that created it. Every job the timer starts therefore
    /// runs on that thread and holds it for as long as the job takes.
    /// </summary>
    public class AccessControlManager : Form
    {
        /// <summary>
        /// Replaced by ReconnectTCPServer; each new instance must also be set into
        /// _deviceManager.TCP_Manager, because the two managers point at each other through
        /// properties.
        /// </summary>
        private TCP_MessagesManager _tcpManager;
        /// <summary>
        /// Rebuilt by ReconnectDevices and destroyAndBuild; every job in this class reaches the
        /// devices and DeviceList through this field, so a rebuild takes effect on the next call of
        /// each job.
        /// </summary>
        private DeviceManager _deviceManager;
        /// <summary>
        /// Kept so ReconnectTCPServer can build the new TCP manager on the same port.
        /// </summary>
        private int _tcpPort;
        /// <summary>
        /// Context object passed in by the caller: it supplies Param settings (anti-passback reset
        /// and time, the number converter flag), the current user id and resource strings for
        /// audits, and Devs. It is also handed to every new DeviceManager.
        /// </summary>
        private AccessTrack _acTrack;
        /// <summary>
        /// Resolves to the System.Windows.Forms timer because System.Threading is not imported; it
        /// is created and enabled in the constructor and is not stopped anywhere in this class.
        /// </summary>
        private Timer taskTimer = null;
        /// <summary>
        /// Static, so one flag is shared by every instance: while a CheckGrant run is in progress,
        /// any other call returns at once without work. It is cleared after both catch blocks, so
        /// an exception does not leave it set.
        /// </summary>
        private static bool isProccesingGrant = false;


        /// <summary>
        /// MainOperation runs before the timer is enabled because the first tick already reads
        /// _deviceManager.DeviceList; the Tick handler is entered only once this thread's message
        /// loop is running.
        /// </summary>
        public AccessControlManager(int tcpPort, AccessTrack acTrackRef)
        {
            _acTrack = acTrackRef;
            _tcpPort = tcpPort;
            MainOperation();

            //inicia o timer de tarefas diárias
            taskTimer = new Timer();
            // A tick every 30 seconds. The jobs in the handler match only on hour and minute, so a
            // matching minute normally gets two ticks and each job in it can run twice.
            taskTimer.Interval = 30000;
            taskTimer.Tick += new EventHandler(taskTimer_Tick);
            taskTimer.Enabled = true;
        }

        /// <summary>
        /// Three independent schedule checks against the local clock share one try block. If an
        /// earlier block throws, for example when the anti-passback time text cannot be parsed, the
        /// later blocks are skipped for that tick and the error is only logged.
        /// </summary>
        private void taskTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // The clock sync fires only during 04:44 local time. SetDeviceTime is called for
                // every key in DeviceList, with no Enable or connection check made here.
                if (DateTime.Now.Hour == 4 && DateTime.Now.Minute == 44)
                {
                    //Actualizar a hora dos terminais
                    foreach (string idDevice in _deviceManager.DeviceList.Keys)
                    {
                        _deviceManager.SetDeviceTime(idDevice);
                    }
                }

                //RESET DO LIMITE DE SAIDAS OU ENTRADAS SE A FUNCIONALIDADE ANTI-PASSBACK ESTIVER ACTIVA
                if (_acTrack.Param.IsAntiPassbackReset)
                {
                    // The DateTime.Now start value is overwritten two lines below; only the hour
                    // and minute of the parsed parameter are compared.
                    DateTime timeToReset = DateTime.Now;
                    string timeResetString = _acTrack.Param.AntiPassbackTime;
                    // Convert.ToDateTime parses with the current culture, so a value such as
                    // "23:30" yields today at 23:30 and the reset runs during minute 23:30. Text
                    // that cannot be parsed throws into the catch below, which skips the reconnect
                    // check for that tick.
                    timeToReset = Convert.ToDateTime(timeResetString);
                    if (DateTime.Now.Hour == timeToReset.Hour && DateTime.Now.Minute == timeToReset.Minute)
                    {
                        _deviceManager.ResetAntiPassBack();
                    }
                }

                // De 3 em 3 horas, verificar ligação a terminais que não estão em modo ADMS
                if (DateTime.Now.Hour % 3 == 0 && DateTime.Now.Minute == 15)
                {
                    // Hour % 3 == 0 with minute 15 matches 00:15, 03:15, 06:15 and so on up to
                    // 21:15, eight windows a day. Only devices that are enabled, not flagged
                    // IsAdms and currently disconnected get a ConnectEthernet call; all others are
                    // left as they are.
                    foreach (string idDevice in _deviceManager.DeviceList.Keys)
                    {
                        DeviceConnection device = (DeviceConnection)_deviceManager.DeviceList[idDevice];
                        if (!device.IsAdms && device.Enable)
                        {
                            if (!device.Connected)
                            {
                                device.ConnectEthernet();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed so the timer keeps ticking. A skipped job
                // is not retried before its next matching minute.
                AccessUtils.AccessUtils.Log.Error("taskTimer_Tick: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Creates both managers and links them in both directions, and the TCP manager also
        /// receives this form. The reconnect methods below repeat the same two assignments whenever
        /// one side is replaced, so the pair keeps pointing at each other.
        /// </summary>
        private void MainOperation()
        {
            _tcpManager = new TCP_MessagesManager(_tcpPort, this);
            _deviceManager = new DeviceManager(_acTrack);
            _tcpManager.DeviceManager = _deviceManager;
            _deviceManager.TCP_Manager = _tcpManager;
        }

        /// <summary>
        /// Stops the current server first, then builds a new TCP manager on the same _tcpPort. The
        /// device manager is kept and only linked again in both directions.
        /// </summary>
        public void ReconnectTCPServer()
        {
            _tcpManager.StopTCPServer();
            _tcpManager = new TCP_MessagesManager(_tcpPort, this);
            _tcpManager.DeviceManager = _deviceManager;
            _deviceManager.TCP_Manager = _tcpManager;
        }

        /// <summary>
        /// Disconnects every device through the old manager before it is replaced, then builds a
        /// fresh DeviceManager from _acTrack and links it both ways. The TCP manager keeps running
        /// throughout.
        /// </summary>
        public void ReconnectDevices()
        {
            _deviceManager.DisconnectAllDevices();
            _deviceManager = new DeviceManager(_acTrack);
            _deviceManager.TCP_Manager = _tcpManager;
            _tcpManager.DeviceManager = _deviceManager;
        }

        /// <summary>
        /// Same steps as ReconnectDevices, but the field is cleared and a full collection is forced
        /// between disconnecting and rebuilding. The old manager can then be collected first,
        /// provided nothing else still refers to it.
        /// </summary>
        public void destroyAndBuild()
        {
            _deviceManager.DisconnectAllDevices();
            _deviceManager = null;
            GC.Collect();
            _deviceManager = new DeviceManager(_acTrack);
            _tcpManager.DeviceManager = _deviceManager;
            _deviceManager.TCP_Manager = _tcpManager;
        }

        /// <summary>
        /// Drains three database queues onto the devices in turn: users to delete, users to
        /// reactivate, and card-based activate or disable requests. Each queue entry is removed
        /// from the database before the device calls are made, so when a device call throws, the
        /// outer catch ends the whole run and that entry is not picked up again. Only devices with
        /// Enable set receive calls.
        /// </summary>
        public void DeleteUsersFromDevices()
        {
            try
            {
                string log = "";

                Employees emp = new Employees();

                // Each row carries one employee number. Rows are handled one at a time, and every
                // enabled device gets a DeleteUsers call for that number.
                DataTable dt = emp.GetEmployeesToDelete();
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // A null or non-numeric number makes Convert.ToInt32 throw, which ends the
                    // rest of the run through the outer catch.
                    int number = Convert.ToInt32(dt.Rows[i]["number"]);
                    AccessUtils.AccessUtils.Log.Debug("Delete user from device: " + number);

                    emp.DeleteEmployeesToDelete(number.ToString());
                    foreach (string idDevice in _deviceManager.DeviceList.Keys)
                    {
                        DeviceConnection device = (DeviceConnection)_deviceManager.DeviceList[idDevice];
                        if (device.Enable)
                        {
                            // The bool result is only logged. A failed delete on one device does
                            // not stop the calls to the other devices and does not put the queue
                            // entry back.
                            bool ret = _deviceManager.DeleteUsers(idDevice, number, out log);
                            AccessUtils.AccessUtils.Log.Debug(string.Format("Result of delete number {0} From device {1}: {2}", number, device.Name, ret));
                        }
                    }
                }

                // Reactivation follows the same order as deletion: the queue row is removed first,
                // then every enabled device is sent the user again.
                DataTable dtReactivate = emp.GetEmployeesToReactivate();
                for (int i = 0; i < dtReactivate.Rows.Count; i++)
                {
                    int number = Convert.ToInt32(dtReactivate.Rows[i]["number"]);
                    AccessUtils.AccessUtils.Log.Debug("Reactivate user in device: " + number);

                    emp.DeleteEmployeesToReactivate(number.ToString());
                    foreach (string idDevice in _deviceManager.DeviceList.Keys)
                    {
                        DeviceConnection device = (DeviceConnection)_deviceManager.DeviceList[idDevice];
                        if (device.Enable)
                        {
                            // By position, matching the SendUser handler in CheckCommands, the
                            // arguments are: card true, fingerprint true, face false, enabled
                            // true, privilege 0, doors 15, palm false, followed by five flags set
                            // to true.
                            bool ret = _deviceManager.SetUserDevice(idDevice, number, true, true, true, false, true, 0, 15, false, true, true, true, true, true);
                            AccessUtils.AccessUtils.Log.Debug(string.Format("Result of reactivate number {0} From device {1}: {2}", number, device.Name, ret));
                        }
                    }
                }

                // Each row names a card, an access zone code and activeOrDisable. A value of 0
                // sends the card's owner to the zone's devices, and any other value deletes them
                // there. Every branch below removes the row with a status text, whether or not the
                // lookups succeed.
                DataTable dtUsersToProcess = emp.GetUsersToProcess();
                for (int i = 0; i < dtUsersToProcess.Rows.Count; i++)
                {
                    string idUsers = dtUsersToProcess.Rows[i]["idUsersToProcess"].ToString();
                    string card = dtUsersToProcess.Rows[i]["card"].ToString();
                    string code = dtUsersToProcess.Rows[i]["code"].ToString();
                    int activeOrDisable = Convert.ToInt32(dtUsersToProcess.Rows[i]["activeOrDisable"]);

                    AccessUtils.AccessUtils.Log.Debug(string.Format("UsersToProcess card: {0}, code: {1}, activeOrDisable: {2} ", card, code, activeOrDisable));

                    Zones accZone = new Zones();
                    // Only the first zone row returned for the code is used, and its linked
                    // devices decide where the user is sent.
                    DataTable dtZones = accZone.getAccessZonesByCode(code);

                    if (dtZones != null && dtZones.Rows.Count > 0)
                    {
                        AccessUtils.AccessUtils.Log.Debug("Found access zone");
                        DataTable dtDevices = accZone.GetAllAccessZonesDevices(dtZones.Rows[0]["idAccessZones"].ToString());

                        if (dtDevices != null && dtDevices.Rows.Count > 0)
                        {
                            // The card is matched against employees first, and visitors are
                            // searched only when no employee has it, so a card found in both is
                            // processed as the employee. Only the first matching row's number is
                            // used.
                            DataTable dtEmployees = emp.GetEmployeeByRfidCardNumber(card, false);
                            if (dtEmployees != null && dtEmployees.Rows.Count > 0)
                            {
                                AccessUtils.AccessUtils.Log.Debug("Found employee with card");
                                emp.DeleteUsersToProcess(idUsers, "Processado como funcionário!");

                                foreach (DataRow row in dtDevices.Rows)
                                {
                                    // The device is taken from DeviceList by the zone row's
                                    // idDevices and cast directly, so every device linked to the
                                    // zone is expected to be in the manager's list.
                                    DeviceConnection device = (DeviceConnection)_deviceManager.DeviceList[row["idDevices"].ToString()];
                                    if (device.Enable)
                                    {
                                        if (activeOrDisable == 0)
                                        {
                                            AccessUtils.AccessUtils.Log.Debug(string.Format("Active employee number {0} in {1}", Convert.ToInt32(dtEmployees.Rows[0]["number"]), device.Name));

                                            // Same argument set as the reactivation call above,
                                            // with the employee number from the card match.
                                            bool ret = _deviceManager.SetUserDevice(row["idDevices"].ToString(), Convert.ToInt32(dtEmployees.Rows[0]["number"]), true, true, true, false, true, 0, 15, false, true, true, true, true, true);
                                            AccessUtils.AccessUtils.Log.Debug(string.Format("Result of activate number {0} From device {1}: {2}", Convert.ToInt32(dtEmployees.Rows[0]["number"]), device.Name, ret));
                                        }
                                        else
                                        {
                                            AccessUtils.AccessUtils.Log.Debug(string.Format("Disable employee number {0} in {1}", Convert.ToInt32(dtEmployees.Rows[0]["number"]), device.Name));

                                            bool ret = _deviceManager.DeleteUsers(row["idDevices"].ToString(), Convert.ToInt32(dtEmployees.Rows[0]["number"]), out log);
                                            AccessUtils.AccessUtils.Log.Debug(string.Format("Result of disable number {0} From device {1}: {2}", Convert.ToInt32(dtEmployees.Rows[0]["number"]), device.Name, ret));
                                        }
                                    }
                                }
                            }
                            else
                            {
                                AccessUtils.AccessUtils.Log.Debug("Employee not found");
                                Visitors visitors = new Visitors();
                                DataTable dtVisitors = visitors.GetVisitorByRfidCardNumber(card, false);
                                if(dtVisitors != null && dtVisitors.Rows.Count > 0)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Found visitor with card");
                                    emp.DeleteUsersToProcess(idUsers, "Processado como visitante!");

                                    foreach (DataRow row in dtDevices.Rows)
                                    {
                                        DeviceConnection device = (DeviceConnection)_deviceManager.DeviceList[row["idDevices"].ToString()];
                                        if (device.Enable)
                                        {
                                            if (activeOrDisable == 0)
                                            {
                                                // Visitor variant, mapped by position to the visitor
                                                // branch of the SendUser handler: card true,
                                                // fingerprint true, face false, enabled true,
                                                // privilege 0, doors 15, palm true.
                                                bool ret = _deviceManager.SetVisitorDevice(row["idDevices"].ToString(), Convert.ToInt32(dtVisitors.Rows[0]["number"]), true, true, true, false, true, 0, 15, true);
                                                AccessUtils.AccessUtils.Log.Debug(string.Format("Result of activate number {0} From device {1}: {2}", Convert.ToInt32(dtVisitors.Rows[0]["number"]), device.Name, ret));
                                            }
                                            else
                                            {
                                                AccessUtils.AccessUtils.Log.Debug(string.Format("Disable visitor number {0} in {1}", Convert.ToInt32(dtVisitors.Rows[0]["number"]), device.Name));

                                                bool ret = _deviceManager.DeleteUsers(row["idDevices"].ToString(), Convert.ToInt32(dtVisitors.Rows[0]["number"]), out log);
                                                AccessUtils.AccessUtils.Log.Debug(string.Format("Result of disable number {0} From device {1}: {2}", Convert.ToInt32(dtVisitors.Rows[0]["number"]), device.Name, ret));
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Visitor not found");
                                    // Neither table has the card, so the row is closed with a
                                    // not-found status and no device is touched.
                                    emp.DeleteUsersToProcess(idUsers, "Não foi encontrado utilizador com o respetivo cartão!");
                                }
                            }
                        }
                        else
                        {
                            // A zone with no linked devices closes the row with its own status
                            // text, and nothing is sent.
                            AccessUtils.AccessUtils.Log.Debug("Access zone has no devices");
                            emp.DeleteUsersToProcess(idUsers, "A zona de acesso não tem terminais associados!");
                        }
                    }
                    else
                    {
                        // The zone code matched nothing, so the row is closed without any device
                        // call.
                        AccessUtils.AccessUtils.Log.Debug("Access zone not found");
                        emp.DeleteUsersToProcess(idUsers, "Não foi encontrada a zona de acesso com o respetivo código!");
                    }
                }
            }catch(Exception ex)
            {
                // Any exception ends the remaining work of all three queues for this run. Entries
                // already removed from the database stay removed.
                AccessUtils.AccessUtils.Log.Error("DeleteUsersFromDevices " + ex);
            }
        }

        /// <summary>
        /// Delegates to whichever TCP manager is in _tcpManager now, so after ReconnectTCPServer it
        /// acts on the new instance.
        /// </summary>
        public void ReleaseAllDevices()
        {
            this._tcpManager.ReleaseAllDevices();
        }

        /// <summary>
        /// Obter os movimentos que não estão na base de dados para inserir
        /// </summary>
        /// <param name="allMovs"></param>
        /// <returns></returns>
        private DataTable GetNewMovsOnly(DataTable allMovs)
        {
            // Keeps a device log row only when its enroll number maps to an employee whose id is
            // not "-1" and that employee has no movement stored for the row's dwDate. Rows that
            // fail either test are dropped without logging.
            Employees employees = new Employees();
            Moviments statusMar = new Moviments();

            //Criar datatable auxiliar para adicionar os movimentos que ainda não existem na base de dados como tabela devolvida por esta função
            DataTable devNewMovs = BuildDtNewMovs();

            // A null input returns the empty table with all columns defined rather than null, so
            // callers can always read Rows.
            if (allMovs == null)
            {
                return devNewMovs;
            }

            for (int i = 0; i < allMovs.Rows.Count; i++)
            {
                //Criar nova row com o determinado movimento
                DataRow row = allMovs.Rows[i];
                DataRow rowEmp = null;

                //Obter idEmployee da bd do numero de utilizador
                int number = Convert.ToInt32(row["dwEnrollNumber"]);

                // this is just for display and input method, because Lanvotix only have 5 digits in number of Employees, then convert to lanvotix
                if (_acTrack.Param.LanvotixConverter)
                {
                    // With the converter parameter on, the device number is mapped through
                    // CommonMethods before the employee lookup, and the converted number is what
                    // goes into the output row.
                    number = AccessLogic.AccessCore.CommonMethods.ConvertDeviceToLanvotixNumber(number);
                }

                // gets the employee data
                DataTable dtEmployee = employees.GetEmployeeFromNumber(number, false);

                // Only the first employee row is used. With no match, rowEmp stays null and the
                // log row is skipped.
                if (dtEmployee != null && dtEmployee.Rows.Count > 0)
                {
                    // gets the employee row
                    rowEmp = dtEmployee.Rows[0];
                }


                if (rowEmp != null)
                {
                    string idEmp = rowEmp["idEmployees"].ToString();
                    //verificar se existe esse idEmp na bd
                    if (idEmp != "-1")
                    {
                        //verificar se existe esse idEmp mas com uma data igual à data do movimento
                        DateTime moveDate = Convert.ToDateTime(row["dwDate"]);
                        // The duplicate check uses the employee id and the log's DateTime, and any
                        // stored row for that pair drops the log row. Two identical rows in the
                        // same allMovs are both kept, because only the database is checked, not
                        // devNewMovs.
                        DataTable dtMoves = statusMar.GetMovimentByEmployeeAndDate(idEmp, moveDate);
                        if (dtMoves.Rows.Count == 0)
                        {
                            string empName = rowEmp["name"].ToString();
                            //não existe, portanto podemos guardar o movimento que ainda não existe
                            try
                            {
                                // Values follow the column order set in BuildDtNewMovs. A value
                                // that does not convert to its column type throws, which is
                                // logged, and only that row is skipped.
                                devNewMovs.Rows.Add(new object[] { number, row["dwVerifyMode"], row["dwInOUTMode"], row["dwWorkCode"], moveDate, idEmp, empName });
                            }
                            catch (Exception ex)
                            {
                                AccessUtils.AccessUtils.Log.Error("Error on sync DeviceLogsSynchronize!", ex);
                                continue;
                            }

                        }
                    }
                }
            }

            return devNewMovs;
        }

        /// <summary>
        /// Defines the shape of GetNewMovsOnly's result. Rows are added there as object arrays,
        /// which fill columns by position, so any change to the order or number of columns here
        /// must be matched in that Rows.Add call.
        /// </summary>
        private DataTable BuildDtNewMovs()
        {
            DataTable DtNewMovs = new DataTable();
            DtNewMovs.Columns.Clear();
            DtNewMovs.Columns.Add("dwEnrollNumber", typeof(System.Int32));
            DtNewMovs.Columns.Add("dwVerifyMode", typeof(System.Int32));
            DtNewMovs.Columns.Add("dwInOUTMode", typeof(System.Int32));
            DtNewMovs.Columns.Add("dwWorkCode", typeof(System.String));
            DtNewMovs.Columns.Add("dwDate", typeof(System.DateTime));
            DtNewMovs.Columns.Add("idEmployee", typeof(System.String));
            DtNewMovs.Columns.Add("nameEmployee", typeof(System.String));
            return DtNewMovs;
        }

        /// <summary>
        /// Unlike the other jobs here it has no try block, so any exception from SyncUsers reaches
        /// the caller.
        /// </summary>
        public void SyncPOSUsers()
        {
            POS pos = new POS();
            pos.SyncUsers();
        }

        /// <summary>
        /// Errors from DeleteVisitorsPrintTickets are logged and not rethrown.
        /// </summary>
        public void CleanDailyVisitorsTickets()
        {
            try
            {
                Visitors visitor = new Visitors();
                visitor.DeleteVisitorsPrintTickets();
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("CleanDailyVisitorsTickets " + ex);
            }
        }

        /// <summary>
        /// Calls the device manager once per enabled access zone, with an empty string as the first
        /// argument and the zone id as the second. An exception for one zone stops the loop for the
        /// zones after it.
        /// </summary>
        public void CheckAccessZoneCapacity()
        {
            try
            {
                AccessLogic.AccessEntities.Zones zone = new Zones();
                DataTable dt = zone.GetAllAccessZonesEnabled();
                if (dt != null && dt.Rows.Count > 0)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        _deviceManager.CheckAccessZoneCapacity("", dt.Rows[i]["idAccessZones"].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("CheckAccessZoneCapacity " + ex);
            }
        }

        /// <summary>
        /// Devices flagged IsAdms are not called directly; a restart command row is created for
        /// them instead. Other enabled devices are connected if needed, restarted, disconnected,
        /// and reconnected after a fixed 30-second wait, so the calling thread is blocked 30
        /// seconds per restarted device: four such devices take at least two minutes.
        /// </summary>
        public void RestartDevices()
        {
            try
            {
                foreach (string idDevice in _deviceManager.DeviceList.Keys)
                {
                    DeviceConnection device = (DeviceConnection)_deviceManager.DeviceList[idDevice];
                    if (!device.IsAdms && device.Enable)
                    {
                        if (!device.Connected)
                        {
                            AccessUtils.AccessUtils.Log.Debug(string.Format("Device not connected, try to connect to restart: {0}", device.Name));
                            device.ConnectEthernet();
                        }
                        // Checked again after the connect attempt, so a device that could not be
                        // reached is only logged.
                        if (device.Connected)
                        {
                            bool ret = device.Restart();
                            AccessUtils.AccessUtils.Log.Debug(string.Format("Result of RestartDevices {0}: {1}", device.Name, ret));
                            // The session is closed right after the restart request and opened
                            // again after 30 * 1000 ms, which gives the device that long to come
                            // back before ConnectEthernet.
                            device.Disconnect();
                            System.Threading.Thread.Sleep(30 * 1000);
                            device.ConnectEthernet();
                        }
                        else
                        {
                            AccessUtils.AccessUtils.Log.Debug(string.Format("Device not connected to restart: {0}", device.Name));
                        }
                    }
                    else if (device.IsAdms && device.Enable)
                    {
                        AccessUtils.AccessUtils.Log.Debug(string.Format("Device in mode ADMS, create command to execute: {0}", device.Name));

                        AllAuxTables tables = new AllAuxTables();
                        // The restart goes into the command table for this device with an empty
                        // command text; the last argument is the description stored with it.
                        tables.CreateCommand(device.IdDevice, Oids.oidCommandsRestart, "", Oids.oidUsers, "Reiniciar terminal");
                    }
                    else
                    {
                        AccessUtils.AccessUtils.Log.Debug(string.Format("Device not enabled to restart: {0}", device.Name));
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("RestartDevices " + ex);
            }
        }

        /// <summary>
        /// Processes the pending active or automatic commands as one batch under the shared
        /// Parameters.isProccessingCommands flag, so a call made while a batch runs returns without
        /// work. For each row it stamps the command, dispatches on idCommandsDevicesType, and
        /// writes back commandResult (1 on success, 0 otherwise) with description and observations.
        /// A type with no branch, or with an empty branch, is still written back with result 0.
        /// </summary>
        public void CheckCommands()
        {
            try
            {
                // The flag is set only once rows exist, and it is cleared both after the batch and
                // in the catch, so a poll that finds no rows never touches it.
                if (!AccessLogic.Parameters.isProccessingCommands)
                {
                    DataTable dt = new AllAuxTables().GetCommands((int)AllAuxTables.CommandPermission.ACTIVE_OR_AUTOMATIC, DateTime.MinValue, DateTime.MinValue, "", "", false);
                    if (dt != null && dt.Rows.Count > 0)
                    {

                        // Collects each device of the two listed types only once, so
                        // SendInbioInformation runs once per device after the batch, however many
                        // of that device's commands were in it.
                        ArrayList deviceList = new ArrayList();

                        AccessLogic.Parameters.isProccessingCommands = true;

                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            string idCommand = dt.Rows[i]["idCommandsDevices"].ToString();
                            string idDevice = dt.Rows[i]["idDevices"].ToString();
                            string idCommandType = dt.Rows[i]["idCommandsDevicesType"].ToString();
                            string command = dt.Rows[i]["command"].ToString();

                            string typeDevice = dt.Rows[i]["type"].ToString();

                            int commandResult = 0;
                            string description = "";
                            string observations = "";

                            if (typeDevice == Oids.oidDevicesTypeZKInbio || typeDevice == Oids.oidDevicesTypeZKC3)
                            {
                                if (!deviceList.Contains(idDevice))
                                {
                                    deviceList.Add(idDevice);
                                }
                            }


                            //REMOVE COMMAND FROM LIST TEMPORARY
                            new AllAuxTables().UpdateCommandUpdatedAt(idCommand);

                            // The timestamp update just above happens before dispatch, so it is
                            // recorded even if the handler throws. An exception from any handler
                            // leaves through the outer try and ends the batch: that row and every
                            // later row get no UpdateCommand call in this run.
                            if (idCommandType == Oids.oidCommandsConnect)
                            {
                                // Connect, and Disconnect below, always count as success; the text
                                // they return only becomes the description.
                                description = _deviceManager.ConnectDevice(idDevice, false);
                                commandResult = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsDeleteAdministrators)
                            {
                                if (_deviceManager.DeleteAdmin(idDevice, out description))
                                {
                                    commandResult = 1;
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsDeleteEvents)
                            {
                                // command is passed through unchanged as the handler's argument
                                // text, as in the other handlers below that take command as a
                                // whole.
                                if (_deviceManager.DeleteInbioDeviceEvents(idDevice, command, out description))
                                {
                                    commandResult = 1;
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsDeleteMovements)
                            {
                                if (_deviceManager.DelLog(idDevice, out description))
                                {
                                    commandResult = 1;
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsDeleteMulticard)
                            {
                                if (_deviceManager.DeleteInbioMultiCard(idDevice, command))
                                {
                                    commandResult = 1;
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsDeleteUsers)
                            {
                                // command must be an integer enroll number. A value of 0 leaves
                                // the result at 0 without a device call, and non-numeric text
                                // throws and ends the batch.
                                int number = Convert.ToInt32(command);

                                if (number != 0)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("DeleteUsers: deviceID: " + idDevice + ", enrollNumber: " + number);
                                    if (_deviceManager.DeleteUsers(idDevice, number, out description))
                                    {
                                        commandResult = 1;
                                    }
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsDisconnect)
                            {
                                _deviceManager.DisconnectDevice(idDevice, out description);
                                commandResult = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsEnrollUsers)
                            {
                                // Result 1 is set once StartEnroll returns and command parses as
                                // an integer; a non-numeric command throws and ends the batch.
                                byte[] fIdQueue = _deviceManager.StartEnroll(idDevice);
                                int enrollNumber = Convert.ToInt32(command);
                                commandResult = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsGetMovements)
                            {
                               //nao implementado
                            }
                            else if (idCommandType == Oids.oidCommandsGetStatus)
                            {
                                //nao implementado
                            }
                            else if (idCommandType == AccessUtils.Oids.oidCommandsGetUsers)
                            {
                                // command holds three '|'-separated fields, so "15|false|true"
                                // gives doorsInBio 15, clearDatabase false and importOnlyNewUsers
                                // true. Convert.ToBoolean accepts True or False in any letter
                                // case, and a missing field throws IndexOutOfRangeException, which
                                // ends the batch.
                                string[] param = command.Split('|');
                                int doorsInBio = Convert.ToInt32(param[0]);
                                bool clearDatabase = Convert.ToBoolean(param[1]);
                                bool importOnlyNewUsers = Convert.ToBoolean(param[2]);
                                bool success = false;
                                DataTable dtUsers = _deviceManager.GetUsersOnDevice(idDevice, doorsInBio, out success);
                                AccessUtils.AccessUtils.Log.Debug("GetUsersOnDevice, finish");
                                // When the read fails, success stays false, the database is not
                                // changed and the result stays 0.
                                if (success)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("import users to database");
                                    commandResult = 1;
                                    // The device entry supplies its name for audit texts, its
                                    // DeviceType for the type mapping, and the IsIntegrated and
                                    // NeedCardConversion settings used by the card conversion
                                    // below.
                                    DeviceConnection device = (DeviceConnection)_deviceManager.DeviceList[idDevice];

                                    AccessLogic.AccessDevices.Devices devCon = new Devices();
                                    AccessLogic.AccessEntities.Employees emp = new Employees();
                                    AccessLogic.AccessEntities.Visitors visitors = new Visitors();

                                    // Existing users are loaded once for the whole import. The
                                    // lookups below pass the enroll number as a boxed int, and
                                    // Hashtable matches it only against keys stored as Int32.
                                    Hashtable htEmployees = emp.GetExistentAccessUsers(true);

                                    // The clearing runs before the loop, so the rows it removes
                                    // are replaced only by what the loop below writes for the
                                    // users just read from the device.
                                    if (clearDatabase)
                                    {
                                        // limpar linhas da BD dos utilizadores deste terminal:
                                        devCon.DeleteAllUsersInDevice(idDevice);
                                    }
                                    //importar dados de acesso e actualizar a BD

                                    for (int k = 0; k < dtUsers.Rows.Count; k++)
                                    {
                                        int enrollNumber = Convert.ToInt32(dtUsers.Rows[k]["dwEnrollNumber"]);
                                        string name = dtUsers.Rows[k]["name"].ToString();
                                        string userPassword = dtUsers.Rows[k]["password"].ToString();
                                        int privilege = Convert.ToInt32(dtUsers.Rows[k]["privilege"]);
                                        int customID = 0;
                                        // A missing, null or non-numeric customID cell falls back
                                        // to 0 instead of failing the row.
                                        try
                                        {
                                            customID = Convert.ToInt32(dtUsers.Rows[k]["customID"]);
                                        }
                                        catch
                                        {
                                            customID = 0;
                                        }
                                        string card = dtUsers.Rows[k]["card"].ToString();
                                        bool hasCard = false;
                                        // An empty card, "-1" or "0" all count as no card.
                                        if (card != string.Empty && card != "-1" && card != "0")
                                        {
                                            hasCard = true;
                                        }
                                        bool enabled = Convert.ToBoolean(dtUsers.Rows[k]["enabled"]);

                                        // The fingers cell is cast to DataTable directly. Only
                                        // when HasValidFingerPrints accepts it is that table
                                        // passed on; otherwise an empty table goes forward.
                                        bool hasFingerprint = FingerPrints.HasValidFingerPrints((DataTable)dtUsers.Rows[k]["fingers"]);
                                        DataTable fprintData = new DataTable();
                                        if (hasFingerprint) fprintData = (DataTable)dtUsers.Rows[k]["fingers"];

                                        bool hasFace = false;
                                        DataTable dtFace = new DataTable();
                                        try
                                        {
                                            // Face data counts only when its first row reports
                                            // tmpLength above 0. An unreadable length leaves
                                            // hasFace false, and a failed cast or missing column
                                            // also resets dtFace to an empty table.
                                            dtFace = (DataTable)dtUsers.Rows[k]["faces"];
                                            if (dtFace != null && dtFace.Rows.Count > 0)
                                            {
                                                int tmpLength = 0;
                                                try
                                                {
                                                    tmpLength = Convert.ToInt32(dtFace.Rows[0]["tmpLength"]);
                                                }
                                                catch { }

                                                if (tmpLength > 0)
                                                {
                                                    hasFace = true;
                                                }
                                            }
                                        }
                                        catch
                                        {
                                            hasFace = false;
                                            dtFace = new DataTable();
                                        }

                                        string lanvotixCard = "";
                                        try
                                        {
                                            // For integrated devices that need conversion, the
                                            // card keeps only its low 24 bits: the decimal value
                                            // is written in hex, only the last six hex digits are
                                            // kept, and they are parsed back. For example,
                                            // 16777217 is hex 1000001, and its last six digits
                                            // 000001 give "1"; 12345678 is hex BC614E, already six
                                            // digits, and stays 12345678. The unconverted text is
                                            // kept and later passed on as numberIntegration.
                                            if (device.IsIntegrated && device.NeedCardConversion)
                                            {
                                                lanvotixCard = card;
                                                string hexCard = Convert.ToInt64(card).ToString("X");
                                                if (hexCard.Length > 6)
                                                {
                                                    hexCard = hexCard.Substring(hexCard.Length - 6);
                                                }
                                                card = Int32.Parse(hexCard, NumberStyles.HexNumber).ToString();
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // Card text that is not a number throws in
                                            // Convert.ToInt64 before card is reassigned, so card
                                            // stays unconverted and the error is logged without
                                            // stopping the row.
                                            AccessUtils.AccessUtils.Log.Error("", ex);
                                        }


                                        bool hasPalm = false;
                                        DataTable dtPalm = new DataTable();
                                        try
                                        {
                                            // Same test as for faces, applied to the palm cell.
                                            dtPalm = (DataTable)dtUsers.Rows[k]["palm"];
                                            if (dtPalm != null && dtPalm.Rows.Count > 0)
                                            {
                                                int tmpLength = 0;
                                                try
                                                {
                                                    tmpLength = Convert.ToInt32(dtPalm.Rows[0]["tmpLength"]);
                                                }
                                                catch { }

                                                if (tmpLength > 0)
                                                {
                                                    hasPalm = true;
                                                }
                                            }
                                        }
                                        catch
                                        {
                                            hasPalm = false;
                                            dtPalm = new DataTable();
                                        }

                                        // When importOnlyNewUsers is true, full person records are
                                        // written through the helper methods: unknown numbers are
                                        // created and known numbers are updated, and each success
                                        // is audited. When it is false, only device link rows are
                                        // written, for both unknown and known numbers.
                                        if (importOnlyNewUsers)
                                        {
                                            // adicionar utilizadores à BD
                                            if (!htEmployees.ContainsKey(enrollNumber))
                                            {
                                                // A number missing from the employee list is checked
                                                // against visitors: non-visitors become new
                                                // employees, and visitors go through
                                                // AddNewVisitorData.
                                                if (!visitors.IsVisitor(enrollNumber))
                                                {

                                                    if (AddNewEmployeeData(enrollNumber, name, userPassword, hasFingerprint, hasCard, fprintData,
                                                        card, Devices.GetDeviceType(device.DeviceType), idDevice, enabled, customID, hasFace, dtFace, lanvotixCard, doorsInBio, privilege, hasPalm))
                                                    {
                                                        // The audit text comes from Rm_GetString as a format
                                                        // with the person's name and the device name filled
                                                        // in, and it is recorded under
                                                        // _acTrack.Users.IdUser.
                                                        _acTrack.addSystemAudit(Oids.oidSystemAuditTypeAction,
                                                                                string.Format(_acTrack.Rm_GetString("Importado utilizador {0} do terminal {1}"), name, device.Name),
                                                                                _acTrack.Users.IdUser, "");
                                                    }
                                                }
                                                else
                                                {
                                                    if (AddNewVisitorData(enrollNumber, name, userPassword, hasFingerprint, hasCard, fprintData,
                                                        card, Devices.GetDeviceType(device.DeviceType), idDevice, enabled, hasFace, dtFace, doorsInBio, privilege, hasPalm))
                                                    {
                                                        _acTrack.addSystemAudit(Oids.oidSystemAuditTypeAction,
                                                                                string.Format(_acTrack.Rm_GetString("Importado visitante {0} do terminal {1}"), name, device.Name),
                                                                                _acTrack.Users.IdUser, "");
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // actualizar utilizadores na bd:
                                                if (!visitors.IsVisitor(enrollNumber))
                                                {
                                                    // For a known employee the id is looked up by
                                                    // number, and the helper replaces the password,
                                                    // biometrics and card from the device data.
                                                    string idEmployee = emp.GetIdEmployee(enrollNumber, true);
                                                    if (UpdateEmployeeIDData(idEmployee, userPassword, hasFingerprint, hasCard, fprintData,
                                                        card, Devices.GetDeviceType(device.DeviceType), idDevice, customID, hasFace, dtFace, lanvotixCard, doorsInBio, privilege, hasPalm, enrollNumber))
                                                    {
                                                        _acTrack.addSystemAudit(Oids.oidSystemAuditTypeAction,
                                                                                string.Format(_acTrack.Rm_GetString("Importado utilizador {0} do terminal {1}"), name, device.Name),
                                                                                _acTrack.Users.IdUser, "");
                                                    }
                                                }
                                                else
                                                {
                                                    // A visitor is updated only when LoadVisitorData
                                                    // succeeds, and the id used then comes from
                                                    // visitors.IdVisitors.
                                                    if (visitors.LoadVisitorData(enrollNumber))
                                                    {
                                                        if (UpdateVisitorIDData(visitors.IdVisitors, userPassword, hasFingerprint, hasCard, fprintData,
                                                            card, Devices.GetDeviceType(device.DeviceType), idDevice, hasFace, dtFace, doorsInBio, privilege, hasPalm, enrollNumber))
                                                        {
                                                            _acTrack.addSystemAudit(Oids.oidSystemAuditTypeAction,
                                                                                    string.Format(_acTrack.Rm_GetString("Importado visitante {0} do terminal {1}"), name, device.Name),
                                                                                    _acTrack.Users.IdUser, "");
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {

                                            // No person records are written in this branch; only
                                            // device-to-person link rows are added, with the flags
                                            // read from the device.
                                            AccessLogic.AccessDevices.Devices devicesConnections = new Devices();
                                            // adicionar utilizadores à BD
                                            if (!htEmployees.ContainsKey(enrollNumber))
                                            {
                                                if (!visitors.IsVisitor(enrollNumber))
                                                {
                                                    // adicionar utilizadores e parametros de acesso ao terminal na lista
                                                    devicesConnections.AddUserToDevice(idDevice, Oids.oidEmployee, doorsInBio, privilege, (userPassword != "" ? 1 : 0),
                                                                Convert.ToInt32(hasCard), Convert.ToInt32(hasFingerprint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(true), enrollNumber);
                                                }
                                                else
                                                {
                                                    // adicionar visitantes e parametros de acesso ao terminal na lista
                                                    devicesConnections.AddVisitorToDevice(Oids.oidVisitors, idDevice, doorsInBio, privilege, (userPassword != "" ? 1 : 0),
                                                                Convert.ToInt32(hasCard), Convert.ToInt32(hasFingerprint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(true), enrollNumber);
                                                }
                                            }
                                            else
                                            {
                                                // actualizar utilizadores na bd:
                                                if (!visitors.IsVisitor(enrollNumber))
                                                {
                                                    string idEmployee = emp.GetIdEmployee(enrollNumber, true);
                                                    if (idEmployee == "-1")
                                                    {
                                                        // se o funcioanrio tem o idEmployee=-1, quer dizer que está na bd como eliminado, por isso vamos removelo da lista marcado para ser eliminado
                                                        devicesConnections.DelUserInDevice(idDevice, idEmployee);
                                                    }
                                                    // Runs for every known non-visitor, including the
                                                    // "-1" case just above.
                                                    devicesConnections.AddUserToDevice(idDevice, idEmployee, doorsInBio, privilege, (userPassword != "" ? 1 : 0),
                                                                Convert.ToInt32(hasCard), Convert.ToInt32(hasFingerprint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(true), enrollNumber);
                                                }
                                                else
                                                {
                                                    if (visitors.LoadVisitorData(enrollNumber))
                                                    {
                                                        //remover da lista para depois adicionar novamente, evitar mais que um utilizador ao mesmo tempo
                                                        devicesConnections.DelVisitorInDevice(visitors.IdVisitors, idDevice);
                                                        // adicionar visitantes e parametros de acesso ao terminal na lista
                                                        devicesConnections.AddVisitorToDevice(visitors.IdVisitors, idDevice, doorsInBio, privilege, (userPassword != "" ? 1 : 0),
                                                                    Convert.ToInt32(hasCard), Convert.ToInt32(hasFingerprint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(true), enrollNumber);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsGrantAccess)
                            {
                                //nao utilizado
                            }
                            else if (idCommandType == Oids.oidCommandsReadCard)
                            {
                                // The read commands put their text in observations rather than
                                // description and always count as success.
                                observations = _deviceManager.ReadCard(idDevice);
                                commandResult = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsReadConfig)
                            {
                                observations = _deviceManager.ReadConfig(idDevice);
                                commandResult = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsReadSystemInfo)
                            {
                                observations = _deviceManager.ReadSystemInfo(idDevice);
                                commandResult = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsSendUser)
                            {
                                try
                                {
                                    // The fields in order are number, fingerprint, card, face,
                                    // palm, enable, privilege, doors and isVisitor, followed by up
                                    // to five optional flags that default to true when absent.
                                    // "123|true|true|false|false|true|0|15|false" sends user 123
                                    // with fingerprint and card, enabled, privilege 0 and doors
                                    // 15. Parse errors are caught here, so only this command fails
                                    // and the batch goes on.
                                    string[] param = command.Split('|');
                                    int number = Convert.ToInt32(param[0]);
                                    bool hasFingerPrint = Convert.ToBoolean(param[1]);
                                    bool hasCard = Convert.ToBoolean(param[2]);
                                    bool hasFace = Convert.ToBoolean(param[3]);
                                    bool hasPalm = Convert.ToBoolean(param[4]);
                                    bool enable = Convert.ToBoolean(param[5]);
                                    int privilege = Convert.ToInt32(param[6]);
                                    int doorsInBio = Convert.ToInt32(param[7]);
                                    bool isVisitor = Convert.ToBoolean(param[8]);
                                    bool userCamMode = param.Length > 9 ? Convert.ToBoolean(param[9]) : true;
                                    bool userFaceMode = param.Length > 10 ? Convert.ToBoolean(param[10]) : true;
                                    bool userMulticardMode = param.Length > 11 ? Convert.ToBoolean(param[11]) : true;
                                    bool userPalmMode = param.Length > 12 ? Convert.ToBoolean(param[12]) : true;
                                    bool userIndentificationMode = param.Length > 13 ? Convert.ToBoolean(param[13]) : true;

                                    if (number != 0)
                                    {
                                        bool ret = false;
                                        // Whether the person is sent as a visitor or a user is
                                        // decided by privilege 99, not by the isVisitor field. A
                                        // number of 0 skips the call and leaves the result at 0.
                                        if (privilege == 99) // visitor
                                        {
                                            ret = _deviceManager.SetVisitorDevice(idDevice, number, true, hasCard, hasFingerPrint, hasFace, enable, privilege, doorsInBio, hasPalm);
                                        }
                                        else
                                        {
                                            ret = _deviceManager.SetUserDevice(idDevice, number, true, hasCard, hasFingerPrint, hasFace, enable, privilege, doorsInBio, hasPalm, true, true, true, true, true);
                                        }

                                        if (ret)
                                        {
                                            commandResult = 1;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    AccessUtils.AccessUtils.Log.Error("Error send user to device!", ex);
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsSetAccessTime)
                            {
                                DateTime inicioSec, fimSec, inicioSex, fimSex, inicioSab, fimSab;
                                // GetTimePeriods splits command into the six times passed on. The
                                // outcome of SetAccessTime is not checked, so the result is 1 once
                                // both calls return.
                                AccessLogic.AccessDevices.DevicesSchedules.GetTimePeriods(command, out inicioSec, out fimSec, out inicioSex, out fimSex, out inicioSab, out fimSab);

                                _deviceManager.SetAccessTime(idDevice,inicioSec, fimSec, inicioSex, fimSex, inicioSab, fimSab);
                                commandResult = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsSetClockTime)
                            {
                                if (_deviceManager.SetDeviceTime(idDevice))
                                {
                                    commandResult = 1;
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsSetDeviceSchedule)
                            {
                                //Actualiza os turnos de determinado dispositivo se aplicável
                                if (_deviceManager.ChangeDeviceTimezone(idDevice, command))
                                {
                                    commandResult = 1;
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsSetEvents)
                            {
                                if (_deviceManager.AddInbioDeviceEvents(idDevice, command))
                                {
                                    commandResult = 1;
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsSetInbioData)
                            {
                                // command needs six '|'-separated fields: type, table name, data,
                                // filter, options and a sixth field. Fewer fields throw and end
                                // the batch, and an empty data field leaves the result at 0 with
                                // no device call.
                                string[] param = command.Split('|');
                                int type = Convert.ToInt32(param[0]);
                                string tableName = param[1].ToString();
                                string data = param[2].ToString();
                                string filter = param[3].ToString();
                                string options = param[4].ToString();
                                string sched = param[5].ToString();

                                if (data != "")
                                {
                                    string resultInbio = "";
                                    bool inbioResult = _deviceManager.AddInbioData(idDevice, type, tableName, data, filter, options, out resultInbio);
                                    AccessUtils.AccessUtils.Log.Debug("result of set " + data + "inbio data: " + resultInbio);

                                    if (inbioResult)
                                    {
                                        commandResult = 1;
                                    }
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsSetMulticard)
                            {
                                // Seven fields are required, and each is passed as text to
                                // AddInbioMultiCard, whose out text becomes the description.
                                string[] param = command.Split('|');
                                string group = param[0].ToString();
                                string index = param[1].ToString();
                                string items = param[2].ToString();
                                string names = param[3].ToString();
                                string status = param[4].ToString();
                                string sections = param[5].ToString();
                                string groupDevice = param[6].ToString();

                                if (_deviceManager.AddInbioMultiCard(idDevice, group, index, items, names, status, sections, groupDevice, out description))
                                {
                                    commandResult = 1;
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsSetParameters)
                            {
                                if (_deviceManager.ChangeInbioDeviceParameters(idDevice, command))
                                {
                                    commandResult = 1;
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsSetSchedule)
                            {
                                if (_deviceManager.SetSchedule(idDevice, command))
                                {
                                    commandResult = 1;
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsSetSystemInfo)
                            {
                                if (_deviceManager.SetSystemInfo(idDevice, command))
                                {
                                    commandResult = 1;
                                }
                            }
                            else if (idCommandType == Oids.oidCommandsSetUserSchedule)
                            {
                                // This call does not take idDevice. The first field is passed as
                                // the device schedule, SetUserSchedule returns the devices it
                                // could not update, and those are only logged; the result is 1
                                // regardless.
                                string[] param = command.Split('|');
                                string inbioDeviceSched = param[0].ToString();
                                string items = param[1].ToString();

                                List<string> devicesNotUpdated = _deviceManager.SetUserSchedule(inbioDeviceSched, items);
                                foreach (string device in devicesNotUpdated)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("SetUserSchedule, device not updated: " + device);
                                }
                                commandResult = 1;
                            }
                            else if (idCommandType == Oids.oidCommandsDeleteAllData)
                            {
                                if (_deviceManager.ClearAllData(idDevice))
                                {
                                    commandResult = 1;
                                }
                            }

                            // atualiza lista de comandos com retorno de resultado da operação
                            new AllAuxTables().UpdateCommand(idCommand, commandResult, description, observations);
                        }

                        // Runs after every row of the batch has been handled, once per collected
                        // device.
                        foreach (string device in deviceList)
                        {
                            _deviceManager.SendInbioInformation(device);
                        }

                        AccessLogic.Parameters.isProccessingCommands = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Clearing the flag here lets the next call start a new batch after a failure.
                AccessUtils.AccessUtils.Log.Error("CheckCommands " + ex);
                AccessLogic.Parameters.isProccessingCommands = false;
            }
        }

        /// <summary>
        /// Creates or updates an employee from device data, replaces the fingerprints, card and
        /// faces the device supplied, and finally adds the device link row. It returns false only
        /// when AddOrUpdateEmployee reports one of the ids -1 to -7; past that check the result is
        /// true even if a later step writes nothing.
        /// </summary>
        private bool AddNewEmployeeData(int number, string name, string password,
        bool hasFingerPrint, bool hasCard, DataTable dtFingers, string cardData, Devices.DeviceType devType,
        string idDevice, bool enable, int rfidCustomID, bool hasFace, object faceData, string numberIntegration, int doorsInBio, int privilege, bool hasPalm)
        {
            DataTable dtFaces = new DataTable();
            Employees empl = new Employees();
            Cards rfid = new Cards();
            FingerPrints fingerprint = new FingerPrints();
            Faces faceTemp = new Faces();
            ArrayList alFp = new ArrayList();
            ArrayList alFaces = new ArrayList();
            string idEmployee = "0";

            // Fields the device cannot supply get placeholders: empty strings, "-1", the Oids
            // department, city, country and nationality constants, a date 20 years before now, and
            // the current time for the other dates.
            idEmployee = empl.AddOrUpdateEmployee(number, name, 0, System.DateTime.Now.AddYears(-20), Oids.oidDepartment, "-1",
                "-1", System.DateTime.Now, Oids.oidCity, "-1", Oids.oidCountry, System.DateTime.Now, Oids.oidNationality,
                string.Empty, string.Empty, string.Empty, Oids.oidCity, Oids.oidCountry, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, password,
                string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, enable, string.Empty, "-1", true, "-1", string.Empty, enable, System.DateTime.Now, false, false);
            if (idEmployee == "-1" || idEmployee == "-2" || idEmployee == "-3" || idEmployee == "-4" || idEmployee == "-5" || idEmployee == "-6" || idEmployee == "-7")
            {
                // algum erro inerente à BD:
                return false;
            }
            if (hasFingerPrint)
            {
                // adicionar impressões digitais
                alFp = fingerprint.BuildFingerPrintsList(idEmployee, dtFingers, devType);
                // Stored fingerprints of the device's template type are deleted only when the new
                // list is non-empty, so an empty list keeps what is already stored.
                if (alFp.Count > 0)
                {
                    FingerPrints.FPrintType fpType = Devices.GetFingerPrintType(devType);
                    string idFingerPrintType = Oids.oidFingerPrintTypeZK;
                    // Maps the template family to its Oid; a family with no case keeps the default
                    // set just above.
                    switch (fpType)
                    {
                        case FingerPrints.FPrintType.anviz:
                            {
                                idFingerPrintType = Oids.oidFingerPrintTypeAnviz;
                                break;
                            }
                        case FingerPrints.FPrintType.suprema:
                            {
                                idFingerPrintType = Oids.oidFingerPrintTypeSuprema;
                                break;
                            }
                        case FingerPrints.FPrintType.zk:
                            {
                                idFingerPrintType = Oids.oidFingerPrintTypeZK;
                                break;
                            }
                    }

                    fingerprint.DelAllEmployeeFingerPrint(idEmployee, idFingerPrintType);
                    for (int fp = 0; fp < alFp.Count; fp++)
                        ((FingerPrints)alFp[fp]).AddFingerPrintToDB();
                }
            }
            if (hasCard)
            {
                // All of the employee's cards are deleted first. The number given to AddRFID_Card
                // is read back from the stored employee rather than taken from the parameter.
                empl.DelAllEmployeeRfidCards(idEmployee);
                DataTable dtEmpl = empl.GetEmployee(idEmployee, false);
                int enumber = Convert.ToInt32(dtEmpl.Rows[0]["number"].ToString());
                string idDeviceType = getidDeviceType(devType);
                rfid.AddRFID_Card(enumber, cardData, true, idDeviceType, cardData, 0, rfidCustomID, numberIntegration);
            }
            if (hasFace)
            {
                // A null faceData gives an empty table, which builds an empty list and leaves the
                // stored faces untouched.
                if (faceData == null) dtFaces = new DataTable();
                else dtFaces = (DataTable)faceData;

                alFaces = faceTemp.BuildFaceList(idEmployee, dtFaces, devType);
                if (alFaces.Count > 0)
                {
                    faceTemp.DelAllEmployeeFace(idEmployee);
                    for (int fa = 0; fa < alFaces.Count; fa++)
                    {
                        ((Faces)alFaces[fa]).AddFaceToDB();
                    }
                }
            }
            // adicionar utilizadores e parametros de acesso ao terminal na lista
            AccessLogic.AccessDevices.Devices devCon = new Devices();
            // Password presence is sent as 1 or 0, and the other flags become 0 or 1 through
            // Convert.ToInt32. The position that AddNewVisitorData fills from enable is fixed to 1
            // here.
            devCon.AddUserToDevice(idDevice, idEmployee, doorsInBio, privilege, (password != "" ? 1 : 0),
                Convert.ToInt32(hasCard), Convert.ToInt32(hasFingerPrint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(true), number);
            return true;
        }

        /// <summary>
        /// Visitor counterpart of AddNewEmployeeData, where a "-1" id means failure and returns
        /// false. Fingerprints are added without deleting older ones, the card is issued as a
        /// requisition rather than a card row, and the device link carries the enable value.
        /// </summary>
        private bool AddNewVisitorData(int number, string name, string password,
            bool hasFingerPrint, bool hasCard, object fingerData, string cardData, Devices.DeviceType devType,
            string idDevice, bool enable, bool hasFace, object faceData, int doorsInBio, int privilege, bool hasPalm)
        {
            DataTable dtFp = new DataTable();
            Visitors vis = new Visitors();
            Cards rfid = new Cards();
            FingerPrints fingerprint = new FingerPrints();
            ArrayList alFp = new ArrayList();
            string idVisitor = "0";
            DataTable dtFaces = new DataTable();
            Faces faceTemp = new Faces();
            ArrayList alFaces = new ArrayList();

            // Placeholders again: empty strings, the Oids document and card-profile constants, the
            // current user id from _acTrack, and dates of yesterday or now.
            idVisitor = vis.AddOrUpdateVisitor(number, name, string.Empty, string.Empty, Oids.oidDocuments, string.Empty,
               string.Empty, string.Empty, enable, true, _acTrack.Users.IdUser, true, 0, "-1", Oids.oidCardProfile,
               0, DateTime.Now.AddDays(-1), "", "", "", "", "", "", "", "", "", "", DateTime.Now, "", "", "", "", "", "", "", "", DateTime.Now, DateTime.Now, DateTime.Now, "", false, false);
            if (idVisitor != "-1")
            {
                if (hasFingerPrint)
                {
                    // adicionar impressões digitais
                    if (fingerData == null) dtFp = new DataTable();
                    else dtFp = (DataTable)fingerData;

                    alFp = fingerprint.BuildFingerPrintsList(idVisitor, dtFp, devType);

                    for (int fp = 0; fp < alFp.Count; fp++)
                        ((FingerPrints)alFp[fp]).AddVisitorFingerPrintToDB();
                }
                if (hasCard)
                {
                    CardRequisition cardreq = new CardRequisition();
                    string idDeviceType = getidDeviceType(devType);
                    // The requisition runs from now until five years from now, and cardData fills
                    // both card positions.
                    cardreq.AddVisitorRFIDcardRequisition(cardData, System.DateTime.Now, idVisitor, idDeviceType,
                        cardData, 0, System.DateTime.Now.AddYears(5));
                }
                if (hasFace)
                {
                    if (faceData == null) dtFaces = new DataTable();
                    else dtFaces = (DataTable)faceData;

                    alFaces = faceTemp.BuildFaceList(idVisitor, dtFaces, devType);
                    if (alFaces.Count > 0)
                    {
                        // Faces are cleared with DelAllEmployeeFace using the visitor id, the same
                        // call the employee paths use.
                        faceTemp.DelAllEmployeeFace(idVisitor);
                        for (int fa = 0; fa < alFaces.Count; fa++)
                        {
                            ((Faces)alFaces[fa]).AddFaceToDB();
                        }
                    }
                }
                // adicionar visitantes e parametros de acesso ao terminal na lista
                AccessLogic.AccessDevices.Devices devCon = new Devices();
                devCon.AddVisitorToDevice(vis.IdVisitors, idDevice, doorsInBio, privilege, (password != "" ? 1 : 0),
                   Convert.ToInt32(hasCard), Convert.ToInt32(hasFingerPrint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(enable), number);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Refreshes an existing employee's password, fingerprints, card and faces from device data
        /// and adds a device link row. It returns true on every path that does not throw.
        /// </summary>
        private bool UpdateEmployeeIDData(string idEmployee, string password,
        bool hasFingerPrint, bool hasCard, object fingerData, string cardData, Devices.DeviceType devType,
        string idDevice, int rfidCustomID, bool hasFace, object faceData, string numberIntegration, int doorsInBio, int privilege, bool hasPalm, int number)
        {
            Employees empl = new Employees();
            empl.UpdateEmployeePassword(idEmployee, password);
            DataTable dtFp = new DataTable();
            FingerPrints fingerprint = new FingerPrints();
            ArrayList alFp = new ArrayList();
            Cards rfid = new Cards();

            DataTable dtFaces = new DataTable();
            Faces faceTemp = new Faces();
            ArrayList alFaces = new ArrayList();

            empl.UpdateEmployeePassword(idEmployee, password);
            if (hasFingerPrint)
            {
                // adicionar impressões digitais
                if (fingerData == null) dtFp = new DataTable();
                else dtFp = (DataTable)fingerData;

                FingerPrints.FPrintType fpType = Devices.GetFingerPrintType(devType);
                string idFingerPrintType = Oids.oidFingerPrintTypeZK;
                switch (fpType)
                {
                    case FingerPrints.FPrintType.anviz:
                        {
                            idFingerPrintType = Oids.oidFingerPrintTypeAnviz;
                            break;
                        }
                    case FingerPrints.FPrintType.suprema:
                        {
                            idFingerPrintType = Oids.oidFingerPrintTypeSuprema;
                            break;
                        }
                    case FingerPrints.FPrintType.zk:
                        {
                            idFingerPrintType = Oids.oidFingerPrintTypeZK;
                            break;
                        }
                }

                // Unlike AddNewEmployeeData, the stored fingerprints of this type are deleted
                // before the list is built, so an empty or unreadable table leaves none of that
                // type stored.
                fingerprint.DelAllEmployeeFingerPrint(idEmployee, idFingerPrintType);
                alFp = fingerprint.BuildFingerPrintsList(idEmployee, dtFp, devType);

                for (int fp = 0; fp < alFp.Count; fp++)
                    ((FingerPrints)alFp[fp]).AddFingerPrintToDB();
            }
            if (hasCard)
            {
                empl.DelAllEmployeeRfidCards(idEmployee);
                DataTable dtEmpl = empl.GetEmployee(idEmployee, false);
                int enumber = Convert.ToInt32(dtEmpl.Rows[0]["number"].ToString());
                string idDeviceType = getidDeviceType(devType);
                rfid.AddRFID_Card(enumber, cardData, true, idDeviceType, cardData, 0, rfidCustomID, numberIntegration);
            }

            if (hasFace)
            {
                // adicionar faces
                if (faceData == null) dtFaces = new DataTable();
                else dtFaces = (DataTable)faceData;

                alFaces = faceTemp.BuildFaceList(idEmployee, dtFaces, devType);
                if (alFaces.Count > 0)
                {
                    faceTemp.DelAllEmployeeFace(idEmployee);
                    for (int fa = 0; fa < alFaces.Count; fa++)
                    {
                        ((Faces)alFaces[fa]).AddFaceToDB();
                    }
                }
            }

            // adicionar utilizadores e parametros de acesso ao terminal na lista
            AccessLogic.AccessDevices.Devices devCon = new Devices();
            // numberIntegration reaches only the card row; the device link gets the enroll number
            // passed in as number.
            devCon.AddUserToDevice(idDevice, idEmployee, doorsInBio, privilege, (password != "" ? 1 : 0),
                Convert.ToInt32(hasCard), Convert.ToInt32(hasFingerPrint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(true), number);
            return true;
        }

        /// <summary>
        /// Updates an existing visitor from device data. Unlike the employee path, a present card
        /// also settles card returns and the visitor's account, and the visitor's link to this
        /// device is removed before being added again, so one link remains.
        /// </summary>
        private bool UpdateVisitorIDData(string idVisitor, string password, bool hasFingerPrint, bool hasCard,
            object fingerData, string cardData, Devices.DeviceType devType, string idDevice, bool hasFace, object faceData,
            int doorsInBio, int privilege, bool hasPalm, int number)
        {
            DataTable dtFp = new DataTable();
            ArrayList alFp = new ArrayList();
            FingerPrints fingerprint = new FingerPrints();
            Visitors vis = new Visitors();

            DataTable dtFaces = new DataTable();
            Faces faceTemp = new Faces();
            ArrayList alFaces = new ArrayList();

            vis.UpdateVisitor(idVisitor, password);
            if (hasFingerPrint)
            {
                if (fingerData == null) dtFp = new DataTable();
                else dtFp = (DataTable)fingerData;

                FingerPrints.FPrintType fpType = Devices.GetFingerPrintType(devType);
                string idFingerPrintType = Oids.oidFingerPrintTypeZK;
                switch (fpType)
                {
                    case FingerPrints.FPrintType.anviz:
                        {
                            idFingerPrintType = Oids.oidFingerPrintTypeAnviz;
                            break;
                        }
                    case FingerPrints.FPrintType.suprema:
                        {
                            idFingerPrintType = Oids.oidFingerPrintTypeSuprema;
                            break;
                        }
                    case FingerPrints.FPrintType.zk:
                        {
                            idFingerPrintType = Oids.oidFingerPrintTypeZK;
                            break;
                        }
                }
                // Here the stored fingerprints are removed with the visitor-specific call before
                // the new list is built.
                fingerprint.DelVisitorFingerPrint(idVisitor, idFingerPrintType);
                alFp = fingerprint.BuildFingerPrintsList(idVisitor, dtFp, devType);

                for (int fp = 0; fp < alFp.Count; fp++)
                    ((FingerPrints)alFp[fp]).AddVisitorFingerPrintToDB();
            }

            if (hasCard)
            {
                CardRequisition cardreq = new CardRequisition();
                // The return step runs only when the card the visitor already holds differs from
                // cardData. Each row from GetAllVisitorsUnreturnedCard is then passed to
                // ReturnCard together with this visitor's id.
                if (vis.VisitorAlreadyHasCard(idVisitor) != cardData)
                {
                    // return old card
                    Cards cards = new Cards();
                    DataTable dtUnreturned = cardreq.GetAllVisitorsUnreturnedCard();
                    if (dtUnreturned != null && dtUnreturned.Rows.Count > 0)
                    {
                        foreach (DataRow row in dtUnreturned.Rows)
                        {
                            string cardNumber = row["cardNumber"].ToString();
                            string idVisitorCardRequisition = row["idVisitorCardRequisition"].ToString();

                            cards.ReturnCard(new ArrayList(), cardNumber, idVisitor, idVisitorCardRequisition);
                        }
                    }
                }

                // The current account is loaded before the requisition so its Credit and Debit can
                // be charged to the new card. When charging and closing both succeed, a new
                // account with zero values is opened; if either fails, the chain stops there.
                Acounts acount = new Acounts();
                acount.GetVisitorCurrentAcount(idVisitor);
                string idDeviceType = getidDeviceType(devType);
                string idCardreq = cardreq.AddVisitorRFIDcardRequisition(cardData, System.DateTime.Now, idVisitor, idDeviceType,
                                                           cardData, 0, System.DateTime.Now.AddYears(5));
                // A "-1" from AddVisitorRFIDcardRequisition means no requisition was created, so
                // there is no update, charge or account change.
                if (idCardreq != "-1")
                {
                    cardreq.UpdateVisitorRfidCardRequisiton(idCardreq.ToString(), idVisitor);
                    if (cardreq.ChargeVisitorCard(acount.Credit, acount.Debit, idCardreq))
                        if (acount.CloseCurrentAcount(idVisitor))
                            acount.AddAcount(idVisitor, 0, 0, string.Empty, System.DateTime.Now);
                }
            }

            if (hasFace)
            {
                // adicionar faces
                if (faceData == null) dtFaces = new DataTable();
                else dtFaces = (DataTable)faceData;

                alFaces = faceTemp.BuildFaceList(idVisitor, dtFaces, devType);
                if (alFaces.Count > 0)
                {
                    faceTemp.DelAllEmployeeFace(idVisitor);
                    for (int fa = 0; fa < alFaces.Count; fa++)
                    {
                        ((Faces)alFaces[fa]).AddFaceToDB();
                    }
                }
            }

            // adicionar visitantes e parametros de acesso ao terminal na lista
            AccessLogic.AccessDevices.Devices devCon = new Devices();
            // Removing the link first keeps a single link row for this visitor and device, even
            // when the same import runs again.
            devCon.DelVisitorInDevice(idVisitor, idDevice);
            devCon.AddVisitorToDevice(idVisitor, idDevice, doorsInBio, privilege, (password != "" ? 1 : 0),
                Convert.ToInt32(hasCard), Convert.ToInt32(hasFingerPrint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(true), number);
            return true;
        }

        /// <summary>
        /// Maps the device type enum to the Oid string stored with card rows and requisitions.
        /// unknowType and any enum value without a case return Oids.oidDevicesType. The result
        /// follows the case labels, so check them rather than the similarity of names.
        /// </summary>
        private string getidDeviceType(Devices.DeviceType devType)
        {
            string idDeviceType = Oids.oidDevicesType;
            switch (devType)
            {
                case Devices.DeviceType.anvizA300:
                    {
                        idDeviceType = Oids.oidDevicesTypeAnviz;
                        break;
                    }
                case Devices.DeviceType.anvizT50:
                    {
                        idDeviceType = Oids.oidDevicesTypeAnvizT50;
                        break;
                    }
                case Devices.DeviceType.anvizUSB:
                    {
                        idDeviceType = Oids.oidDevicesTypeAnvizUSB;
                        break;
                    }
                case Devices.DeviceType.anvizVF30:
                    {
                        idDeviceType = Oids.oidDevicesTypeT58;
                        break;
                    }
                case Devices.DeviceType.GPRSDevice:
                    {
                        idDeviceType = Oids.oidDevicesTypeGPRS;
                        break;
                    }
                case Devices.DeviceType.iClock:
                    {
                        idDeviceType = Oids.oidDevicesTypeZKiClock;
                        break;
                    }
                case Devices.DeviceType.ingecom:
                    {
                        idDeviceType = Oids.oidDevicesTypeIngecom;
                        break;
                    }
                case Devices.DeviceType.kimaldi:
                    {
                        idDeviceType = Oids.oidDevicesTypeKimaldi;
                        break;
                    }
                case Devices.DeviceType.kimaldiBiomax2:
                    {
                        idDeviceType = Oids.oidDevicesTypeKimaldiBiomax2;
                        break;
                    }
                case Devices.DeviceType.markTrace_Novo:
                    {
                        idDeviceType = Oids.oidDevicesTypeMarkTraceNew;
                        break;
                    }
                case Devices.DeviceType.mobileDevice:
                    {
                        idDeviceType = Oids.oidDevicesTypeTimeTrackMobile;
                        break;
                    }
                case Devices.DeviceType.promagUSB:
                    {
                        idDeviceType = Oids.oidDevicesTypePromagUSB;
                        break;
                    }
                case Devices.DeviceType.supremaBioStation:
                    {
                        idDeviceType = Oids.oidDevicesTypeSupremaBiostation;
                        break;
                    }
                case Devices.DeviceType.supremaBioLite:
                    {
                        idDeviceType = Oids.oidDevicesTypeSupremaBiolite;
                        break;
                    }
                case Devices.DeviceType.supremaUSB:
                    {
                        idDeviceType = Oids.oidDevicesTypeSupremaUSB;
                        break;
                    }
                case Devices.DeviceType.supremaBioEntry:
                    {
                        idDeviceType = Oids.oidDevicesTypeSupremaBioEntry;
                        break;
                    }
                case Devices.DeviceType.supremaBioEntryW:
                    {
                        idDeviceType = Oids.oidDevicesTypeSupremaBioEntryW;
                        break;
                    }
                case Devices.DeviceType.supremaBioStation2:
                    {
                        idDeviceType = Oids.oidDevicesTypeSupremaBiostation2;
                        break;
                    }
                case Devices.DeviceType.supremaDStation:
                    {
                        idDeviceType = Oids.oidDevicesTypeSupremaDStation;
                        break;
                    }
                case Devices.DeviceType.supremaFaceStation:
                    {
                        idDeviceType = Oids.oidDevicesTypeSupremaFacestation;
                        break;
                    }
                case Devices.DeviceType.supremaXPass:
                    {
                        idDeviceType = Oids.oidDevicesTypeSupremaXPass;
                        break;
                    }
                case Devices.DeviceType.supremaXPassSlim:
                    {
                        idDeviceType = Oids.oidDevicesTypeSupremaXPassSlim;
                        break;
                    }
                case Devices.DeviceType.supremaXStation:
                    {
                        idDeviceType = Oids.oidDevicesTypeSupremaXStation;
                        break;
                    }
                case Devices.DeviceType.t53:
                    {
                        idDeviceType = Oids.oidDevicesTypeT53;
                        break;
                    }
                case Devices.DeviceType.ta50:
                    {
                        idDeviceType = Oids.oidDevicesTypeTA50;
                        break;
                    }
                case Devices.DeviceType.unknowType:
                    {
                        idDeviceType = Oids.oidDevicesType;
                        break;
                    }
                case Devices.DeviceType.zkBiO:
                    {
                        idDeviceType = Oids.oidDevicesTypeZKBio;
                        break;
                    }
                case Devices.DeviceType.zkRFID:
                    {
                        idDeviceType = Oids.oidDevicesTypeZKRFID;
                        break;
                    }
                case Devices.DeviceType.zkRFIDbio:
                    {
                        idDeviceType = Oids.oidDevicesTypeZKBioRFID;
                        break;
                    }
                case Devices.DeviceType.zkUSBv9:
                    {
                        idDeviceType = Oids.oidDevicesTypeZKUSBv9;
                        break;
                    }
                case Devices.DeviceType.zkUSBv10:
                    {
                        idDeviceType = Oids.oidDevicesTypeZKUSBv10;
                        break;
                    }
                case Devices.DeviceType.zkC3:
                    {
                        idDeviceType = Oids.oidDevicesTypeZKC3;
                        break;
                    }
                case Devices.DeviceType.ZKiFace:
                    {
                        idDeviceType = Oids.oidDevicesTypeZKiFace;
                        break;
                    }
                case Devices.DeviceType.zkInbio:
                    {
                        idDeviceType = Oids.oidDevicesTypeZKInbio;
                        break;
                    }
                case Devices.DeviceType.zkWorkCode:
                    {
                        idDeviceType = Oids.oidDevicesTypeZKWorkCode;
                        break;
                    }
                case Devices.DeviceType.supremaBioEntry2:
                    {
                        idDeviceType = Oids.oidDevicesTypeSuprema2;
                        break;
                    }
                default:
                    break;
            }
            return idDeviceType;
        }

        /// <summary>
        /// Grants access through a relay for command rows with the ASK_TO_SERVER permission; each
        /// row's command text is the relay number for its device. Unlike CheckCommands, each row
        /// has its own try, so a non-numeric command or a device error marks only that row with
        /// result 0 and the loop goes on. For example, command "2" on device "7" calls
        /// GrantAccessDevice("7", 2) and then records result 1.
        /// </summary>
        public void CheckGrant()
        {
            if (!isProccesingGrant)
            {
                isProccesingGrant = true;
                try
                {
                    AllAuxTables tb = new AllAuxTables();
                    DataTable dt = tb.GetCommands((int)AllAuxTables.CommandPermission.ASK_TO_SERVER, DateTime.MinValue, DateTime.MinValue, "", "",false);
                    if (dt != null && dt.Rows.Count > 0)
                    {

                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            string idCommand = dt.Rows[i]["idCommandsDevices"].ToString();
                            string idDevice = dt.Rows[i]["idDevices"].ToString();

                            string command = dt.Rows[i]["command"].ToString();
                            try
                            {
                                int relayNumber = Convert.ToInt32(command);
                                _deviceManager.GrantAccessDevice(idDevice, relayNumber);

                                // The row is marked done with result 1 as soon as
                                // GrantAccessDevice returns without throwing.
                                tb.UpdateCommand(idCommand, 1, "", "");
                            }
                            catch (Exception ex)
                            {
                                AccessUtils.AccessUtils.Log.Error("CheckGrant " + ex);
                                tb.UpdateCommand(idCommand, 0, "", "");
                            }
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

        /// <summary>
        /// Delegates to the current device manager, so after a rebuild it checks the new instance's
        /// devices.
        /// </summary>
        public void CheckDevices()
        {
            _deviceManager.CheckDevices();
        }

        /// <summary>
        /// Works on _acTrack.Devs, not on either manager held here, so both managers stay as they
        /// are.
        /// </summary>
        public void CloseAndClean()
        {
            _acTrack.Devs.CleanPushServer();
        }
    }
}
