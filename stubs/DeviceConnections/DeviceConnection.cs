// Stand-in for the terminal SDKs (ZK, Inbio/C3, Suprema, Virdi, Anviz, Kimaldi, LPR, UHF...): a terminal is a TCP peer speaking text lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceConnections
{
    public class DeviceConnection
    {
        public enum DevicesType
        {
            Undefined,
            Adms, Biometrico1FVV_Virdi, Biometrico4FVV_Virdi, c3, ControlCardKimaldi, ControlCardTarjoo, ControlCardTarjooSuprema,
            D3100, DEV_Inbio, DEV_Inbio4, G3, G3Faceid, Iface400, Iface402, Iface403, Iface501, Inbio260, Inbio460, inbio5,
            InbioPlus, InbioProx, ISO_Card_Reader_Suprema, ISO_Card_Reader_Suprema_QR_Code, ISO_Card_Reader_Suprema_Slim,
            ISO_Card_Reader_Suprema_With_Boom_Gate, ISO_Card_Reader_Suprema_With_Boom_Gate_Vehicle_GateIn,
            ISO_Card_Reader_Suprema_With_Boom_Gate_Vehicle_GateOut, ISO_Card_Reader_Suprema_With_Gate_Relay,
            ISO_Card_Reader_Suprema_With_Gate_Relay_Vehicle_GateIn, ISO_Card_Reader_Suprema_With_Gate_Relay_Vehicle_GateOut,
            MA300Ultimate, Mb10, Multidesfechadura, MultidesfechaduraNew, Nb2001, PN_RU3000, PXN_460I, PXN_550, Rosslare, S10,
            SEAppG3, SFR300, SFR410, SFR410Mifare, SFR410SEOS, SFR420, SigmaIDCPRDL, SigmaWFace, SigmaXT, SigmaXTCVerizonFace,
            SilkBio110Av, Sillkfacepalm, SupremaBioEntry, SupremaBioStation, UnoCVerizonFace, UnoPrime, Zkaccess, ZkF4, ZkF7,
            ZkIclock, ZkIface, ZkMA300, ZkProCapture, ZkSF200, ZkSpeedFace, ZktecoFaceID, ZkTecoSingle
        }

        public enum TimeTrackDevicesType
        {
            Adms, c3, IClocking, inbio5, Multidesfechadura, MultidesfechaduraNew, PlusGPPlusNoDisplay, PlusGPPlusWithDisplay,
            Suprema, Suprema_BioStation, Suprema_C3, Virdi, Virdi_C3, VIRDI_Suprema, VIRDI_Suprema_C3, Virdi_Thermal,
            Virdi_Thermal_C3, VIRDI_Universal, Virdi_Universal, Zkaccess, ZkBlackWhite, ZKEM800
        }

        public enum DoorStatusType
        {
            Open,
            Closed
        }

        public enum KimaldiKey
        {
            Num0, Num1, Num2, Num3, Num4, Num5, Num6, Num7, Num8, Num9, Up, Down, Left, Right, Enter, Others
        }

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("AccessTrack");
        private const int AnswerTimeout = 5000;
        private const int FingerSize = 768;

        private readonly int _port;
        private readonly int _number;
        private readonly string _serialNumber;
        private readonly string _anvizId;
        private readonly DataTable _users;
        private readonly DataTable _log;
        private readonly DataSet _tables = new DataSet("inbio");
        private readonly SortedDictionary<string, string> _settings = new SortedDictionary<string, string>();
        private readonly Hashtable _activeTags = new Hashtable();
        private readonly ManualResetEvent _answered = new ManualResetEvent(false);
        private TcpClient _client;
        private StreamWriter _writer;
        private string _waitFor;
        private string _answer;
        private string _lastDoor = "";

        public SupremaServer.Server _supremaServer;
        public VirdiServer.Server _virdiServer;

        public event ConnectDeviceEventHandler OnErrorConnectingDevice;
        public event ConnectDevice OnConnect;
        public event DisconnectDevice OnDisconnect;
        public event ActiveTagReceivedEventHandler onReceiveNewActiveTag;
        public event EventHandler<ActiveTagCumulativeListReceivedEventArgs> onReceiveNewCumulativeListActiveTag;
        public event EventHandler<ActiveCumulativeListUpdateRecievedEventArgs> onReceiveUpdatesMembersCumulativeListActiveTag;
        public event CardVerifyKimaldiEventHandler OnVerifyCardKimaldi;
        public event CardVerifyKimaldiButtonClickEventHandler OnKimaldiButtonClick;
        public event KimaldiOnDigitalInputEventHandler OnKimaldiDigitalInput;
        public event KimaldiOnKeyEventHandler OnKimaldiKey;
        public event DoorStatusHandler OnDoorStatusChanged;
        public event UserVerifyEventHandler OnVerifyUser;
        public event InbioEventTriggerHandler OnInbioEventTrigger;
        public event TagUHFReceivedHandler OnTagUHFReceived;
        public event UHFReaderScheduleHandler OnUHFReaderSchedule;
        public event UserVerifyAnvizEventHandler OnVerifyUserAnviz;
        public event LprPlateReceivedHandler OnLprPlateReceived;
        public event CountPeopleReceivedHandler OnCountPeopleReceived;

        // Made from a row of the Devices table; a missing column or NULL gives the default.
        public DeviceConnection(DataRow row)
        {
            IdDevice = Text(row, "idDevices");
            Name = Text(row, "name");
            Ip = Text(row, "ipAddress");
            _port = (int)Number(row, "port");
            _number = (int)Number(row, "number");
            _serialNumber = Text(row, "serialNumber");
            _anvizId = Text(row, "anvizId");
            Enable = Flag(row, "enable");
            IsAdms = Flag(row, "isAdms");
            MachineNumber = (int)Number(row, "machineNumber");
            IsIntegrated = Flag(row, "isIntegrated");
            NeedCardConversion = Flag(row, "needCardConversion");
            NeedSentTwoCards = Flag(row, "needSentTwoCards");
            NumberToAddTwoCards = (int)Number(row, "numberToAddTwoCards");
            IsTimeDevice = Flag(row, "isTimeDevice");
            SupremaMode = (int)Number(row, "supremaMode");
            DeleteMovimentsAfterImport = Flag(row, "deleteMovimentsAfterImport");
            DeviceType = Enum.TryParse(Text(row, "devicesType"), out DevicesType type) ? type : DevicesType.Undefined;
            // A device without a time-track type gets a value equal to none of the members.
            TimeTrackDeviceType = Enum.TryParse(Text(row, "timeTrackDevicesType"), out TimeTrackDevicesType timeType) ? timeType : (TimeTrackDevicesType)(-1);
            DigitalInput = new Hashtable { { 1, 0 }, { 2, 0 }, { 3, 0 }, { 4, 0 } };
            string family = Text(row, "devicesType") + Text(row, "timeTrackDevicesType") + Text(row, "deviceType");
            if (SupremaMode == 1 || family.Contains("Suprema") || family.Contains("BioStation"))
                _supremaServer = SupremaServer.Server.Instance;
            _virdiServer = new VirdiServer.Server();
            _users = NewTable("users", ("dwEnrollNumber", typeof(string)), ("name", typeof(string)), ("password", typeof(string)), ("privilege", typeof(int)),
                ("enabled", typeof(bool)), ("card", typeof(string)), ("fingers", typeof(DataTable)), ("hasAccess", typeof(bool)),
                ("customID", typeof(int)), ("faces", typeof(DataTable)), ("palm", typeof(DataTable)));
            _users.PrimaryKey = new[] { _users.Columns[0] };
            _log = NewTable("log", ("dwEnrollNumber", typeof(int)), ("dwVerifyMode", typeof(int)), ("dwInOUTMode", typeof(int)), ("dwWorkCode", typeof(string)),
                ("dwDate", typeof(DateTime)), ("doorID", typeof(string)), ("tnaEvent", typeof(string)), ("eventType", typeof(string)));
        }

        public string IdDevice { get; }
        public string Name { get; }
        public string Ip { get; }
        public bool Enable { get; }
        public bool IsAdms { get; }
        public DevicesType DeviceType { get; }
        public TimeTrackDevicesType TimeTrackDeviceType { get; }
        public bool Connected { get; set; }
        public string LastErrorString { get; private set; }
        public int MachineNumber { get; }
        public bool IsIntegrated { get; }
        public bool NeedCardConversion { get; }
        public bool NeedSentTwoCards { get; }
        public int NumberToAddTwoCards { get; }
        public bool IsTimeDevice { get; }
        public Hashtable DigitalInput { get; }
        public bool DeleteMovimentsAfterImport { get; }
        public int SupremaMode { get; }

        #region Connection

        public bool ConnectEthernet()
        {
            if (_writer != null)
                return true;
            TcpClient client = new TcpClient();
            try
            {
                if (!client.ConnectAsync(Ip, _port).Wait(3000))
                    throw new TimeoutException("Timeout connecting to " + Ip + ":" + _port);
            }
            catch (Exception ex)
            {
                client.Close();
                LastErrorString = ex.GetBaseException().Message;
                Log.Error("Terminal " + Name + " (" + Ip + ":" + _port + ") not connected: " + LastErrorString);
                OnErrorConnectingDevice?.Invoke(this, new DeviceConnErrorEventArgs { IdDevice = IdDevice, Error = LastErrorString });
                return false;
            }
            _client = client;
            _writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            Connected = true;
            _supremaServer?.SetConnected(Ip, true);
            new Thread(() => Read(client)) { IsBackground = true, Name = "Terminal " + Name }.Start();
            Log.Info("Terminal " + Name + " connected (" + Ip + ":" + _port + ")");
            OnConnect?.Invoke(this, IdDevice);
            return true;
        }

        // Serial readers are reached over TCP too.
        public bool ConnectCOM()
        {
            return ConnectEthernet();
        }

        public bool Disconnect()
        {
            TcpClient client = _client;
            _client = null;
            _writer = null;
            Connected = false;
            _supremaServer?.SetConnected(Ip, false);
            client?.Close();
            return client != null;
        }

        public bool CheckConnection()
        {
            return Write("ping", null);
        }

        public void InitSDK()
        {
            lock (_users)
                _settings["SdkInitialized"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public bool Restart()
        {
            return Write("restart", () => _settings["LastRestart"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        public void StartRealTimeReads()
        {
            Write("realtime on", () => _settings["RealTime"] = "on");
        }

        public void StopRealTimeReads()
        {
            Write("realtime off", () => _settings["RealTime"] = "off");
        }

        public void EnableDevice(bool enable)
        {
            Write("enable " + (enable ? 1 : 0), () => _settings["Enabled"] = enable.ToString());
        }

        public bool RefreshData()
        {
            return Write("refresh", null);
        }

        public bool SetDeviceTime(int machineNumber)
        {
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            return Write("time " + now, () => _settings["Time"] = now);
        }

        #endregion

        #region Users, templates, time zones

        public bool SetUserInfo(int enrollNumber, string name, string password, int privilege, bool enabled, string card, bool hasAccess, string group, string startDate, string endDate)
        {
            return Write(UserLine(enrollNumber, privilege, enabled, card, name), () =>
            {
                StoreUser(enrollNumber, name, password, privilege, enabled, card, hasAccess);
                Put("user", string.Format("Pin={0}\tCardNo={1}\tPassword={2}\tGroup={3}\tStartTime={4}\tEndTime={5}", enrollNumber, card, password, group, startDate, endDate));
            });
        }

        public bool SetCompleteUserInfo(int enrollNumber, string name, int password, bool enabled, int privilege, uint card, int fingerCount, byte[] fingerprints, int customId, int timeZone, byte[] extra)
        {
            return Write(UserLine(enrollNumber, privilege, enabled, card.ToString(), name), () =>
            {
                DataRow user = StoreUser(enrollNumber, name, password > 0 ? password.ToString() : "", privilege, enabled, card > 0 ? card.ToString() : "", enabled);
                user["customID"] = customId;
                for (int i = 0; i < fingerCount; i++)
                    SetTemplate((DataTable)user["fingers"], i, 0, Convert.ToBase64String(fingerprints, i * FingerSize, FingerSize));
                Put("usertz", "Pin=" + enrollNumber + "\tTimeZones=" + timeZone);
            });
        }

        public bool SetEnrollData(int enrollNumber, int fingerIndex, int flag, string templateStr, int password)
        {
            return SetEnrollData(enrollNumber, fingerIndex, flag, templateStr, password, null);
        }

        public bool SetEnrollData(int enrollNumber, int fingerIndex, int flag, string templateStr, int password, byte[] templateBytes)
        {
            string template = string.IsNullOrEmpty(templateStr) && templateBytes != null ? Convert.ToBase64String(templateBytes) : templateStr;
            return Write("finger " + enrollNumber + " " + fingerIndex + " " + (template ?? "").Length, () =>
            {
                DataRow user = User(enrollNumber);
                SetTemplate((DataTable)user["fingers"], fingerIndex, flag, template);
                if (password > 0)
                    user["password"] = password.ToString();
            });
        }

        public void SetFace(int machineNumber, int enrollNumber, int faceIndex, string template, int templateLength)
        {
            Write("face " + enrollNumber + " " + faceIndex + " " + templateLength, () => SetTemplate((DataTable)User(enrollNumber)["faces"], faceIndex, 0, template));
        }

        // True when the terminal held that user (that finger, for a backup number 0-9) and deleted it.
        public bool DeleteEnrollData(int enrollNumber, int backupNumber)
        {
            bool held = false;
            return Write("deluser " + enrollNumber + " " + backupNumber, () =>
            {
                DataRow user = _users.Rows.Find(enrollNumber.ToString());
                // Backup numbers 0-9 are one finger; the others remove the whole user.
                if (user != null && backupNumber < 10)
                    held = SetTemplate((DataTable)user["fingers"], backupNumber, 0, null);
                else if (user != null)
                {
                    _users.Rows.Remove(user);
                    held = true;
                }
            }) && held;
        }

        public bool ClearAdministrators()
        {
            return Write("clearadmins", () =>
            {
                foreach (DataRow user in _users.Rows)
                    user["privilege"] = 0;
            });
        }

        public bool ClearAllData()
        {
            return Write("clearall", () =>
            {
                _users.Rows.Clear();
                _log.Rows.Clear();
                _tables.Tables.Clear();
            });
        }

        public bool SetUserTZ(int enrollNumber, ArrayList timeZones)
        {
            string list = string.Join(",", timeZones.ToArray());
            return Write("usertz " + enrollNumber + " " + list, () => Put("usertz", "Pin=" + enrollNumber + "\tTimeZones=" + list));
        }

        // schedules: DayOfWeek -> collection (Count, indexer) of blocks with StartHour/StopHour.
        public bool SetTZInfo(int timeZoneNumber, Hashtable schedules)
        {
            string days = string.Join("\t", schedules.Keys.Cast<DayOfWeek>().OrderBy(d => d).Select(d => d + "=" + Blocks(schedules[d])));
            return Write("timezone " + timeZoneNumber + " " + days, () => Put("timezone", "TimezoneId=" + timeZoneNumber + "\t" + days));
        }

        public void SetAccessPeriodOfTime(DateTime start1, DateTime stop1, DateTime start2, DateTime stop2, DateTime start3, DateTime stop3)
        {
            string periods = string.Format("{0:HH:mm}-{1:HH:mm} {2:HH:mm}-{3:HH:mm} {4:HH:mm}-{5:HH:mm}", start1, stop1, start2, stop2, start3, stop3);
            Write("period " + periods, () => _settings["AccessPeriods"] = periods);
        }

        public void SetUserAuthorize(string pin, string timeZoneNumber, int doorsBitmask)
        {
            Write("authorize " + pin + " " + timeZoneNumber + " " + doorsBitmask, () => Put("userauthorize", "Pin=" + pin + "\tAuthorizeTimezoneId=" + timeZoneNumber + "\tAuthorizeDoorId=" + doorsBitmask));
        }

        public DataTable GetAllUserInfo(bool getFingerPrints, bool getFaces, bool getPalms)
        {
            lock (_users)
            {
                DataTable users = _users.Copy();
                foreach (DataRow user in users.Rows)
                {
                    user["fingers"] = getFingerPrints ? ((DataTable)user["fingers"]).Copy() : ((DataTable)user["fingers"]).Clone();
                    user["faces"] = getFaces ? ((DataTable)user["faces"]).Copy() : ((DataTable)user["faces"]).Clone();
                    user["palm"] = getPalms ? ((DataTable)user["palm"]).Copy() : ((DataTable)user["palm"]).Clone();
                }
                return users;
            }
        }

        // hasAccess tells whether the user is authorized on one of the doors of the bitmask (all users when it is <= 0).
        public DataTable GetAllUserInfoInbioDoors(bool getFingerPrints, int doorsInBio)
        {
            DataTable users = GetAllUserInfo(getFingerPrints, false, false);
            lock (_users)
            {
                DataTable authorizations = Table("userauthorize");
                foreach (DataRow user in users.Rows)
                    user["hasAccess"] = doorsInBio <= 0 || Matching(authorizations, Fields("Pin=" + user["dwEnrollNumber"]))
                        .Any(a => (Convert.ToInt32(a["AuthorizeDoorId"]) & doorsInBio) != 0);
            }
            return users;
        }

        #endregion

        #region Log

        public DataTable GetGeneralLogData(bool byDate, DateTime from, DateTime to)
        {
            lock (_users)
            {
                DataTable log = _log.Clone();
                foreach (DataRow row in LogRows(byDate, from, to))
                    log.ImportRow(row);
                return log;
            }
        }

        public bool ClearLog(bool byDate, DateTime from, DateTime to)
        {
            return Write("clearlog", () =>
            {
                foreach (DataRow row in LogRows(byDate, from, to))
                    _log.Rows.Remove(row);
            });
        }

        #endregion

        #region Requests answered by the terminal

        public string ReadCardWithReturn()
        {
            return Request("readcard", "card") ?? "";
        }

        public byte[] StartEnrollWithReturn(int enrollNumber, int fingerIndex)
        {
            string template = Request("enroll " + enrollNumber + " " + fingerIndex, "template");
            return template == null ? null : Convert.FromBase64String(template);
        }

        #endregion

        #region Information and configuration

        public string ReadSystemInfo()
        {
            lock (_users)
                return string.Format("Name={0}\r\nType={1}\r\nIp={2}:{3}\r\nNumber={4}\r\nSerialNumber={5}\r\nUsers={6}\r\nFingerprints={7}\r\nFaces={8}\r\nLogs={9}\r\nClock={10:yyyy-MM-dd HH:mm:ss}",
                    Name, DeviceType, Ip, _port, _number, _serialNumber, _users.Rows.Count, Count("fingers"), Count("faces"), _log.Rows.Count, DateTime.Now);
        }

        public string ReadConfig()
        {
            lock (_users)
                return string.Join("\r\n", _settings.Select(s => s.Key + "=" + s.Value));
        }

        public bool SetConfigurations(bool enableDuressFinger, bool enableDuressPassword, bool showEnterButton, string operationScreen, string operationInfo, string baseScreen, string bellSchedule, string warnSchedule)
        {
            string[] keys = { "EnableDuressFinger", "EnableDuressPassword", "ShowEnterButton", "OperationScreen", "OperationInfo", "BaseScreen", "BellSchedule", "WarnSchedule" };
            object[] values = { enableDuressFinger, enableDuressPassword, showEnterButton, operationScreen, operationInfo, baseScreen, bellSchedule, warnSchedule };
            return Write("config " + string.Join(";", values), () =>
            {
                for (int i = 0; i < keys.Length; i++)
                    _settings[keys[i]] = values[i].ToString();
            });
        }

        public string getDoorName()
        {
            return _lastDoor == "" ? "" : "Porta " + _lastDoor;
        }

        #endregion

        #region Inbio / C3 panels

        // Operation 0 reads a table (CSV lines with a header, NUL-terminated like the SDK buffer), 1 stores records, 2 deletes them.
        public bool InbioData(int operation, string tableName, string data, string filter, string options, out string result)
        {
            result = "";
            if (operation == 0 && Connected)
            {
                lock (_users)
                    result = Get(tableName, data, filter);
                return true;
            }
            if (operation == 1)
                return Write("inbio set " + tableName + " " + data, () => Put(tableName, data));
            if (operation == 2)
                return Write("inbio delete " + tableName + " " + data, () => Delete(tableName, data));
            return false;
        }

        public bool setInbioParameters(string parameters)
        {
            return Write("param " + parameters, () =>
            {
                foreach (string[] pair in parameters.Split(',').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2))
                    _settings[pair[0].Trim()] = pair[1].Trim();
            });
        }

        public bool setInbioEvents(string events)
        {
            return Write("event add " + events, () => Put("event", "Event=" + events));
        }

        public bool deleteInbioEvents(string events)
        {
            return Write("event delete " + events, () => Delete("event", "Event=" + events));
        }

        public bool setInbioMultiCard(string index, string doorId, string group1, string group2, string group3, string group4, string group5)
        {
            string record = string.Format("Index={0}\tDoorId={1}\tGroup1={2}\tGroup2={3}\tGroup3={4}\tGroup4={5}\tGroup5={6}", index, doorId, group1, group2, group3, group4, group5);
            return Write("multicard set " + record, () => Put("multimcard", record));
        }

        // Deletes by index, or (index empty) every multicard holding the group.
        public bool deleteInbioMultiCard(string index, string group)
        {
            return Write("multicard delete " + index + " " + group, () =>
            {
                foreach (DataRow row in Table("multimcard").Select())
                    if (index != "" ? row["Index"].ToString() == index : row.ItemArray.Skip(2).Contains(group))
                        row.Table.Rows.Remove(row);
            });
        }

        public bool SendInbioInformation()
        {
            return Write("inbio send " + string.Join(" ", _tables.Tables.Cast<DataTable>().Select(t => t.TableName + "=" + t.Rows.Count)), null);
        }

        #endregion

        #region Doors, relays, LCD

        public bool UnlockDoor(int operation, int doorNumber)
        {
            return Write("unlock " + doorNumber + " " + operation, () => _settings["Door" + doorNumber] = "unlocked");
        }

        public void SwitchRelay(string idDevice, int relayNumber, bool on)
        {
            Write("relay " + relayNumber + " " + (on ? "on" : "off") + " " + idDevice, () => _settings["Relay" + relayNumber] = on ? "on" : "off");
        }

        public void WriteToLCD(int row, int column, string text)
        {
            Write("lcd " + row + " " + column + " " + text, () => _settings["LCD"] = text);
        }

        #endregion

        #region Line protocol

        // Writes one line to the terminal and, when it was written, applies the change to the terminal's memory.
        private bool Write(string line, Action change)
        {
            line = line.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
            StreamWriter writer = _writer;
            try
            {
                if (writer == null)
                    throw new InvalidOperationException("not connected");
                lock (writer)
                    writer.WriteLine(line);
            }
            catch (Exception ex)
            {
                Log.Warn("Terminal " + Name + ": '" + line + "' not sent: " + ex.Message);
                return false;
            }
            Log.Debug("Terminal " + Name + " <- " + line);
            lock (_users)
                change?.Invoke();
            return true;
        }

        // Writes a request and waits a few seconds for the terminal's answer line of the given kind.
        private string Request(string line, string kind)
        {
            lock (_answered)
            {
                _answer = null;
                _answered.Reset();
                _waitFor = kind;
                if (Write(line, null))
                    _answered.WaitOne(AnswerTimeout);
                _waitFor = null;
                return _answer;
            }
        }

        private bool Answer(string kind, string value)
        {
            if (_waitFor != kind)
                return false;
            _answer = value;
            _answered.Set();
            return true;
        }

        private void Read(TcpClient client)
        {
            try
            {
                StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                    Dispatch(line.Trim());
            }
            catch (Exception ex)
            {
                Log.Debug("Terminal " + Name + " connection ended: " + ex.Message);
            }
            if (client != _client)
                return;
            Disconnect();
            Log.Info("Terminal " + Name + " closed the connection");
            OnDisconnect?.Invoke(this, IdDevice);
        }

        // Each line the terminal sends is one of its events.
        private void Dispatch(string line)
        {
            string[] p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0)
                return;
            Log.Debug("Terminal " + Name + " -> " + line);
            try
            {
                switch (p[0].ToLowerInvariant())
                {
                    case "verify":
                        _lastDoor = Arg(p, 4, _lastDoor);
                        OnVerifyUser?.Invoke(this, Verify(IdDevice, int.Parse(p[1]), Number(p, 2, 0), Number(p, 3, 1), Arg(p, 4, "-1")));
                        break;
                    case "anviz":
                        OnVerifyUserAnviz?.Invoke(this, Verify(_anvizId, int.Parse(p[1]), Number(p, 2, 0), 1, "-1"));
                        break;
                    case "suprema":
                        AddLog(int.Parse(p[1]), Number(p, 3, 1), int.Parse(p[2]), "-1", DateTime.Now);
                        SupremaServer.Server.Instance.Raise(new SupremaServer.LogEventArgs { IP = Ip, SerialNumber = _serialNumber, EnrollNumber = int.Parse(p[1]), TnaEvent = int.Parse(p[2]), VerifyMethod = Number(p, 3, 1), MovementDate = DateTime.Now });
                        break;
                    case "virdi":
                        AddLog(int.Parse(p[1]), 1, 0, "-1", DateTime.Now);
                        _virdiServer.Raise(new VirdiServer.LogEventArgs { UserID = int.Parse(p[1]), TerminalID = _number, MovementDate = DateTime.Now });
                        break;
                    case "card":
                        Answer("card", p[1]);
                        _lastDoor = Arg(p, 2, "1");
                        OnVerifyCardKimaldi?.Invoke(this, new CardVerifyKimaldiEventArgs { IdDevice = IdDevice, CommonIdDevice = IdDevice, IpAddressDevice = Ip, DoorType = Number(p, 2, 1), AllCardInfo = p[1], CardNumber = p[1] });
                        break;
                    case "template":
                        if (!Answer("template", p[1]))
                            goto default;
                        break;
                    case "key":
                        string key = p[1].Length == 1 && char.IsDigit(p[1][0]) ? "Num" + p[1] : p[1] == "other" ? "Others" : p[1];
                        OnKimaldiKey?.Invoke(this, new KimaldiOnKeyEventArgs { Key = (KimaldiKey)Enum.Parse(typeof(KimaldiKey), key, true) });
                        break;
                    case "button":
                        OnKimaldiButtonClick?.Invoke(this, new CardVerifyKimaldiButtonClickEventArgs { IdDevice = IdDevice, ButtonClicked = p[1] });
                        break;
                    case "inputs":
                        for (int i = 1; i <= 4; i++)
                            DigitalInput[i] = Number(p, i, 0);
                        OnKimaldiDigitalInput?.Invoke(this, new KimaldiOnDigitalInputEventArgs { IdDevice = IdDevice, DigitalInputs = (Hashtable)DigitalInput.Clone() });
                        break;
                    case "door":
                        _lastDoor = p[1];
                        OnDoorStatusChanged?.Invoke(this, new DoorStatusEventArgs { IdDevice = IdDevice, IdDoor = int.Parse(p[1]), DoorStatus = (DoorStatusType)Enum.Parse(typeof(DoorStatusType), p[2], true) });
                        break;
                    case "plate":
                        OnLprPlateReceived?.Invoke(this, new LprPlateReceived { IdDevice = IdDevice, Ip = Ip, DeviceName = Name, Plate = p[1], FileName = string.Join(" ", p.Skip(2)) });
                        break;
                    case "count":
                        OnCountPeopleReceived?.Invoke(this, new CountPeopleReceived { IdDevice = IdDevice, Ip = Ip, DeviceName = Name, Str = line, NumberEntries = int.Parse(p[1]), NumberExits = int.Parse(p[2]), Type = DeviceType.ToString() });
                        break;
                    case "tag":
                        Tag(p[1]);
                        break;
                    case "schedule":
                        OnUHFReaderSchedule?.Invoke(this, new UHFReaderSchedule { IdDevice = IdDevice });
                        break;
                    case "trigger":
                        OnInbioEventTrigger?.Invoke(this, new InbioEventTriggerEventArgs { IdDevice = IdDevice, DeviceName = Name });
                        break;
                    default:
                        Log.Warn("Terminal " + Name + ": unknown line ignored: " + line);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Terminal " + Name + ": error on line '" + line + "'", ex);
            }
        }

        // A user verified on the terminal: logged in the terminal's log and returned as the event's arguments.
        private DeviceConnVerifyEventArgs Verify(string idDevice, int enrollNumber, int attState, int verifyMethod, string doorId)
        {
            DateTime now = DateTime.Now;
            AddLog(enrollNumber, verifyMethod, attState, doorId, now);
            return new DeviceConnVerifyEventArgs
            {
                IdDevice = idDevice, IpAddressDevice = Ip, NameDevice = Name, MovementDate = now, EnrollNumber = enrollNumber, AttState = attState,
                VerifyMethod = verifyMethod, DoorID = doorId, TnaEvent = attState, EventType = 0, WorkCode = "0"
            };
        }

        private void AddLog(int enrollNumber, int verifyMode, int inOutMode, string doorId, DateTime date)
        {
            lock (_users)
                _log.Rows.Add(enrollNumber, verifyMode, inOutMode, "0", new DateTime(date.Ticks - date.Ticks % TimeSpan.TicksPerSecond), doorId, inOutMode.ToString(), "0");
        }

        // An active/UHF tag read: the tag event, and the cumulative list of the tags seen (with the new member when it is new).
        private void Tag(string number)
        {
            bool isNew = !_activeTags.ContainsKey(number);
            _activeTags[number] = DateTime.Now;
            onReceiveNewActiveTag?.Invoke(this, new ActiveTagReceivedEventArgs { IdDevice = IdDevice, Number = number });
            OnTagUHFReceived?.Invoke(this, new TagUHFReceived { IdDevice = IdDevice, DeviceName = Name, TagNumber = number });
            onReceiveNewCumulativeListActiveTag?.Invoke(this, new ActiveTagCumulativeListReceivedEventArgs { IdDevice = IdDevice, CumulativeList = (Hashtable)_activeTags.Clone() });
            if (isNew)
                onReceiveUpdatesMembersCumulativeListActiveTag?.Invoke(this, new ActiveCumulativeListUpdateRecievedEventArgs { IdDevice = IdDevice, UpdateMemberscumulativeList = new Hashtable { { number, _activeTags[number] } } });
        }

        #endregion

        #region Memory helpers

        private static string Text(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column) ? row[column].ToString() : "";
        }

        private static long Number(DataRow row, string column)
        {
            return long.TryParse(Text(row, column), out long value) ? value : 0;
        }

        private static bool Flag(DataRow row, string column)
        {
            string text = Text(row, column);
            return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private static string Arg(string[] p, int index, string fallback)
        {
            return p.Length > index ? p[index] : fallback;
        }

        private static int Number(string[] p, int index, int fallback)
        {
            return p.Length > index ? int.Parse(p[index]) : fallback;
        }

        // Tables are named: an unnamed DataTable cannot be serialized.
        private static DataTable NewTable(string tableName, params (string Name, Type Type)[] columns)
        {
            DataTable table = new DataTable(tableName) { Locale = CultureInfo.InvariantCulture };
            foreach ((string name, Type type) in columns)
                table.Columns.Add(name, type);
            return table;
        }

        // The shape of the fingers, faces and palm tables nested in a user row (fingerIndex, faceIndex or palmIndex first).
        private static DataTable Templates(string kind)
        {
            return NewTable(kind, (kind + "Index", typeof(int)), ("flag", typeof(int)), ("tmpData", typeof(string)), ("tmpLength", typeof(int)));
        }

        // Replaces (or, with no data, removes) the template at that index; true when there was one.
        private static bool SetTemplate(DataTable templates, int index, int flag, string data)
        {
            DataRow[] old = templates.Select().Where(r => (int)r[0] == index).ToArray();
            foreach (DataRow row in old)
                templates.Rows.Remove(row);
            if (data != null)
                templates.Rows.Add(index, flag, data, data.Length);
            return old.Length > 0;
        }

        private static string UserLine(int enrollNumber, int privilege, bool enabled, string card, string name)
        {
            return string.Format("user {0} {1} {2} {3} {4}", enrollNumber, privilege, enabled ? 1 : 0, string.IsNullOrEmpty(card) ? "-" : card, name);
        }

        private DataRow User(int enrollNumber)
        {
            return _users.Rows.Find(enrollNumber.ToString())
                ?? _users.Rows.Add(enrollNumber.ToString(), "", "", 0, true, "", Templates("finger"), true, 0, Templates("face"), Templates("palm"));
        }

        private DataRow StoreUser(int enrollNumber, string name, string password, int privilege, bool enabled, string card, bool hasAccess)
        {
            DataRow user = User(enrollNumber);
            user["name"] = name;
            user["password"] = password;
            user["privilege"] = privilege;
            user["enabled"] = enabled;
            user["card"] = card;
            user["hasAccess"] = hasAccess;
            return user;
        }

        private int Count(string templates)
        {
            return _users.Rows.Cast<DataRow>().Sum(user => ((DataTable)user[templates]).Rows.Count);
        }

        private static string Blocks(dynamic blocks)
        {
            List<string> list = new List<string>();
            for (int i = 0; i < blocks.Count; i++)
                list.Add(string.Format("{0:HH:mm}-{1:HH:mm}", blocks[i].StartHour, blocks[i].StopHour));
            return string.Join(",", list);
        }

        private DataRow[] LogRows(bool byDate, DateTime from, DateTime to)
        {
            return _log.Select(byDate ? string.Format(CultureInfo.InvariantCulture, "dwDate >= #{0:MM/dd/yyyy HH:mm:ss}# AND dwDate <= #{1:MM/dd/yyyy HH:mm:ss}#", from, to) : "");
        }

        private DataTable Table(string name)
        {
            return _tables.Tables[name] ?? _tables.Tables.Add(name);
        }

        // "Field=value" pairs separated by tabs; several records are separated by line breaks.
        private static string[][] Fields(string record)
        {
            return record.Split('\t').Select(f => f.Split(new[] { '=' }, 2)).Where(f => f.Length == 2).Select(f => new[] { f[0].Trim(), f[1].Trim() }).ToArray();
        }

        private static IEnumerable<string[][]> Records(string data)
        {
            return data.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(Fields).Where(f => f.Length > 0);
        }

        private static List<DataRow> Matching(DataTable table, string[][] conditions)
        {
            return table.Rows.Cast<DataRow>().Where(row => conditions.All(c => table.Columns.Contains(c[0]) && row[c[0]].ToString() == c[1])).ToList();
        }

        // Stores records; a record replaces the row with the same first field.
        private void Put(string name, string data)
        {
            DataTable table = Table(name);
            foreach (string[][] fields in Records(data))
            {
                foreach (string[] field in fields.Where(f => !table.Columns.Contains(f[0])))
                    table.Columns.Add(field[0]);
                DataRow row = Matching(table, fields.Take(1).ToArray()).FirstOrDefault() ?? table.Rows.Add();
                foreach (string[] field in fields)
                    row[field[0]] = field[1];
            }
        }

        private void Delete(string name, string data)
        {
            DataTable table = Table(name);
            foreach (string[][] conditions in Records(data))
                foreach (DataRow row in Matching(table, conditions))
                    table.Rows.Remove(row);
        }

        private string Get(string name, string fieldNames, string filter)
        {
            DataTable table = Table(name);
            string[] columns = fieldNames == "*" || string.IsNullOrEmpty(fieldNames)
                ? table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray()
                : fieldNames.Split('\t', ',').Where(table.Columns.Contains).ToArray();
            IEnumerable<DataRow> rows = Matching(table, Fields(filter ?? ""));
            IEnumerable<string> lines = rows.Select(row => string.Join(",", columns.Select(c => row[c])));
            return string.Concat((columns.Length > 0 ? new[] { string.Join(",", columns) } : new string[0]).Concat(lines).Select(l => l + "\r\n")) + "\0";
        }

        #endregion
    }
}
