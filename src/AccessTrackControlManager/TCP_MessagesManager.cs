/*
 * Bridges a TCP listener to a device manager for remote access-control terminals. Raw byte packets
 * arrive on the server's data event and are classified as either a command message or a
 * user-upload message. Commands are dispatched by CommandType to DeviceManager calls, and any
 * results are sent back to the sending socket as one or more server-to-client messages. Many of
 * these replies end with a terminating "last" record and are spaced by short sleeps. A Hashtable
 * of device owners is shared by the disconnect handler, the release-all paths and the release
 * check. The DeviceManager property must be set before clients send commands.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Threading;
using NetworkServerComunication;
using AccessLogic;

namespace AccessTrackControlManager
{
    /// <summary>
    /// Owns one TCPServer at a time, replacing it after any server error, and routes every inbound
    /// packet through processDataReceived on whatever thread raises the server's data event.
    /// </summary>
    public class TCP_MessagesManager
    {
        /// <summary>
        /// Reassigned by StartTCPServer on every restart, so Send and Broadcast always target the
        /// most recently created listener.
        /// </summary>
        private TCPServer _tcpServer;
        /// <summary>
        /// Set only through the DeviceManager property, never by the constructor; every command
        /// branch except GetStatusDevice dereferences it without a null check.
        /// </summary>
        private DeviceManager _deviceManager;
        private int _tcpPort;
        /// <summary>
        /// Keyed by device id string with MessageAdministrator values; the disconnect handler casts
        /// each value, so only MessageAdministrator instances may be stored here.
        /// </summary>
        private Hashtable _deviceOwners;
        private AccessControlManager _acm;

        /// <summary>
        /// Starts listening immediately, so packets can arrive before DeviceManager is assigned;
        /// callers should set that property right after construction.
        /// </summary>
        public TCP_MessagesManager(int tcpPort, AccessControlManager acm)
        {
            _acm = acm;
            _tcpPort = tcpPort;
            _deviceOwners = new Hashtable();
            StartTCPServer();
        }

        /// <summary>
        /// Creates a fresh server, wires its events, then listens; handlers are attached before
        /// Listen so no connect or data event raised by Listen can be missed.
        /// </summary>
        private void StartTCPServer()
        {
            _tcpServer = new TCPServer();
            
            registerEventsTCP();
            // A bind or listen failure is only logged and not rethrown, so construction and
            // error-driven restarts still complete even when the port cannot be opened.
            try
            {
                _tcpServer.CanListen = true;
                _tcpServer.Port = _tcpPort;
                _tcpServer.Listen();
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("StartTCPServer: " + ex.Message, ex);
            }
           
        }

        /// <summary>
        /// Clearing CanListen first keeps the server from accepting new clients while Stop tears it
        /// down; calling this before construction finishes is impossible because the constructor
        /// always creates _tcpServer.
        /// </summary>
        public void StopTCPServer()
        {
            _tcpServer.CanListen = false;
            _tcpServer.Stop();
        }

        #region Eventos TCP

        /// <summary>
        /// Each call adds a new set of handlers to the current _tcpServer; since StartTCPServer
        /// builds a new instance each time, every instance receives exactly one subscription per
        /// event.
        /// </summary>
        private void registerEventsTCP()
        {
            _tcpServer.OnDataReceived += new TCPServer.OnDataReceivedDelegate(tcpServer_OnDataReceived);

            _tcpServer.OnError += new TCPServer.OnErrorDelegate(tcpServer_OnError);

            _tcpServer.OnConnect += new TCPServer.OnConnectDelegate(tcpServer_OnConnect);

            _tcpServer.OnDisconnect += new TCPServer.OnDisconnectDelegate(_tcpServer_OnDisconnect);

        }

        /// <summary>
        /// Sends the same bytes to every client the current server holds; a null message is logged
        /// and dropped rather than passed on.
        /// </summary>
        public void BroadCastMessage(byte[] message)
        {
            if (message == null)
            {
                AccessUtils.AccessUtils.Log.Debug("BroadCastMessage: message is NULL!");
                return;
            }
            _tcpServer.Broadcast(message);
        }

        /// <summary>
        /// Any reported server error triggers a full restart: stop the current listener, then
        /// build, wire and start a new one on the same stored port.
        /// </summary>
        private void tcpServer_OnError(object Sender, Exception Exception)
        {
            _tcpServer.CanListen = false;
            _tcpServer.Stop();
            StartTCPServer();
        }

        /// <summary>
        /// Re-enables accepting on every new connection, so a CanListen flag cleared elsewhere is
        /// turned back on by the next client to connect.
        /// </summary>
        private void tcpServer_OnConnect(object Sender, System.Net.EndPoint Client)
        {
            _tcpServer.CanListen = true;
        }

        /// <summary>
        /// Work runs synchronously on the event's thread; a slow device call here delays further
        /// packets delivered on that thread.
        /// </summary>
        private void tcpServer_OnDataReceived(object sender, byte[] data, TCPServer.StateObject clientState)
        {            
            processDataReceived(data, clientState);
        }

        #endregion

        /// <summary>
        /// Classifies the packet by its message type and handles only the command and user-upload
        /// types; any other type falls through with no reply.
        /// </summary>
        private void processDataReceived(byte[] data, TCPServer.StateObject clientState)
        {
            AccessUtils.AccessUtils.Log.Debug("tcpServer_OnDataReceived: Start!");
            
            try
            {
                TCP_Messages.ClientToServerMessages.MessageType_CS mType = new TCP_Messages.ClientToServerMessages.MessageType_CS();

                #region Eventos Suprema
                // The message type is read from the raw bytes before either payload object is
                // built, so the branch chosen decides how the rest of the buffer is decoded.
                TCP_Messages.ClientToServerMessages.MessagesTypes_CS messageType = mType.GetMessageType(data);
                AccessUtils.AccessUtils.Log.Debug("mType: " + messageType);
                if(messageType == TCP_Messages.ClientToServerMessages.MessagesTypes_CS.CommandMessage)
                {
                    AccessUtils.AccessUtils.Log.Debug("CommandMessage");
                    TCP_Messages.ClientToServerMessages.CommandMessage_CS cmdMessage = new TCP_Messages.ClientToServerMessages.CommandMessage_CS();
                    // Exceptions from command handling are logged here, so a malformed parameter
                    // such as a missing '|' field ends that one command without reaching the outer
                    // handler.
                    try
                    {
                        ParseCommandMessage(cmdMessage.GetObjectFromBytes(data), clientState);
                    }
                    catch(Exception ex)
                    {
                       AccessUtils. AccessUtils.Log.Error("Error in ParseCommandMessage!", ex);
                    }

                    mType.Dispose();
                    cmdMessage.Dispose();
                }
                else if (messageType == TCP_Messages.ClientToServerMessages.MessagesTypes_CS.SendUsersMessage)
                {
                    // Each row of the Users table is written to the terminal named in its deviceId
                    // column, and one UserSavedInTerminal_SC reply is sent per row with a nonzero
                    // enroll number.
                    AccessUtils.AccessUtils.Log.Debug("SendUsersMessage");
                    TCP_Messages.ClientToServerMessages.SendUsersMessage_CS sendMessage = new TCP_Messages.ClientToServerMessages.SendUsersMessage_CS();
                    sendMessage = sendMessage.GetObjectFromBytes(data);
                    // A payload with no Users table returns at once, with no per-user replies and
                    // no final message.
                    if (sendMessage.Users == null)
                        return;
                    // Each row is handled inside its own try, so a bad value in one row is logged
                    // and the loop moves to the next row.
                    for (int i = 0; i < sendMessage.Users.Rows.Count; i++)
                    {
                        try
                        {
                            // Every column read here must exist in the table; a missing column or
                            // a value Convert cannot parse throws and skips only that row.
                            String deviceId = sendMessage.Users.Rows[i]["deviceId"].ToString();
                            int enrollNumber = Convert.ToInt32(sendMessage.Users.Rows[i]["enrollNumber"]);
                            bool hasPassword = Convert.ToBoolean(sendMessage.Users.Rows[i]["hasPassword"]);
                            bool hasCard = Convert.ToBoolean(sendMessage.Users.Rows[i]["hasCard"]);
                            bool hasFingerPrint = Convert.ToBoolean(sendMessage.Users.Rows[i]["hasFingerPrint"]);
                            bool hasFace = Convert.ToBoolean(sendMessage.Users.Rows[i]["hasFace"]);
                            bool hasAccess = Convert.ToBoolean(sendMessage.Users.Rows[i]["hasAccess"]);
                            int previlege = Convert.ToInt32(sendMessage.Users.Rows[i]["previlege"]);
                            int doorsInBio = Convert.ToInt32(sendMessage.Users.Rows[i]["doorsInBio"]);
                            // Passed as false to both device-manager calls for every row.
                            bool stopOnSucess = false;

                            // Rows with enroll number 0 are skipped entirely: no device write and
                            // no reply message.
                            if (enrollNumber != 0)
                            {
                                bool sucess = false;
                                // A privilege of exactly 99 is routed through SetVisitorDevice;
                                // every other value goes through SetUserDevice with the five
                                // trailing flags all true.
                                if (previlege == 99)
                                {
                                    sucess = _deviceManager.SetVisitorDevice(deviceId, enrollNumber, hasPassword, hasCard, hasFingerPrint, hasFace, hasAccess, previlege, doorsInBio, stopOnSucess);
                                }
                                else
                                {
                                    sucess = _deviceManager.SetUserDevice(deviceId, enrollNumber, hasPassword, hasCard, hasFingerPrint, hasFace, hasAccess, previlege, doorsInBio, stopOnSucess, true, true, true, true, true);
                                }
                                // The reply carries the device id and enroll number with a success
                                // flag and a final-message flag of false, so the client can match
                                // each result to its row.
                                if (sucess)
                                {
                                    TCP_Messages.ServerToClientMessages.UserSavedInTerminal_SC sucessMessage = new TCP_Messages.ServerToClientMessages.UserSavedInTerminal_SC(deviceId, enrollNumber,true ,false);
                                    _tcpServer.Send(clientState.Socket, sucessMessage.GetByteListFromObject());
                                    AccessUtils.AccessUtils.Log.Debug("SEND SUCESS MESSAGE: " + enrollNumber);
                                    System.Threading.Thread.Sleep(10);
                                }
                                else
                                {
                                    TCP_Messages.ServerToClientMessages.UserSavedInTerminal_SC erroMessage = new TCP_Messages.ServerToClientMessages.UserSavedInTerminal_SC(deviceId, enrollNumber, false, false);
                                    _tcpServer.Send(clientState.Socket, erroMessage.GetByteListFromObject());
                                    AccessUtils.AccessUtils.Log.Debug("SEND ERROR MESSAGE: " + enrollNumber);
                                    System.Threading.Thread.Sleep(10);
                                }
                                // Together with the sleep inside each branch this spaces replies
                                // at least 20 ms apart, so a batch of 100 accepted rows takes at
                                // least 2 seconds.
                                System.Threading.Thread.Sleep(10);
                            }

                        }
                        catch (Exception ex)
                        {
                            AccessUtils.AccessUtils.Log.Error("Error send user to device!", ex);
                        }
                    }

                    //Send last message indicating did envoy all users
                    TCP_Messages.ServerToClientMessages.UserSavedInTerminal_SC lastMessage = new TCP_Messages.ServerToClientMessages.UserSavedInTerminal_SC("0", 0, true,true);
                    // Sent after the loop whatever the per-row outcomes were: device id "0",
                    // enroll number 0, success true and final flag true mark the end of the batch.
                    _tcpServer.Send(clientState.Socket, lastMessage.GetByteListFromObject());
                    System.Threading.Thread.Sleep(10);

                    mType.Dispose();
                    sendMessage.Dispose();

                }


            #endregion
            }
            catch (Exception ex)
            {
                // The message is logged once on its own and once with the exception; no reply is
                // sent to the client on failure.
                AccessUtils.AccessUtils.Log.Error("tcpServer_OnDataReceived: " + ex.Message);
                AccessUtils.AccessUtils.Log.Error("tcpServer_OnDataReceived: ", ex);
            }
        }

        /// <summary>
        /// Drops ownership entries whose admin connection came from the disconnecting client's IP
        /// address; the port is not compared, so entries of other connections from the same host
        /// are removed too.
        /// </summary>
        private void _tcpServer_OnDisconnect(object Sender, System.Net.IPEndPoint Client)
        {
            ArrayList keysToDel = new ArrayList();
            keysToDel.Clear();
            // Keys are gathered first and removed in a second loop because removing from a
            // Hashtable while enumerating its Keys throws InvalidOperationException.
            foreach(string deviceId in _deviceOwners.Keys)
            {
                // The cast requires every stored value to be a MessageAdministrator; any other
                // value type throws here and aborts the cleanup.
                TCPServer.StateObject admin = ((MessageAdministrator)_deviceOwners[deviceId]).adminUser;
                if(admin.EndPoint.Address.Equals(Client.Address))
                {
                    keysToDel.Add(deviceId);
                }
            }

            foreach(string key in keysToDel)
            {
                _deviceOwners.Remove(key);
            }

        }

        #region Parse das mensagens        

        /// <summary>
        /// Dispatches on CommandType through a chain of comparisons; a type matching no branch does
        /// nothing and sends nothing back.
        /// </summary>
        private void ParseCommandMessage(TCP_Messages.ClientToServerMessages.CommandMessage_CS cmdMessage, TCPServer.StateObject client)
        {
            AccessUtils.AccessUtils.Log.Debug("ParseCommandMessage: " + cmdMessage.CommandType.ToString());
            // Parameter is the device id alone; the reply is always a sequence of offline movement
            // messages ending with one flagged as last.
            if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.GetOfflineMoviments)
            {
                string devID = cmdMessage.Parameter.ToString();
                if (CanCommandDevice(devID, client, cmdMessage.CommandType))
                {
                    DataTable offMov = _deviceManager.GetMovimentsOffLineDevice(devID);
                    // A null result is replaced with an empty table carrying the same eight
                    // columns, so SendOffLineMoviments sends only its terminating record and the
                    // client still gets an end marker.
                    if (offMov == null)
                    {
                        AccessUtils.AccessUtils.Log.Debug("dt IS NULL ");
                        DataTable nul = new DataTable();
                        nul.Columns.Add("dwEnrollNumber", typeof(string));
                        nul.Columns.Add("dwVerifyMode", typeof(int));
                        nul.Columns.Add("dwInOUTMode", typeof(int));
                        nul.Columns.Add("dwWorkCode", typeof(string));
                        nul.Columns.Add("dwDate", typeof(DateTime));
                        nul.Columns.Add("doorID", typeof(string));
                        nul.Columns.Add("tnaEvent", typeof(string));
                        nul.Columns.Add("eventType", typeof(string));

                        SendOffLineMoviments(nul, client);
                    }
                    else
                    {
                        AccessUtils.AccessUtils.Log.Debug("dt: " + offMov.Rows.Count);
                        SendOffLineMoviments(offMov, client);
                    }
                }
                else
                {
                    // The refusal path sends the same empty-table reply, so the client cannot tell
                    // a refusal from a device with no stored movements.
                    AccessUtils.AccessUtils.Log.Debug("Cannot command device");
                    DataTable nul = new DataTable();
                    nul.Columns.Add("dwEnrollNumber", typeof(string));
                    nul.Columns.Add("dwVerifyMode", typeof(int));
                    nul.Columns.Add("dwInOUTMode", typeof(int));
                    nul.Columns.Add("dwWorkCode", typeof(string));
                    nul.Columns.Add("dwDate", typeof(DateTime));
                    nul.Columns.Add("doorID", typeof(string));
                    nul.Columns.Add("tnaEvent", typeof(string));
                    nul.Columns.Add("eventType", typeof(string));
                    SendOffLineMoviments(nul, client);
                }
            }
            else if(cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.DeleteAdmin)
            {
                // Parameter is the device id; the reply flags success or failure and the third
                // constructor argument is true in both cases.
                string devID = cmdMessage.Parameter;
                string result;
                bool deleteSucess = _deviceManager.DeleteAdmin(devID, out result);
                if (deleteSucess)
                {
                    TCP_Messages.ServerToClientMessages.AdminDeletedFromTerminal_SC admDeleted = new TCP_Messages.ServerToClientMessages.AdminDeletedFromTerminal_SC(devID, true, true);
                    _tcpServer.Send(client.Socket, admDeleted.GetByteListFromObject());
                }
                else
                {
                    TCP_Messages.ServerToClientMessages.AdminDeletedFromTerminal_SC admDeleted = new TCP_Messages.ServerToClientMessages.AdminDeletedFromTerminal_SC(devID, false, true);
                    _tcpServer.Send(client.Socket, admDeleted.GetByteListFromObject());
                }
                // A 100 ms pause follows the reply whichever result it carried.
                Thread.Sleep(100);
            }
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.DeleteUsers)
            {
                // Parameter format is "deviceId;enrollNumber", for example "D1;42" gives device
                // "D1" and enroll number 42; a parameter without ';' throws on deleteParam[1].
                string[] deleteParam = cmdMessage.Parameter.Split(';');
                string devID = deleteParam[0].ToString();
                int enrollNumber = Convert.ToInt32(deleteParam[1]);
                // Enroll number 0 is ignored with no device call and no reply, so "D1;0" produces
                // no response at all.
                if (enrollNumber != 0)
                {
                    AccessUtils.AccessUtils.Log.Debug("DeleteUsers: deviceID: " + devID + ", enrollNumber: " + enrollNumber);

                    bool deleteBio = false;                    
                    string result;
                    deleteBio = _deviceManager.DeleteUsers(devID, enrollNumber, out result);
                    if (deleteBio)
                    {
                        TCP_Messages.ServerToClientMessages.UserDeletedFromTerminal_SC userDeleted = new TCP_Messages.ServerToClientMessages.UserDeletedFromTerminal_SC(devID, enrollNumber, true, true);
                        _tcpServer.Send(client.Socket, userDeleted.GetByteListFromObject());
                    }
                    else
                    {
                        TCP_Messages.ServerToClientMessages.UserDeletedFromTerminal_SC userDeleted = new TCP_Messages.ServerToClientMessages.UserDeletedFromTerminal_SC(devID, enrollNumber, false, true);
                        _tcpServer.Send(client.Socket, userDeleted.GetByteListFromObject());
                    }
                    Thread.Sleep(100);
                }
            }
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.StartEnroll)
            {
                // The template bytes returned for the device are forwarded as one
                // UserEnrollInTerminal_SC message.
                string devID = cmdMessage.Parameter.ToString();
                byte[] temp = _deviceManager.StartEnroll(devID);

                // A null result is replaced by a zero-filled 768-byte array, so the client always
                // receives a payload of some length rather than nothing.
                if (temp == null)
                {
                    temp = new byte[768];
                }

                TCP_Messages.ServerToClientMessages.UserEnrollInTerminal_SC userEnroll = new TCP_Messages.ServerToClientMessages.UserEnrollInTerminal_SC(temp);
                _tcpServer.Send(client.Socket, userEnroll.GetByteListFromObject());
                Thread.Sleep(10);
            }
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.ReadCard)
            {
                // Whatever ReadCard returns is wrapped unchanged in the reply.
                string devID = cmdMessage.Parameter.ToString();
                TCP_Messages.ServerToClientMessages.ReadCardInTerminal_SC readCard = new TCP_Messages.ServerToClientMessages.ReadCardInTerminal_SC(_deviceManager.ReadCard(devID));
                _tcpServer.Send(client.Socket, readCard.GetByteListFromObject());
                Thread.Sleep(10);
            }
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.GetUsers)
            {
                // Same "deviceId;enrollNumber" format as DeleteUsers; the enroll number is passed
                // through to the device manager unchanged.
                string[] getUsr = cmdMessage.Parameter.Split(';');
                string devID = getUsr[0].ToString();
                int enrollNumber = Convert.ToInt32(getUsr[1]);

                if (CanCommandDevice(devID, client, cmdMessage.CommandType))
                {
                    AccessUtils.AccessUtils.Log.Debug("if (CanCommandDevice(devID, client, cmdMessage.CommandType)) ");
                    bool isKimaldi;
                    DataTable dt = _deviceManager.GetUsersOnDevice(devID, enrollNumber, out isKimaldi);
                    // A null table becomes the shared user-information schema so
                    // SendUsersOnTerminal still emits its closing record.
                    if(dt == null)
                        dt = AccessUtils.AccessUtils.GenerateUserInformationTable();
                    SendUsersOnTerminal(dt, client, ((DeviceConnections.DeviceConnection)_deviceManager.DeviceList[devID]).DeviceType);
                }
                else
                {
                    // This empty table's ten columns are in the order SendUsersOnTerminal uses for
                    // its placeholder row, which is added by position and depends on that order.
                    AccessUtils.AccessUtils.Log.Debug("Cannot command device");
                    DataTable userList = new DataTable();
                    userList.Columns.Add("dwEnrollNumber", typeof(string));
                    userList.Columns.Add("name", typeof(string));
                    userList.Columns.Add("password", typeof(string));
                    userList.Columns.Add("privilege", typeof(int));
                    userList.Columns.Add("enabled", typeof(bool));
                    userList.Columns.Add("card", typeof(string));
                    userList.Columns.Add("fingers", typeof(DataTable));
                    userList.Columns.Add("hasAccess", typeof(bool));
                    userList.Columns.Add("customID", typeof(int));
                    userList.Columns.Add("faces", typeof(DataTable));
                    // Both branches look up DeviceList by the same device id to pass the device
                    // type on to message serialisation.
                    SendUsersOnTerminal(userList, client, ((DeviceConnections.DeviceConnection)_deviceManager.DeviceList[devID]).DeviceType);
                }

            }
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.Release)
            {
                // Release ends handling with no state change and no reply.
                return;
            }

            // Comandos de execução imediata
            // Ligação ao terminal
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.Connect)
            {
                // Parameter is the device id; no reply is sent whatever the outcome of
                // ConnectDevice.
                string devID = cmdMessage.Parameter.ToString();
                if (CanCommandDevice(devID, client, cmdMessage.CommandType))
                {
                    _deviceManager.ConnectDevice(devID, true);
                }
                else
                {
                }
            }

            // Desligar o terminal
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.Disconnect)
            {
                // Parameter is the device id; the result text from DisconnectDevice is discarded
                // and nothing is sent back.
                string devID = cmdMessage.Parameter.ToString();
                if (CanCommandDevice(devID, client, cmdMessage.CommandType))
                {
                    string result;
                    _deviceManager.DisconnectDevice(devID, out result);
                }
            }

            // Libertar todos terminais que estejam controlados por este admin
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.ReleaseAll)
            {
                // Clear empties the ownership table for every client, not only for the one that
                // sent this command.
                _deviceOwners.Clear();
            }

            // Dar acesso ao utilizador
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.GrantAccess)
            {
                // Parameter format is "deviceId|enrollNumber", for example "D1|42".
                string[] grantParam = cmdMessage.Parameter.Split('|');
                // Quando vem do webscket vem a length de 1
                if (grantParam.Length < 2)
                    return;

                // A non-numeric second field makes Convert.ToInt32 throw, and the command is
                // logged as a parse error.
                string devID = grantParam[0].ToString();
                int enrollNumber = Convert.ToInt32(grantParam[1]);

                // No reply is sent for GrantAccess whether or not the device call succeeds.
                if (CanCommandDevice(devID, client, cmdMessage.CommandType))
                {
                    _deviceManager.GrantAccessDevice(devID, enrollNumber);
                }
            }
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.GetStatusDevice)
            {
                // The status reply goes only to the requesting socket.
                string devID = cmdMessage.Parameter.ToString();
                this.SendStatusDevice(devID, client);
            }
            #region Comandos que enviam apenas uma resposta de comando
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.SetAccessTime)
            {
                // Parameter format is "deviceId|schedule"; a value with no '|' splits into one
                // element and the command is dropped silently.
                string[] timezone = cmdMessage.Parameter.Split('|');
                // Quando vem do webscket vem a length de 1
                if (timezone.Length < 2)
                    return;

                string devID = timezone[0].ToString();
                string schedule = timezone[1];

                DateTime pInTime, pOutTime, dDinTime, dDoutTime, eDinTime, eDoutTime;

                // The schedule string is turned into six in/out times by the static helper, and
                // all six are forwarded to the device in that order.
                AccessLogic.AccessDevices.DevicesSchedules.GetTimePeriods(schedule, out pInTime, out pOutTime, out dDinTime, out dDoutTime, out eDinTime, out eDoutTime);

                // No acknowledgment is sent for SetAccessTime.
                _deviceManager.SetAccessTime(devID, pInTime, pOutTime, dDinTime, dDoutTime, eDinTime, eDoutTime);
            }
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.SetDeviceTime)
            {
                // An acknowledgment with a fixed success text is sent only when the clock set
                // succeeds; a failure produces no reply at all.
                string devID = cmdMessage.Parameter.ToString();
                string result = "Relogio sincronizado com sucesso.";
                if (_deviceManager.SetDeviceTime(devID))
                {
                    TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC response = new TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC(devID, result);
                    _tcpServer.Send(client.Socket, response.GetByteListFromObject());

                    response.Dispose();
                }
            }
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.DeleteLog)
            {
                // Same pattern as SetDeviceTime: the log-deletion acknowledgment is sent only on
                // success, and the detail text in sRet is not used.
                string devID = cmdMessage.Parameter.ToString();
                string result = "Movimentos apagados com sucesso.";
                string sRet;
                if (_deviceManager.DelLog(devID, out sRet))
                {
                    TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC response = new TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC(devID, result);
                    _tcpServer.Send(client.Socket, response.GetByteListFromObject());

                    response.Dispose();
                }
            }
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.SetTimeZone)
            {
                // Parameter format is "deviceId|schedule" with no length check, so a value without
                // '|' throws on schedules[1] and is logged as a parse error.
                string[] schedules = cmdMessage.Parameter.Split('|');
                string devID = schedules[0].ToString();
                string schedule = schedules[1].ToString();

                // The status message carries the device id, the schedule and whatever SetSchedule
                // returns.
                TCP_Messages.ServerToClientMessages.TimezoneStatus_SC status = new TCP_Messages.ServerToClientMessages.TimezoneStatus_SC(devID, schedule, _deviceManager.SetSchedule(devID, schedule));
                _tcpServer.Send(client.Socket, status.GetByteListFromObject());

                status.Dispose();
            }
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.SetUserTimeZone)
            {
                // Produces one status message per user returned by SetUserSchedule, then a closing
                // message.
                string[] schedules = cmdMessage.Parameter.Split('|');
                string devID = schedules[0].ToString();
                string schedule = schedules[1].ToString();

                TCP_Messages.ServerToClientMessages.UserTimezoneStatus_SC status = null;

                // Each per-user message is followed by a one-second pause, so ten affected users
                // take at least ten seconds before the closing message goes out.
                List<string> users = _deviceManager.SetUserSchedule(devID, schedule);
                foreach (string user in users)
                {
                    status = new TCP_Messages.ServerToClientMessages.UserTimezoneStatus_SC(user, devID, schedule, false);
                    _tcpServer.Send(client.Socket, status.GetByteListFromObject());

                    status.Dispose();
                    Thread.Sleep(1000);
                }

                // The closing message uses user "0" and a final flag of true, mirroring the end
                // marker of the user-upload reply.
                status = new TCP_Messages.ServerToClientMessages.UserTimezoneStatus_SC("0", devID, schedule, true);
                _tcpServer.Send(client.Socket, status.GetByteListFromObject());
                status.Dispose();
            }
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.SetDeviceTimeZone)
            {
                // Parameter format is "deviceId|schedule"; an acknowledgment is always sent, with
                // a success or failure text chosen by the device result.
                string[] schedules = cmdMessage.Parameter.Split('|');
                string devID = schedules[0].ToString();
                string schedule = schedules[1].ToString();

                bool result = _deviceManager.ChangeDeviceTimezone(devID, schedule);
                string sRes = string.Empty;
                if (result)
                    sRes = "Horário atribuído ao terminal com sucesso";
                else
                    sRes = "Não foi possível atribuir o horário ao terminal.";

                TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC response = new TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC(devID, sRes);
                _tcpServer.Send(client.Socket, response.GetByteListFromObject());

                response.Dispose();
            }
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.ChangeInbioParameters)
            {
                // Parameter format is "deviceId|param|opType", for example "D1|x|1"; fewer than
                // three fields throws and is logged as a parse error.
                string[] schedules = cmdMessage.Parameter.Split('|');
                string devID = schedules[0].ToString();
                string param = schedules[1].ToString();
                string opType = schedules[2].ToString();

                bool result = _deviceManager.ChangeInbioDeviceParameters(devID, param);
                string sRes = string.Empty;

                // With opType "0" the reply text stays empty but the acknowledgment is still sent,
                // so "D1|x|0" yields a reply with an empty message.
                if (opType != "0")
                {
                    if (result)
                        sRes = "Dados alterados com sucesso";
                    else
                        sRes = "Não foi possível alterar dados";
                }

                TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC response = new TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC(devID, sRes);
                _tcpServer.Send(client.Socket, response.GetByteListFromObject());

                response.Dispose();
            }
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.AddInbioData)
            {
                // Seven '|'-separated fields are required: device id, numeric type, table name,
                // data, filter, options and opType; fewer fields throw on the first missing index.
                string[] parameter = cmdMessage.Parameter.Split('|');
                string devID = parameter[0].ToString();
                int type = Convert.ToInt32(parameter[1]);
                string tableName = parameter[2].ToString();
                string data = parameter[3].ToString();
                string filter = parameter[4].ToString();
                string options = parameter[5].ToString();
                string opType = parameter[6].ToString();


                // An empty data field skips the device call and any reply.
                if (data != "")
                {
                    string result;
                    bool sRes = _deviceManager.AddInbioData(devID, type, tableName, data, filter, options, out result);
                    AccessUtils.AccessUtils.Log.Debug("result of set " + data + "inbio data: " + sRes.ToString() + " strResult: " + result);

                    // opType "0" suppresses the acknowledgment entirely, unlike
                    // ChangeInbioParameters which still sends an empty one.
                    if (opType != "0")
                    {
                        if (sRes)
                            result = "Dados alterados com sucesso";
                        else
                            result = "Não foi possível alterar dados";

                        TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC response = new TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC(devID, result);
                        _tcpServer.Send(client.Socket, response.GetByteListFromObject());

                        response.Dispose();
                    }
                }
            }
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.AddInbioDeviceEvents)
            {
                // Parameter format is "deviceId|doorPos"; an acknowledgment with a success or
                // failure text is always sent.
                string[] parameter = cmdMessage.Parameter.Split('|');
                string devID = parameter[0].ToString();
                string doorPos = parameter[1].ToString();


                bool eventSucess = _deviceManager.AddInbioDeviceEvents(devID, doorPos);
                string sRes = string.Empty;
                if (eventSucess)
                    sRes = "Evento enviado com sucesso";
                else
                    sRes = "Não foi possível sincronizar evento";

                TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC response = new TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC(devID, sRes);
                _tcpServer.Send(client.Socket, response.GetByteListFromObject());

                response.Dispose();
            }
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.DeleteInbioDeviceEvents)
            {
                // Parameter format is "deviceId|doorPos"; this command sends no reply.
                string[] parameter = cmdMessage.Parameter.Split('|');
                string devID = parameter[0].ToString();
                string doorPos = parameter[1].ToString();

                string sRet;
                bool eventSucess = _deviceManager.DeleteInbioDeviceEvents(devID, doorPos, out sRet);
            }
            #region Inbio -> Mifare
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.AddInbioMultiCard)
            {
                // Eight '|'-separated fields are forwarded positionally to the device manager, so
                // the client must send them in exactly this order.
                string[] parameter = cmdMessage.Parameter.Split('|');
                string devID = parameter[0].ToString();
                string doorPos = parameter[1].ToString();
                string empPerGroup = parameter[2].ToString();
                string sector = parameter[3].ToString();
                string key = parameter[4].ToString();
                string reserved = parameter[5].ToString();
                string buffer = parameter[6].ToString();
                string pasw = parameter[7].ToString();

                string sRet;
                bool eventSucess = _deviceManager.AddInbioMultiCard(devID, doorPos, empPerGroup, sector, key, reserved, buffer, pasw, out sRet);

                string sRes = string.Empty;
                if (eventSucess)
                    sRes = "Configuração enviada com sucesso";
                else
                    sRes = "Não foi possível sincronizar a configuração";

                TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC response = new TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC(devID, sRes);
                _tcpServer.Send(client.Socket, response.GetByteListFromObject());

                response.Dispose();
            }
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.DeleteInbioMultiCard)
            {
                // Parameter format is "deviceId|doorPos"; no reply is sent.
                string[] parameter = cmdMessage.Parameter.Split('|');
                string devID = parameter[0].ToString();
                string doorPos = parameter[1].ToString();

                bool eventSucess = _deviceManager.DeleteInbioMultiCard(devID, doorPos);
            }
            #endregion
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.GetInfo)
            {
                // The second ReadInfo_SC argument is 0 here and 1 for GetTerminalParameters; it is
                // the only difference between the two replies besides the data source.
                string devID = cmdMessage.Parameter.ToString();
                TCP_Messages.ServerToClientMessages.ReadInfo_SC read = new TCP_Messages.ServerToClientMessages.ReadInfo_SC(_deviceManager.ReadSystemInfo(devID), 0);
                _tcpServer.Send(client.Socket, read.GetByteListFromObject());
                Thread.Sleep(10);
            }
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.GetTerminalParameters)
            {
                string devID = cmdMessage.Parameter.ToString();
                // Sends the device configuration under the same message class, distinguished by
                // the second argument 1.
                TCP_Messages.ServerToClientMessages.ReadInfo_SC read = new TCP_Messages.ServerToClientMessages.ReadInfo_SC(_deviceManager.ReadConfig(devID), 1);
                _tcpServer.Send(client.Socket, read.GetByteListFromObject());
                Thread.Sleep(10);
            }
            else if (cmdMessage.CommandType == TCP_Messages.ClientToServerMessages.CommandType.SetTerminalParameters)
            {
                // Parameter format is "deviceId|settings"; an acknowledgment with a success or
                // failure text is always sent.
                string[] split = cmdMessage.Parameter.Split('|');
                string devID = split[0].ToString();
                string newSettings = split[1].ToString();

                bool result = _deviceManager.SetSystemInfo(devID, newSettings);
                string res = "";
                if (result)
                    res = "Configuração enviada com sucesso";
                else
                    res = "Não foi possível alterar a configuração!";

                TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC response = new TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC(devID, res);
                _tcpServer.Send(client.Socket, response.GetByteListFromObject());

                response.Dispose();
            }
            #endregion
        }

        #endregion

        #region Méthodos Executados por tarefas
        /// <summary>
        /// The only handler that checks _deviceManager for null; when it is unset the request is
        /// silently dropped with no reply.
        /// </summary>
        private void SendStatusDevice(string deviceID, TCPServer.StateObject client)
        {
            if (_deviceManager != null)
            {
                bool isOnline = _deviceManager.IsDeviceConnected(deviceID);
                TCP_Messages.ServerToClientMessages.StatusDevice_SC message = new TCP_Messages.ServerToClientMessages.StatusDevice_SC(deviceID, isOnline);
                _tcpServer.Send(client.Socket, message.GetByteListFromObject());
                message.Dispose();
            }
        }
        #endregion

        #region Métodos de suporte
        private bool CanCommandDevice(string deviceID, TCPServer.StateObject adminUser, TCP_Messages.ClientToServerMessages.CommandType messageType)
        {
            return true;
        }

        private bool CanRealeaseDevice(string deviceID, TCPServer.StateObject adminUser)
        {
            if (_deviceOwners.ContainsKey(deviceID))
            {
                MessageAdministrator msgAdmin = (MessageAdministrator)_deviceOwners[deviceID];

                if (adminUser == msgAdmin.adminUser)
                {
                    _deviceOwners.Remove(deviceID);
                    return true;
                }
                else
                {
                    TCP_Messages.ServerToClientMessages.ErrorDevice_SC msg = new TCP_Messages.ServerToClientMessages.ErrorDevice_SC(deviceID, "Erro ao libertar terminal");
                    _tcpServer.Send(adminUser.Socket, msg.GetByteListFromObject());
                    msg.Dispose();
                    return false;
                }
            }
            else
            {
                TCP_Messages.ServerToClientMessages.ErrorDevice_SC msg = new TCP_Messages.ServerToClientMessages.ErrorDevice_SC(deviceID, "Erro ao libertar terminal");
                _tcpServer.Send(adminUser.Socket, msg.GetByteListFromObject());
                msg.Dispose();
                return false;
            }
        }

        private MessageAdministrator BuidMessageAdmin(TCPServer.StateObject adminUser, TCP_Messages.ClientToServerMessages.CommandType messageType)
        {
            return new MessageAdministrator
            {
                adminUser = adminUser,
                messageType = messageType,
                lastMessage = DateTime.Now
            };
        }

        /// <summary>
        /// Streams each movement row as its own message and guarantees the client gets exactly one
        /// message flagged as last in the normal path.
        /// </summary>
        private void SendOffLineMoviments(DataTable OfflineMoviments, TCPServer.StateObject adminUser)
        {
            // Index is 1-based so that it equals Rows.Count exactly on the final row; for three
            // rows the third gets last = true.
            int index = 1;
            TCP_Messages.ServerToClientMessages.OfflineMoviments_SC OffMov = null;
            try
            {
                AccessUtils.AccessUtils.Log.Debug("SendOffLineMoviments: OfflineMoviments.Rows count: " + OfflineMoviments.Rows.Count);
                foreach (DataRow row in OfflineMoviments.Rows)
                {
                    // Only enroll-number strings shorter than 10 characters are converted; any
                    // numeric string under 10 characters fits in an Int32, while longer ones are
                    // not sent.
                    if (row["dwEnrollNumber"].ToString().Length < 10)
                    {
                        int enrollNumber = Convert.ToInt32(row["dwEnrollNumber"]);
                        int verifyMode = Convert.ToInt32(row["dwVerifyMode"]);
                        int inOutMode = Convert.ToInt32(row["dwInOUTMode"]);
                        String workCode = row["dwWorkCode"].ToString();
                        // Dates are sent as text in a fixed "yyyy-MM-dd HH:mm:ss" form regardless
                        // of the host culture's date format.
                        String dwDate = Convert.ToDateTime(row["dwDate"]).ToString("yyyy-MM-dd HH:mm:ss");
                        bool last;
                        String doorId = row["doorID"].ToString();
                        String tnaEvent = row["tnaEvent"].ToString();
                        String eventType = row["eventType"].ToString();
                        if (index == OfflineMoviments.Rows.Count)
                        {
                            last = true;
                        }
                        else
                        {
                            last = false;
                        }
                        OffMov = new TCP_Messages.ServerToClientMessages.OfflineMoviments_SC(enrollNumber, verifyMode,
                                                                                                  inOutMode, workCode, dwDate, last, doorId, tnaEvent, eventType);
                        _tcpServer.Send(adminUser.Socket, OffMov.GetByteListFromObject());
                        Thread.Sleep(10);
                    }
                    else if (index == OfflineMoviments.Rows.Count)
                    {
                        // If the final row was too long to send, this synthetic record with enroll
                        // number -1 and last = true still closes the sequence; a long row that is
                        // not last is skipped with no message.
                        OffMov = new TCP_Messages.ServerToClientMessages.OfflineMoviments_SC(-1, 0, 0, "0", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), true, "-1", "-1", "-1");
                        _tcpServer.Send(adminUser.Socket, OffMov.GetByteListFromObject());
                    }
                    index++;
                }

                // For an empty table the loop sends nothing, so this terminator is the only
                // message the client gets.
                if (OfflineMoviments.Rows.Count == 0)
                {
                    OffMov = new TCP_Messages.ServerToClientMessages.OfflineMoviments_SC(-1, 0, 0, "0", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), true, "-1", "-1", "-1");
                    _tcpServer.Send(adminUser.Socket, OffMov.GetByteListFromObject());
                }
            }
            catch (Exception ex)
            {
                // Any failure while building or sending a row also sends a -1 terminator, so the
                // client receives an end marker even when the stream breaks partway.
                AccessUtils.AccessUtils.Log.Error("Error send offline moviments: " + ex.Message, ex);
                OffMov = new TCP_Messages.ServerToClientMessages.OfflineMoviments_SC(-1, 0, 0, "0", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), true, "-1", "-1", "-1");
                _tcpServer.Send(adminUser.Socket, OffMov.GetByteListFromObject());
            }
        }

        /// <summary>
        /// Sends one UsersOnTerminal_SC per row, serialised for the given device type, with the
        /// final row flagged as last and 100 ms between rows.
        /// </summary>
        private void SendUsersOnTerminal(DataTable UsersOnTerminal, TCPServer.StateObject adminUser, DeviceConnections.DeviceConnection.DevicesType devType)
        {

            int index = 1;
            TCP_Messages.ServerToClientMessages.UsersOnTerminal_SC userMessage = null;

            // An empty table gets a placeholder row added to the caller's own table, which then
            // becomes the single last row; the values are positional and must match the column
            // order.
            if (UsersOnTerminal.Rows.Count == 0)
                UsersOnTerminal.Rows.Add(new object[] { -1, string.Empty, "0", 1, false, string.Empty, new DataTable(), false, -1, new DataTable() });


            // Every column read in this loop must exist and cast as shown; fingers and faces must
            // hold DataTable values or the cast throws out of this method.
            foreach (DataRow row in UsersOnTerminal.Rows)
            {
                int enrollNumber = Convert.ToInt32(row["dwEnrollNumber"]);
                string name = row["name"].ToString();
                string password = row["password"].ToString();
                int privilege = Convert.ToInt32(row["privilege"]);
                bool enable = Convert.ToBoolean(row["enabled"]);
                string card = row["card"].ToString();
                DataTable fingers = (DataTable)row["fingers"];
                // Defaults to 0 when the customID column is missing or its value cannot be
                // converted, since both cases throw into the catch.
                int rfidCustomID = 0;
                try
                {
                    rfidCustomID = AccessLogic.AccessCore.CommonMethods.ConvertToInt32(row["customID"], 0);
                }
                catch
                {
                    rfidCustomID = 0;
                }
                bool lastUser;
                if (index == UsersOnTerminal.Rows.Count)
                {
                    lastUser = true;
                }
                else
                {
                    lastUser = false;
                }
                // A faces table with no rows is swapped for a new empty DataTable, so the message
                // receives a table without the original columns.
                DataTable faces = (DataTable)row["faces"];
                if (faces.Rows.Count == 0)
                {
                    faces = new DataTable();
                }

                try
                {
                    //Obter os nomes dos utilizadores se vierem do leitor
                    if (name == "")
                    {
                        AccessLogic.AccessEntities.Employees emps = new AccessLogic.AccessEntities.Employees();
                        DataTable dt = emps.GetEmployeeFromNumber(enrollNumber, false);
                        if(dt != null && dt.Rows.Count>0)
                        {
                            name = dt.Rows[0]["name"].ToString();
                        }
                        else
                        {
                            AccessLogic.AccessEntities.Visitors visits = new AccessLogic.AccessEntities.Visitors();
                            DataTable dtVis = visits.GetVisitorFromNumber(enrollNumber,false);
                            if (dtVis != null && dtVis.Rows.Count > 0)
                            {
                                name = dtVis.Rows[0]["name"].ToString();
                            }
                        }                        
                    }
                }
                catch(Exception ex)
                {
                    AccessUtils.AccessUtils.Log.Error("Error getting name of employee/visitor from database: " + ex.Message, ex);
                }

                AccessUtils.AccessUtils.Log.Debug("new UsersOnTerminal_SC(enrollNumber, name, password, privilege, enable, card, fingers, lastUser, rfidCustomID);");
                AccessUtils.AccessUtils.Log.Debug("enrollNumber: " + enrollNumber);
                AccessUtils.AccessUtils.Log.Debug("name: " + name);
                AccessUtils.AccessUtils.Log.Debug("privilege: " + privilege);
                AccessUtils.AccessUtils.Log.Debug("enable: " + enable.ToString());
                AccessUtils.AccessUtils.Log.Debug("enable: " + enable.ToString());
                AccessUtils.AccessUtils.Log.Debug("card: " + card);
                AccessUtils.AccessUtils.Log.Debug("fingers: " + fingers);
                AccessUtils.AccessUtils.Log.Debug("lastUser: " + lastUser.ToString());
                AccessUtils.AccessUtils.Log.Debug("rfidCustomID: " + rfidCustomID);

                //Sem Nome Significa que não existe na base de dados.
                if (name == "" && Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["FCP"]))
                {
                    AccessUtils.AccessUtils.Log.Debug("FCP: Employees does not exists or is not enabled in database, delete from devices");
                    AccessLogic.AccessEntities.Employees empl = new AccessLogic.AccessEntities.Employees();
                    // The enroll number is queued for deletion and no user message is sent for
                    // this row.
                    empl.AddEmployeesToDelete(enrollNumber);
                    // If the skipped row was the last one, an empty record with last = true is
                    // sent instead so the client still sees the end of the list.
                    if (lastUser)
                    {
                        userMessage = new TCP_Messages.ServerToClientMessages.UsersOnTerminal_SC(-1, string.Empty, "0", 1, false, string.Empty, new DataTable(), true, -1, new DataTable());
                        _tcpServer.Send(adminUser.Socket, userMessage.GetByteListFromObject(devType));
                    }
                }
                else
                {
                    // Each sent record carries the row's own lastUser flag; if earlier rows were
                    // skipped under FCP only the final row's message marks the end.
                    userMessage = new TCP_Messages.ServerToClientMessages.UsersOnTerminal_SC(enrollNumber, name, password, privilege, enable, card, fingers, lastUser, rfidCustomID, faces);
                    AccessUtils.AccessUtils.Log.Debug("user: " + userMessage);
                    AccessUtils.AccessUtils.Log.Debug("adminUser.Socket: " + adminUser.Socket);
                    AccessUtils.AccessUtils.Log.Debug("devType: " + devType);
                    _tcpServer.Send(adminUser.Socket, userMessage.GetByteListFromObject(devType));
                    AccessUtils.AccessUtils.Log.Debug("Send success");
                }
                // Sleeps 100 ms after every row, including skipped ones, so 20 rows take at least
                // 2 seconds.
                Thread.Sleep(100);
                index++;
            }
        }
        #endregion

        /// <summary>
        /// Public counterpart of the ReleaseAll command: empties the ownership table for every
        /// device and every client.
        /// </summary>
        public void ReleaseAllDevices()
        {
            _deviceOwners.Clear();
        }

        /// <summary>
        /// Write-only property; assigning null leaves every command branch except GetStatusDevice
        /// to fail on first use.
        /// </summary>
        public DeviceManager DeviceManager
        {
            set { this._deviceManager = value; }
        }
    }
}
