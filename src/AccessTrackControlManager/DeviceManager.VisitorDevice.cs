/*
 * Pushes one visitor, looked up by enroll number, to the access device registered under deviceID
 * in _deviceList, and records the visitor-device link through Devices. After making sure the
 * connection is up, ZK access-panel devices only get the database link, while every other device
 * gets user info, fingerprints, an optional face and, for a fixed set of device types, a full user
 * record with a time zone. The validity window comes from the visitor's own schedule for the
 * device, or else from the first of its groups that has one. A successful write ends by passing
 * that schedule to ScheduleToInBioVisitor.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Data;
using System.Threading;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using DeviceConnections;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        #region DevicesMmnagement

        /// <summary>
        /// Returns true when the visitor was written, or when no work is needed; returns false for
        /// an unknown device, a connection that stays down, or a failed user-info write.
        /// </summary>
        public bool SetVisitorDevice(string deviceID, int enrollNumber, bool hasPassword, bool hasCard, bool hasFingerPrint, bool hasFace, bool hasAccess, int privilege, int doorsInBio, bool hasPalm)
        {
            // A deviceID of "0" is treated as done and returns true before any lookup or
            // connection work.
            if (deviceID == "0")
                return true;
            if (_deviceList.ContainsKey(deviceID))
            {
                var connection = (DeviceConnection)_deviceList[deviceID];
                // Makes one reconnect attempt, with a 100 ms pause before and after it, and then
                // checks the connection again instead of retrying.
                if (!connection.Connected)
                {
                    Thread.Sleep(100);
                    connection.ConnectEthernet();
                    Thread.Sleep(100);
                }
                if (!connection.Connected)
                {
                    AccessUtils.AccessUtils.Log.Debug("Device is not connected: " + connection.Name);
                    return false;
                }
                // Last communication is updated only once the connection is known to be up, before
                // any data is sent.
                UpdateDeviceLastCommunication(deviceID);
                var visitors = new Visitors();
                var devices = new Devices();
                // The visitor must exist, because row 0 is read with no row-count check; its
                // idVisitors is the key for the fingerprint, face, schedule and device-link
                // lookups that follow.
                DataTable dtVisitorsData = visitors.GetVisitorFromNumber(enrollNumber, false);
                string idVisitors = dtVisitorsData.Rows[0]["idVisitors"].ToString();
                // For these device types nothing is sent to the hardware: the visitor is only
                // linked to the device in the database, and the method returns true.
                if (connection.DeviceType == DeviceConnection.DevicesType.Zkaccess ||
                    connection.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.Zkaccess ||
                    connection.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ZKEM800)
                {
                    // The existence check keeps a repeated call from adding a second link row for
                    // the same visitor and device.
                    if (!devices.IsVisitorAlreadyInDevice(connection.IdDevice, idVisitors))
                    {
                        devices.AddVisitorToDevice(idVisitors, connection.IdDevice, doorsInBio, privilege,
                            Convert.ToInt32(hasPassword), Convert.ToInt32(hasCard), Convert.ToInt32(hasFingerPrint),
                            Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(hasAccess),
                            enrollNumber);
                    }
                    return true;
                }
                string name = dtVisitorsData.Rows[0]["name"].ToString();
                // Names longer than 8 characters keep only their first 8, so "ABCDEFGHIJ" is sent
                // as "ABCDEFGH".
                if (name.Length > 8)
                {
                    name = name.Substring(0, 8);
                }
                int password = 0;
                try
                {
                    // If the password column can't be converted, for example when it is DBNull or
                    // not numeric, the exception is swallowed and the password stays 0.
                    password = Convert.ToInt32(dtVisitorsData.Rows[0]["password"]);
                }
                catch
                {
                }
                var cardRequisition = new CardRequisition();
                // The card number stays 0 unless all of these hold: the requisition id is a valid
                // GUID, the requisition has at least one row, and hasCard is true.
                uint card = 0;
                int cardPrivilege = 0;
                string idVisitorCardRequisition = dtVisitorsData.Rows[0]["idVisitorCardRequisition"].ToString();
                if (idVisitorCardRequisition != "")
                {
                    Guid guid;
                    bool isValid = Guid.TryParse(idVisitorCardRequisition, out guid);
                    if (isValid)
                    {
                        DataTable cardRequisitionData =
                            cardRequisition.GetVisitorCardRequisition(idVisitorCardRequisition);
                        if (cardRequisitionData != null && cardRequisitionData.Rows.Count > 0 && hasCard)
                        {
                            card = Convert.ToUInt32(cardRequisitionData.Rows[0]["cardNumber"]);
                        }
                    }
                }
                var fp = new FingerPrints();
                DataTable fingerPrints = fp.GetVisitorFingerPrint(idVisitors);
                // When hasFingerPrint is false, or the lookup returns null, the stored templates
                // are replaced by an empty table before filtering.
                if (fingerPrints == null || !hasFingerPrint)
                {
                    fingerPrints = new DataTable();
                }
                var faces = new Faces();
                // Faces are loaded whatever hasFace says, but they are only used further down when
                // hasFace is true.
                var dtFaces = faces.GetEmployeeFace(idVisitors);
                bool tryResult = connection.RefreshData();
                AccessUtils.AccessUtils.Log.Debug("send visitor: " + enrollNumber);
                String startDate = "";
                String endDate = "";
                Schedules visSchedules = new Schedules();
                // The visitor's own schedule for this device at the current time is tried first;
                // if it has no rows, the visitor's groups are tried in list order, and the first
                // group with rows wins.
                DataTable dtVisSchedules = visSchedules.GetTimeZonesVisitorsSchedulesDate(idVisitors, connection.IdDevice,
                    DateTime.Now);
                if (dtVisSchedules == null || dtVisSchedules.Rows.Count == 0)
                {

                    visitors.LoadVisitorData(enrollNumber);
                    visitors.LoadVisGroupsSchedules(DateTime.Now);
                    if(visitors.Groups.ListVisitorsGroups.Count>0)
                    {
                        for (int i = 0; i < visitors.Groups.ListVisitorsGroups.Count; i++)
                        {
                            Groups visGroup = (Groups)visitors.Groups.ListVisitorsGroups[i];
                            dtVisSchedules = visSchedules.GetTimeZonesGroupsSchedulesDate(visGroup.IdGroups, connection.IdDevice,
                            DateTime.Now);
                            if (dtVisSchedules != null && dtVisSchedules.Rows.Count > 0)
                                break;
                        }
                    }
                }
                // Both dates are formatted as yyyyMMdd. A conversion failure is logged, and any
                // date not yet converted stays an empty string, which is what gets sent.
                if (dtVisSchedules != null && dtVisSchedules.Rows.Count > 0)
                {
                    try
                    {
                        startDate = Convert.ToDateTime(dtVisSchedules.Rows[0]["startDate"]).ToString("yyyyMMdd");
                        endDate = Convert.ToDateTime(dtVisSchedules.Rows[0]["endDate"]).ToString("yyyyMMdd");
                    }
                    catch (Exception ex)
                    {
                        AccessUtils.AccessUtils.Log.Error("", ex);
                    }
                }
                // Password and card go out as strings, so missing values are sent as "0". This
                // result decides the return value unless SetCompleteUserInfo replaces it further
                // down.
                bool sucessSetingUserInfo = connection.SetUserInfo(enrollNumber, name, password + "", 0, hasAccess, card + "",
                            hasAccess, "", startDate, endDate);
                AccessUtils.AccessUtils.Log.Debug("sucessSetingUserInfo " + sucessSetingUserInfo);
                tryResult = connection.RefreshData();
                // The database link is added after the push, whether or not SetUserInfo succeeded,
                // and only when no link exists yet.
                if (!devices.IsVisitorAlreadyInDevice(connection.IdDevice, idVisitors))
                {
                    devices.AddVisitorToDevice(idVisitors, connection.IdDevice, doorsInBio, privilege,
                        Convert.ToInt32(hasPassword), Convert.ToInt32(hasCard), Convert.ToInt32(hasFingerPrint),
                        Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(hasAccess),
                        enrollNumber);
                }
                // Each filtered fingerprint is sent according to the device type, and the device
                // data is refreshed after every template.
                ArrayList filteredFps = fp.GetFilteredFingerPrintsList(fingerPrints, connection.DeviceType, idVisitors);
                for (int j = 0; j < filteredFps.Count; j++)
                {
                    bool returnResult = true;
                    var fgp = (FingerPrints)filteredFps[j];
                    if (connection.DeviceType == DeviceConnection.DevicesType.G3 ||
                        connection.DeviceType == DeviceConnection.DevicesType.G3Faceid)
                    {
                        // G3 models are the only ones whose call also passes the raw template
                        // bytes alongside the template string.
                        returnResult = connection.SetEnrollData(enrollNumber, fgp.Index, 0,
                            fgp.TemplateStr, Convert.ToInt32(fgp.Password), fgp.TemplateBytes);
                    }
                    else if (connection.DeviceType == DeviceConnection.DevicesType.SilkBio110Av ||
                             connection.DeviceType == DeviceConnection.DevicesType.ZktecoFaceID ||
                             connection.DeviceType == DeviceConnection.DevicesType.Iface400 ||
                             connection.DeviceType == DeviceConnection.DevicesType.Sillkfacepalm ||
                             connection.DeviceType == DeviceConnection.DevicesType.Iface403 ||
                             connection.DeviceType == DeviceConnection.DevicesType.Iface402 ||
                             connection.DeviceType == DeviceConnection.DevicesType.Iface501 ||
                             connection.DeviceType == DeviceConnection.DevicesType.Nb2001 ||
                             connection.DeviceType == DeviceConnection.DevicesType.D3100 ||
                             connection.DeviceType == DeviceConnection.DevicesType.Mb10 ||
                             connection.DeviceType == DeviceConnection.DevicesType.ZkTecoSingle)
                    {
                        // These device types get no template here; they receive all filtered
                        // fingerprints at once through SetCompleteUserInfo below, and only when
                        // writeTimeZone is true.
                        returnResult = false;
                    }
                    else if (connection.DeviceType == DeviceConnection.DevicesType.S10 ||
                             connection.DeviceType == DeviceConnection.DevicesType.MA300Ultimate)
                    {
                        bool haveFingerprint = false;
                        try
                        {
                            // The device's fingerprint setting is looked up again from the full
                            // device list for every template. A lookup error is logged and treated
                            // as fingerprints disabled, so that template is skipped.
                            haveFingerprint = devices.IsGetFingerPrintsSet(devices.GetAllDevices(), deviceID);
                        }
                        catch (Exception ex)
                        {
                            AccessUtils.AccessUtils.Log.Error("error getFingerPrints: ", ex);
                        }
                        if (haveFingerprint)
                        {
                            returnResult = connection.SetEnrollData(enrollNumber, fgp.Index, 0,
                                fgp.TemplateStr, Convert.ToInt32(fgp.Password));
                            AccessUtils.AccessUtils.Log.Debug(String.Format("result send finger {0} for device: {1}", fgp.Index,
                                returnResult));
                            // After each send there is a 500 ms pause before the next template.
                            Thread.Sleep(500);
                        }
                        else
                            AccessUtils.AccessUtils.Log.Debug("device is inbio but has fingerprint disable, ignore");
                    }
                    else
                    {
                        returnResult = connection.SetEnrollData(enrollNumber, fgp.Index, 0,
                            fgp.TemplateStr, Convert.ToInt32(fgp.Password));
                        AccessUtils.AccessUtils.Log.Debug(String.Format("result send finger {0} for device: {1}", fgp.Index,
                            returnResult));
                        Thread.Sleep(500);
                    }
                    tryResult = connection.RefreshData();
                }
                // Only the first face built from the stored faces is sent, and the length of its
                // template string is passed along with it.
                if (hasFace)
                {
                    ArrayList faceList = faces.BuildFaceList(enrollNumber.ToString(), dtFaces,
                        Devices.DeviceType.SchemaBioVisitorsBiopad);
                    if (faceList.Count > 0)
                    {
                        var face = (Faces)faceList[0];
                        connection.SetFace(connection.MachineNumber, enrollNumber, 50, face.TemplateStr,
                            face.TemplateStr.Length);
                    }
                }
                // These are the same device types that skipped per-template sends in the loop
                // above; they get one complete user record, which includes the fingerprints and a
                // time zone.
                if (connection.DeviceType == DeviceConnection.DevicesType.SilkBio110Av ||
                    connection.DeviceType == DeviceConnection.DevicesType.Sillkfacepalm ||
                    connection.DeviceType == DeviceConnection.DevicesType.ZktecoFaceID ||
                    connection.DeviceType == DeviceConnection.DevicesType.Nb2001 ||
                    connection.DeviceType == DeviceConnection.DevicesType.Iface400 ||
                    connection.DeviceType == DeviceConnection.DevicesType.Iface403 ||
                    connection.DeviceType == DeviceConnection.DevicesType.Iface402 ||
                    connection.DeviceType == DeviceConnection.DevicesType.Iface501 ||
                    connection.DeviceType == DeviceConnection.DevicesType.D3100 ||
                    connection.DeviceType == DeviceConnection.DevicesType.Mb10 ||
                    connection.DeviceType == DeviceConnection.DevicesType.ZkTecoSingle)
                {
                    var maxFingerPrintSize = 768;
                    // The time zone defaults to 255. A schedule's NumberTimeZones replaces it
                    // unless that number is 1: a value of 3 gives 3, while a value of 1 leaves
                    // 255.
                    int timeZone = 255;
                    bool writeTimeZone = true;
                    // A missing FCP setting converts to false, so the full record is always
                    // written with time zone 255. When the setting is true, the record is written
                    // only if a visitor or group schedule is found.
                    if (Convert.ToBoolean(ConfigurationManager.AppSettings["FCP"]))
                    {
                        writeTimeZone = false;
                        Schedules schedules = new Schedules();
                        DataTable visitorsSchedules = schedules.GetTimeZonesVisitorsSchedulesDate(idVisitors, deviceID, DateTime.Now);
                        if (visitorsSchedules != null && visitorsSchedules.Rows.Count > 0)
                        {
                            writeTimeZone = true;
                            AccessTimeZone accessTimeZone = new AccessTimeZone();
                            accessTimeZone.LoadAccessTimeZone(visitorsSchedules.Rows[0]["idTimeZones"].ToString());
                            if (accessTimeZone.NumberTimeZones != 1)
                            {
                                timeZone = accessTimeZone.NumberTimeZones;
                            }
                        }
                        else
                        {
                            // Unlike the earlier loop over all groups, this fallback looks only at
                            // the first group row returned for the visitor.
                            Groups visitorGroup = new Groups();
                            DataTable visitorGroups = visitorGroup.GetAllGroupsFromOneVisitor(idVisitors);
                            if (visitorGroups != null && visitorGroups.Rows.Count > 0)
                            {
                                string visitorGroupId = visitorGroups.Rows[0]["idGroups"].ToString();
                                visitorsSchedules = schedules.GetTimeZonesGroupsSchedulesDate(visitorGroupId, deviceID, DateTime.Now);
                                if (visitorsSchedules != null && visitorsSchedules.Rows.Count > 0)
                                {
                                    writeTimeZone = true;
                                    AccessTimeZone accessTimeZone = new AccessTimeZone();
                                    accessTimeZone.LoadAccessTimeZone(visitorsSchedules.Rows[0]["idTimeZones"].ToString());
                                    if (accessTimeZone.NumberTimeZones != 1)
                                    {
                                        timeZone = accessTimeZone.NumberTimeZones;
                                    }
                                }
                            }
                        }
                    }
                    if (writeTimeZone)
                    {
                        // This overwrites the SetUserInfo result, so for these device types the
                        // return value depends on this call. The filteredFps count is passed
                        // together with their bytes, each capped by maxFingerPrintSize, while
                        // cardPrivilege stays 0.
                        sucessSetingUserInfo =
                            connection.SetCompleteUserInfo(enrollNumber, name, password, hasAccess, privilege, card,
                                filteredFps.Count, FingerprintsToBytes(filteredFps, maxFingerPrintSize), cardPrivilege, timeZone, new byte[0]);
                    }
                }
                // On success the schedule table found earlier is passed on even if it is null or
                // empty, so ScheduleToInBioVisitor must cope with both; on failure no schedule is
                // sent.
                if (sucessSetingUserInfo)
                {
                    ScheduleToInBioVisitor(connection, idVisitors, enrollNumber,
                        doorsInBio, dtVisSchedules);
                    return true;
                }
                else
                    return false;
            }
            else
                return false;
        }

        #endregion DevicesMmnagement
    }
}
