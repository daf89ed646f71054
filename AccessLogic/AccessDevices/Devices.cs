/*
 * Reads and writes the Devices table and the tables that link employees, visitors, time zones,
 * people counts and alerts to devices, and switches relays on terminal connections. The device
 * rows and their DeviceConnection objects are built together on the first read of DtDevices or
 * AllDevices, under a lock that CleanPushServer also takes, and are then kept for the life of the
 * instance. Static helpers classify a device from a row of a device table or from a terminal's
 * DevicesType, and map that class to a fingerprint template family; every row lookup goes through
 * FindRow. GrantAccess and DenyAccess both end in PulseRelay, which switches a relay on and
 * schedules it off without waiting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using AccessLogic.AccessEntities;
using DeviceConnections;
using KimaldiKeyboardManager;

namespace AccessLogic.AccessDevices
{
    /// <summary>
    /// The Devices table and the person↔device link tables, plus static helpers that classify a device from its row.
    /// The instance held by AccessTrack.Devs also keeps DtDevices and AllDevices (one DeviceConnection per row).
    /// </summary>
    public class Devices
    {
        /// <summary>
        /// GetDeviceType(DataTable, string) parses the stored text with Enum.TryParse, which also
        /// accepts numbers, so a row holding "5" means the sixth member (BioFaceSuprema); inserting
        /// or reordering members would change what such rows mean.
        /// </summary>
        public enum DeviceType
        {
            // Values of the deviceType column, read by GetDeviceType(DataTable, string)
            SerialReader,
            SEAppG3,
            ControlCardKimaldi,
            ControlCardTarjoo,
            BioFaceInBio,
            BioFaceSuprema,
            BioFaceSuprema_QRCode,
            BioFaceSuprema_Vehicle_GateIn,
            BioFaceSuprema_Vehicle_GateOut,
            BioFaceSuprema_With_Gate_Relay,
            BioFaceXPro2,
            BioFaceXPro2WithOutPassBack,
            UHFReader,
            ISO_Card_Reader_Suprema,
            ISO_Card_Reader_Suprema_With_Gate_Relay,
            BioEntry_Plus_Suprema,
            BioEntry_Plus_Suprema_With_Gate_Relay,
            ControlCardTarjooSuprema,
            ISO_Card_Reader_Suprema_Only_Read_Cards_Without_Door_Controler,
            ISO_Card_Reader_Suprema_Slim,
            ISO_Card_Reader_Suprema_With_Gate_Relay_Slim,
            ISO_Card_Reader_Suprema_Slim_Controled_Access,
            Handpunch_BioStation2,
            IDFace_Suprema,
            AnvizReaderBio,
            HikVisionFace,
            LPR_Inbio,
            LPR_OtherDevices,
            // Terminal families, given by GetDeviceType(DevicesType)
            anvizA300,
            anvizT50,
            anvizUSB,
            anvizVF30,
            GPRSDevice,
            iClock,
            ingecom,
            kimaldi,
            kimaldiBiomax2,
            markTrace_Novo,
            mobileDevice,
            promagUSB,
            supremaBioStation,
            supremaBioLite,
            supremaUSB,
            supremaBioEntry,
            supremaBioEntryW,
            supremaBioStation2,
            supremaDStation,
            supremaFaceStation,
            supremaXPass,
            supremaXPassSlim,
            supremaXStation,
            t53,
            ta50,
            unknowType,
            zkBiO,
            zkRFID,
            zkRFIDbio,
            zkUSBv9,
            zkUSBv10,
            zkC3,
            ZKiFace,
            zkInbio,
            zkWorkCode,
            supremaBioEntry2,
            SchemaBioVisitorsBiopad,
            ZkIface
        }

        /// <summary>
        /// Guards the one-time load and CleanPushServer, so closing connections cannot overlap with
        /// building them.
        /// </summary>
        private readonly object _devicesLock = new object();
        /// <summary>
        /// Null until the first load; LoadDevices treats a non-null value as "already loaded".
        /// </summary>
        private DataTable _dtDevices;
        private Hashtable _allDevices;

        /// <summary>
        /// The cached copy, loaded once and never refreshed, so devices added or edited later are
        /// not seen here; GetAllDevices queries afresh instead.
        /// </summary>
        public DataTable DtDevices
        {
            get
            {
                LoadDevices();
                return _dtDevices;
            }
        }

        /// <summary>
        /// Built from the same load as DtDevices, so both views hold the same device rows.
        /// </summary>
        public Hashtable AllDevices
        {
            get
            {
                LoadDevices();
                return _allDevices;
            }
        }

        // Read on first use only, so a Devices made for a single query does not load the devices.
        // AllDevices: id → DeviceConnection made from each row, disabled ones included, not connected.
        private void LoadDevices()
        {
            lock (_devicesLock)
            {
                // Only the first caller loads; later callers, including those that waited on the
                // lock, return at once.
                if (_dtDevices != null)
                    return;
                DataTable dt = DataBase.Query("SELECT * FROM Devices ORDER BY name");
                Hashtable all = new Hashtable();
                foreach (DataRow row in dt.Rows)
                {
                    // The key is the id as text, so callers must look devices up by the string
                    // form of idDevices.
                    all[row["idDevices"].ToString()] = new DeviceConnection(row);
                }
                // _dtDevices is set last because it is the loaded flag: if building a
                // DeviceConnection throws, both fields stay null and the next read tries again.
                _allDevices = all;
                _dtDevices = dt;
            }
        }

        // Switches the relay on and, after seconds (-1: the device's relayTime), off again. device may be a
        // connection shared by several boards, so the relay is named with idDevice.
        public void GrantAccess(string idDevice, DeviceConnection device, int relayNumber, int seconds)
        {
            // Without a connection the grant is only logged and no relay moves.
            if (device == null)
            {
                AccessUtils.AccessUtils.Log.Warn("GrantAccess: device " + idDevice + " has no connection");
                return;
            }
            AccessUtils.AccessUtils.Log.Info("GrantAccess: device " + idDevice + " relay " + relayNumber);
            PulseRelay(idDevice, device, relayNumber, seconds);
        }

        // Pulses the deny relay (signal light or buzzer) when the door has one.
        public void DenyAccess(string idDevice, DeviceConnection device, int relayDenyNumber)
        {
            if (device == null)
            {
                AccessUtils.AccessUtils.Log.Warn("DenyAccess: device " + idDevice + " has no connection");
                return;
            }
            // Doors.GetRelayNumber gives 0 for a door with no deny relay, so such doors stop here.
            if (relayDenyNumber <= 0)
            {
                AccessUtils.AccessUtils.Log.Info("DenyAccess: device " + idDevice + " has no deny relay");
                return;
            }
            AccessUtils.AccessUtils.Log.Info("DenyAccess: device " + idDevice + " relay " + relayDenyNumber);
            // Passes -1, so the deny relay stays on for the device's relayTime, just as a grant
            // without a time does.
            PulseRelay(idDevice, device, relayDenyNumber, -1);
        }

        private static void PulseRelay(string idDevice, DeviceConnection device, int relayNumber, int seconds)
        {
            // Example: seconds -1 and relayTime 5 make the relay switch on now and off 5000 ms
            // later.
            if (seconds < 0)
                seconds = Convert.ToInt32(DataBase.Scalar("SELECT relayTime FROM Devices WHERE idDevices = @p0", idDevice));
            device.SwitchRelay(idDevice, relayNumber, true);
            // The off switch runs in a continuation that is not awaited, so the caller returns
            // while the relay is still on; seconds 0 switches it off as soon as the continuation
            // runs.
            Task.Delay(seconds * 1000).ContinueWith(t => device.SwitchRelay(idDevice, relayNumber, false));
        }

        public bool IsTimeZoneDevice(DeviceConnection device)
        {
            if (device == null)
                return false;
            // Reads the cached table, so the first call here also loads every device.
            DataRow row = FindRow(DtDevices, device.IdDevice);
            return row != null && Convert.ToBoolean(row["isTimeZoneDevice"]);
        }

        public DataTable getDevicesInSameAccessZone(string idDevice)
        {
            // The device itself is in the result when it belongs to any access zone; DISTINCT
            // keeps a device that shares several zones to one row. A device in no zone gives an
            // empty table.
            return DataBase.Query("SELECT DISTINCT azd.idDevices FROM AccessZonesDevices azd " +
                                  "WHERE azd.idAccessZones IN (SELECT idAccessZones FROM AccessZonesDevices WHERE idDevices = @p0)",
                                  idDevice);
        }

        public DataTable getDevicesInbioConfigurations(string idDevice)
        {
            return DataBase.Query("SELECT * FROM DevicesInbioConfigurations WHERE idDevices = @p0 ORDER BY doorNumber", idDevice);
        }

        // Closes the terminal connections when the server stops.
        public void CleanPushServer()
        {
            lock (_devicesLock)
            {
                // Nothing was loaded, so there is no connection to close.
                if (_allDevices == null)
                    return;
                // The cache is not cleared, so AllDevices still returns these DeviceConnection
                // objects, now disconnected.
                foreach (DeviceConnection device in _allDevices.Values)
                {
                    if (device.Connected)
                        device.Disconnect();
                }
            }
        }

        public void AddCountPeople(string idDevice, int numberEntries, int numberExits, string type)
        {
            // GetLastCountPeopleRegisterByDevices picks the newest reading by rowid, not by this
            // date.
            DataBase.Execute("INSERT INTO CountPeople (idCountPeople, idDevices, numberEntries, numberExits, type, date) " +
                             "VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                             DataBase.NewId(), idDevice, numberEntries, numberExits, type, DateTime.Now);
        }

        public void AddUserToDevice(string idDevice, string idEmployee, int doorsInBio, int privilege, int hasPassword, int hasCard,
            int hasFingerPrint, int hasFace, int hasPalm, int hasAccess, int enrollNumber)
        {
            // Deleting first makes the insert replace an earlier link with the same device,
            // employee and enrollNumber; links with other enroll numbers stay.
            DataBase.Execute("DELETE FROM EmployeesDevices WHERE idDevices = @p0 AND idEmployees = @p1 AND enrollNumber = @p2",
                             idDevice, idEmployee, enrollNumber);
            DataBase.Execute("INSERT INTO EmployeesDevices (idEmployeesDevices, idDevices, idEmployees, doorsInBio, privilege, hasPassword, " +
                             "hasCard, hasFingerPrint, hasFace, hasPalm, hasAccess, enrollNumber, createdAt) " +
                             "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12)",
                             DataBase.NewId(), idDevice, idEmployee, doorsInBio, privilege, hasPassword, hasCard, hasFingerPrint,
                             hasFace, hasPalm, hasAccess, enrollNumber, DateTime.Now);
        }

        /// <summary>
        /// The visitor id comes before the device id here, unlike the employee method; both are
        /// strings, so swapping them still compiles.
        /// </summary>
        public void AddVisitorToDevice(string idVisitor, string idDevice, int doorsInBio, int privilege, int hasPassword, int hasCard,
            int hasFingerPrint, int hasFace, int hasPalm, int hasAccess, int enrollNumber)
        {
            DataBase.Execute("DELETE FROM VisitorsDevices WHERE idDevices = @p0 AND idVisitors = @p1 AND enrollNumber = @p2",
                             idDevice, idVisitor, enrollNumber);
            DataBase.Execute("INSERT INTO VisitorsDevices (idVisitorsDevices, idDevices, idVisitors, doorsInBio, privilege, hasPassword, " +
                             "hasCard, hasFingerPrint, hasFace, hasPalm, hasAccess, enrollNumber, createdAt) " +
                             "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12)",
                             DataBase.NewId(), idDevice, idVisitor, doorsInBio, privilege, hasPassword, hasCard, hasFingerPrint,
                             hasFace, hasPalm, hasAccess, enrollNumber, DateTime.Now);
        }

        public void AssociateDeviceTimeZone(string idDevice, string idTimeZones)
        {
            // Delete-then-insert keeps a single row per device and time zone pair.
            DataBase.Execute("DELETE FROM DevicesTimeZones WHERE idDevices = @p0 AND idTimeZones = @p1", idDevice, idTimeZones);
            DataBase.Execute("INSERT INTO DevicesTimeZones (idDevicesTimeZones, idDevices, idTimeZones, createdAt) VALUES (@p0, @p1, @p2, @p3)",
                             DataBase.NewId(), idDevice, idTimeZones, DateTime.Now);
        }

        public void DelUserInDevice(string idDevice, string idEmployee)
        {
            // Removes the employee's links under every enroll number, not only one as
            // AddUserToDevice does.
            DataBase.Execute("DELETE FROM EmployeesDevices WHERE idDevices = @p0 AND idEmployees = @p1", idDevice, idEmployee);
        }

        public void DelVisitorInDevice(string idVisitor, string idDevice)
        {
            DataBase.Execute("DELETE FROM VisitorsDevices WHERE idDevices = @p0 AND idVisitors = @p1", idDevice, idVisitor);
        }

        /// <summary>
        /// Removes both employee and visitor links, leaving the Devices row and its time zones.
        /// </summary>
        public void DeleteAllUsersInDevice(string idDevice)
        {
            DataBase.Execute("DELETE FROM EmployeesDevices WHERE idDevices = @p0", idDevice);
            DataBase.Execute("DELETE FROM VisitorsDevices WHERE idDevices = @p0", idDevice);
        }

        public DataTable GetAllDevices()
        {
            return DataBase.Query("SELECT * FROM Devices ORDER BY name");
        }

        public DataTable GetAllEnableDevices()
        {
            return DataBase.Query("SELECT * FROM Devices WHERE enable = 1 ORDER BY name");
        }

        public KeyboardManager.AutenticationType GetAutenticationType(string idDevice)
        {
            // The stored text must be a name or number of AutenticationType, as Enum.Parse throws
            // on anything else.
            object value = DataBase.Scalar("SELECT authenticationType FROM Devices WHERE idDevices = @p0", idDevice);
            return (KeyboardManager.AutenticationType)Enum.Parse(typeof(KeyboardManager.AutenticationType), value.ToString());
        }

        public DataTable GetDevicesByIdAnviz(string anvizId)
        {
            return DataBase.Query("SELECT * FROM Devices WHERE anvizId = @p0", anvizId);
        }

        public DataTable GetDevicesByIp(string ip)
        {
            return DataBase.Query("SELECT * FROM Devices WHERE ipAddress = @p0", ip);
        }

        public DataTable GetDevicesByNumber(string terminalNumber)
        {
            return DataBase.Query("SELECT * FROM Devices WHERE number = @p0", terminalNumber);
        }

        public DataTable GetDevicesBySerialNumber(string serialNumber)
        {
            return DataBase.Query("SELECT * FROM Devices WHERE serialNumber = @p0", serialNumber);
        }

        public DataTable GetInbioDoorName(string idDevice, int doorID)
        {
            return DataBase.Query("SELECT doorName FROM DevicesInbioConfigurations WHERE idDevices = @p0 AND doorNumber = @p1",
                                  idDevice, doorID);
        }

        // idDevicesList: quoted ids separated by commas ('id1', 'id2'). total: entries minus exits of the last
        // reading of each of those devices, added up.
        public DataTable GetLastCountPeopleRegisterByDevices(string idDevicesList)
        {
            List<string> ids = new List<string>();
            // Example: "'a', 'b'" splits into "'a'" and " 'b'", and trimming spaces and then
            // quotes leaves a and b.
            foreach (string id in idDevicesList.Split(','))
            {
                if (id.Trim() != "")
                    ids.Add(id.Trim().Trim('\''));
            }
            string[] names = new string[ids.Count];
            // Each id is sent as its own parameter (@p0, @p1, …) and not pasted into the SQL text.
            for (int i = 0; i < ids.Count; i++)
                names[i] = "@p" + i;
            // An empty list gives IN (NULL), which matches no row, so SUM over no rows makes total
            // NULL.
            string inList = ids.Count > 0 ? string.Join(", ", names) : "NULL";
            // The inner query takes the highest rowid of each device, that is its newest reading,
            // and the outer query adds entries minus exits over those rows; with readings 10−4 and
            // 3−1, total is 8.
            return DataBase.Query("SELECT SUM(numberEntries - numberExits) AS total FROM CountPeople WHERE rowid IN " +
                                  "(SELECT MAX(rowid) FROM CountPeople WHERE idDevices IN (" + inList + ") GROUP BY idDevices)",
                                  ids.ToArray());
        }

        // type Undefined: any device; otherwise only when the device is of that DevicesType.
        public DataTable GetUsersInDevice(string idDevice, DeviceConnection.DevicesType type)
        {
            return DataBase.Query("SELECT ed.* FROM EmployeesDevices ed JOIN Devices d ON d.idDevices = ed.idDevices " +
                                  "WHERE ed.idDevices = @p0 AND (@p1 = 'Undefined' OR d.devicesType = @p1) ORDER BY ed.enrollNumber",
                                  idDevice, type);
        }

        public DataTable GetVisitorsInDevice(string idDevice, DeviceConnection.DevicesType type)
        {
            return DataBase.Query("SELECT vd.* FROM VisitorsDevices vd JOIN Devices d ON d.idDevices = vd.idDevices " +
                                  "WHERE vd.idDevices = @p0 AND (@p1 = 'Undefined' OR d.devicesType = @p1) ORDER BY vd.enrollNumber",
                                  idDevice, type);
        }

        public void InsertDeviceAlert(string idDevice, string message, DateTime date)
        {
            DataBase.Execute("INSERT INTO DevicesAlerts (idDevicesAlerts, idDevices, message, date) VALUES (@p0, @p1, @p2, @p3)",
                             DataBase.NewId(), idDevice, message, date);
        }

        public bool IsGetFacesSet(DataTable devices, string idDevice)
        {
            DataRow row = FindRow(devices, idDevice);
            return row != null && Convert.ToBoolean(row["getFaces"]);
        }

        public bool IsGetFingerPrintsSet(DataTable devices, string idDevice)
        {
            DataRow row = FindRow(devices, idDevice);
            return row != null && Convert.ToBoolean(row["getFingerPrints"]);
        }

        public bool IsGetPalmSet(DataTable devices, string idDevice)
        {
            DataRow row = FindRow(devices, idDevice);
            return row != null && Convert.ToBoolean(row["getPalm"]);
        }

        public bool IsUserAlreadyInDevice(string idDevice, string idEmployee)
        {
            // True when the employee is linked under any enroll number.
            return Convert.ToInt32(DataBase.Scalar("SELECT COUNT(*) FROM EmployeesDevices WHERE idDevices = @p0 AND idEmployees = @p1",
                                                   idDevice, idEmployee)) > 0;
        }

        public bool IsVisitorAlreadyInDevice(string idDevice, string idVisitor)
        {
            return Convert.ToInt32(DataBase.Scalar("SELECT COUNT(*) FROM VisitorsDevices WHERE idDevices = @p0 AND idVisitors = @p1",
                                                   idDevice, idVisitor)) > 0;
        }

        public void UpdateDevicesLastCommunication(string idDevice)
        {
            // Parameters are @p0 id and @p1 now, the reverse of their order in the SQL text.
            DataBase.Execute("UPDATE Devices SET lastCommunication = @p1 WHERE idDevices = @p0", idDevice, DateTime.Now);
        }

        public string getDeviceName(string idDevice)
        {
            // Queries the database, unlike the static GetDeviceName, which reads a table already
            // loaded and gives "" for an unknown id.
            return Convert.ToString(DataBase.Scalar("SELECT name FROM Devices WHERE idDevices = @p0", idDevice));
        }

        public DataTable getDevicesTickets(string idDevice)
        {
            return DataBase.Query("SELECT * FROM DevicesTickets WHERE idDevices = @p0", idDevice);
        }

        public static DeviceType GetDeviceType(DataTable dtDevices, string idDevice)
        {
            DataRow row = FindRow(dtDevices, idDevice);
            DeviceType type;
            // TryParse is case-sensitive, which keeps "ZKiFace" and "ZkIface" apart. IsDefined
            // catches numbers with no member, so "999" parses but gives unknowType, as a missing
            // row does.
            if (row == null || !Enum.TryParse(row["deviceType"].ToString(), false, out type) || !Enum.IsDefined(typeof(DeviceType), type))
                return DeviceType.unknowType;
            return type;
        }

        // The terminal family it belongs to (the members getidDeviceType knows), never a deviceType-column member.
        public static DeviceType GetDeviceType(DeviceConnection.DevicesType type)
        {
            // The DevicesType members that are not listed, including any added to DeviceConnection
            // later, fall to unknowType.
            switch (type)
            {
                // The DevicesType members ControlCardKimaldi and ControlCardTarjoo map to the
                // kimaldi family, not to the DeviceType members of the same names.
                case DeviceConnection.DevicesType.ControlCardKimaldi:
                case DeviceConnection.DevicesType.ControlCardTarjoo:
                    return DeviceType.kimaldi;
                case DeviceConnection.DevicesType.c3:
                    return DeviceType.zkC3;
                case DeviceConnection.DevicesType.inbio5:
                case DeviceConnection.DevicesType.DEV_Inbio:
                case DeviceConnection.DevicesType.DEV_Inbio4:
                case DeviceConnection.DevicesType.InbioProx:
                case DeviceConnection.DevicesType.InbioPlus:
                case DeviceConnection.DevicesType.Inbio460:
                case DeviceConnection.DevicesType.Inbio260:
                case DeviceConnection.DevicesType.Zkaccess:
                    return DeviceType.zkInbio;
                case DeviceConnection.DevicesType.ZkIclock:
                    return DeviceType.iClock;
                case DeviceConnection.DevicesType.Iface400:
                case DeviceConnection.DevicesType.Iface402:
                case DeviceConnection.DevicesType.Iface403:
                case DeviceConnection.DevicesType.Iface501:
                case DeviceConnection.DevicesType.ZktecoFaceID:
                case DeviceConnection.DevicesType.ZkSpeedFace:
                case DeviceConnection.DevicesType.G3Faceid:
                case DeviceConnection.DevicesType.Sillkfacepalm:
                case DeviceConnection.DevicesType.ZkIface:
                    return DeviceType.ZKiFace;
                case DeviceConnection.DevicesType.ZkF4:
                case DeviceConnection.DevicesType.ZkF7:
                case DeviceConnection.DevicesType.ZkSF200:
                case DeviceConnection.DevicesType.ZkMA300:
                case DeviceConnection.DevicesType.ZkProCapture:
                case DeviceConnection.DevicesType.ZkTecoSingle:
                case DeviceConnection.DevicesType.MA300Ultimate:
                case DeviceConnection.DevicesType.S10:
                case DeviceConnection.DevicesType.D3100:
                case DeviceConnection.DevicesType.Mb10:
                case DeviceConnection.DevicesType.Nb2001:
                case DeviceConnection.DevicesType.G3:
                case DeviceConnection.DevicesType.SilkBio110Av:
                    return DeviceType.zkBiO;
                case DeviceConnection.DevicesType.SupremaBioEntry:
                    return DeviceType.supremaBioEntry;
                case DeviceConnection.DevicesType.SupremaBioStation:
                    return DeviceType.supremaBioStation;
                case DeviceConnection.DevicesType.ISO_Card_Reader_Suprema_Slim:
                    return DeviceType.supremaXPassSlim;
                case DeviceConnection.DevicesType.ISO_Card_Reader_Suprema:
                case DeviceConnection.DevicesType.ISO_Card_Reader_Suprema_With_Gate_Relay:
                case DeviceConnection.DevicesType.ControlCardTarjooSuprema:
                case DeviceConnection.DevicesType.ISO_Card_Reader_Suprema_QR_Code:
                case DeviceConnection.DevicesType.ISO_Card_Reader_Suprema_With_Boom_Gate:
                case DeviceConnection.DevicesType.ISO_Card_Reader_Suprema_With_Boom_Gate_Vehicle_GateIn:
                case DeviceConnection.DevicesType.ISO_Card_Reader_Suprema_With_Boom_Gate_Vehicle_GateOut:
                case DeviceConnection.DevicesType.ISO_Card_Reader_Suprema_With_Gate_Relay_Vehicle_GateIn:
                case DeviceConnection.DevicesType.ISO_Card_Reader_Suprema_With_Gate_Relay_Vehicle_GateOut:
                    return DeviceType.supremaXPass;
                default:
                    return DeviceType.unknowType;
            }
        }

        /// <summary>
        /// Like the other flag readers, a device missing from the table counts as false.
        /// </summary>
        public static bool IsParkingLotControler(DataTable dtDevices, string idDevice)
        {
            DataRow row = FindRow(dtDevices, idDevice);
            return row != null && Convert.ToBoolean(row["isParkingLotControler"]);
        }

        public static bool MustDeviceProcessMoviments(DataTable dtDevices, string idDevice)
        {
            DataRow row = FindRow(dtDevices, idDevice);
            return row != null && Convert.ToBoolean(row["processMoviments"]);
        }

        public static string GetDeviceName(DataTable dtDevices, string idDevice)
        {
            DataRow row = FindRow(dtDevices, idDevice);
            return row != null ? row["name"].ToString() : "";
        }

        public static FingerPrints.FPrintType GetFingerPrintType(DeviceType devType)
        {
            // The default covers every member not listed, unknowType and kimaldi included, so a
            // new Suprema or Anviz member must be added here or it gets zk templates.
            switch (devType)
            {
                case DeviceType.anvizA300:
                case DeviceType.anvizT50:
                case DeviceType.anvizUSB:
                case DeviceType.anvizVF30:
                case DeviceType.AnvizReaderBio:
                    return FingerPrints.FPrintType.anviz;
                case DeviceType.supremaBioStation:
                case DeviceType.supremaBioLite:
                case DeviceType.supremaUSB:
                case DeviceType.supremaBioEntry:
                case DeviceType.supremaBioEntryW:
                case DeviceType.supremaBioStation2:
                case DeviceType.supremaDStation:
                case DeviceType.supremaFaceStation:
                case DeviceType.supremaXPass:
                case DeviceType.supremaXPassSlim:
                case DeviceType.supremaXStation:
                case DeviceType.supremaBioEntry2:
                case DeviceType.BioFaceSuprema:
                case DeviceType.BioFaceSuprema_QRCode:
                case DeviceType.BioFaceSuprema_Vehicle_GateIn:
                case DeviceType.BioFaceSuprema_Vehicle_GateOut:
                case DeviceType.BioFaceSuprema_With_Gate_Relay:
                case DeviceType.ISO_Card_Reader_Suprema:
                case DeviceType.ISO_Card_Reader_Suprema_With_Gate_Relay:
                case DeviceType.BioEntry_Plus_Suprema:
                case DeviceType.BioEntry_Plus_Suprema_With_Gate_Relay:
                case DeviceType.ControlCardTarjooSuprema:
                case DeviceType.ISO_Card_Reader_Suprema_Only_Read_Cards_Without_Door_Controler:
                case DeviceType.ISO_Card_Reader_Suprema_Slim:
                case DeviceType.ISO_Card_Reader_Suprema_With_Gate_Relay_Slim:
                case DeviceType.ISO_Card_Reader_Suprema_Slim_Controled_Access:
                case DeviceType.Handpunch_BioStation2:
                case DeviceType.IDFace_Suprema:
                    return FingerPrints.FPrintType.suprema;
                default:
                    return FingerPrints.FPrintType.zk;
            }
        }

        private static DataRow FindRow(DataTable devices, string idDevice)
        {
            // Doubling single quotes keeps an id containing ' from breaking the filter expression;
            // when several rows match, the first one is used.
            DataRow[] rows = devices.Select("idDevices = '" + idDevice.Replace("'", "''") + "'");
            return rows.Length > 0 ? rows[0] : null;
        }
    }
}
