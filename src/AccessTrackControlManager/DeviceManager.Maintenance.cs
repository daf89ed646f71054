/*
 * Runs maintenance on access devices held in _deviceList and enforces access zone capacity. The
 * capacity check finds a zone and counts the rows from the visitor and employee last-movement
 * queries over the zone's devices. At or above maxCapacity, it saves each Inbio authorization
 * whose pin is not among those rows, then sends a code 2 request for that pin. Below the limit, it
 * sends the saved records back with code 1. RestartDevice, SendInbioInformation and ClearAllData
 * return false unless the id is found and the device is connected, while CheckDevices walks every
 * device of _acTrack.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DeviceConnections;
using AccessLogic;
using AccessLogic.AccessEntities;
using AccessLogic.AccessDevices;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        /// <summary>
        /// A non-empty idZones takes precedence, and idDevice is used only when idZones is empty.
        /// Only the first returned zone row is checked, and a maxCapacity of zero or less switches
        /// the check off.
        /// </summary>
        public void CheckAccessZoneCapacity(string idDevice, string idZones)
        {
            string strLine = "";

            Zones zones = new Zones();
            DataTable dt = null;

            if (idZones != "")
            {
                dt = zones.getAccessZonesById(idZones);
            }
            else
            {
                dt = zones.getAccessZonesByDevice(idDevice);
            }

            if (dt != null && dt.Rows.Count > 0)
            {
                int maxCapacity = Convert.ToInt32(dt.Rows[0]["maxCapacity"]);

                string idAccessZones = dt.Rows[0]["idAccessZones"].ToString();

                if (maxCapacity > 0)
                {
                    DataTable dtInZone = zones.GetAllAccessZonesDevices(idAccessZones);

                    string idDevs = "";

                    if (dtInZone != null && dtInZone.Rows.Count > 0)
                    {
                        for (int i = 0; i < dtInZone.Rows.Count; i++)
                        {
                            if (idDevs != "")
                                idDevs += ", ";

                            // Builds a quoted, comma-separated id list, e.g. devices A and B give
                            // 'A', 'B', which both last-movement queries receive.
                            idDevs += String.Format("'{0}'", dtInZone.Rows[i]["idDevices"].ToString());
                        }

                        EmployeeMoviments emp = new EmployeeMoviments();
                        VisitorMoviments vis = new VisitorMoviments();

                        DataTable dtVisitorInZone = vis.GetVisitorsLastMoviment(idDevs);
                        DataTable dtEmployeeInZone = emp.GetEmployeesLastMoviment(idDevs);

                        if (dtVisitorInZone != null && dtEmployeeInZone != null)
                        {
                            // Occupancy is visitor rows plus employee rows: with maxCapacity 10, 6
                            // visitors and 4 employees reach the limit and take the removal
                            // branch, while 9 in total takes the restore branch. If either table
                            // is null, neither branch runs.
                            if ((dtVisitorInZone.Rows.Count + dtEmployeeInZone.Rows.Count) >= maxCapacity)
                            {
                                string listUser = "";

                                // Each returned number is appended as "n;", so numbers 12 and 7
                                // give "12;7;".
                                foreach (DataRow dr in dtVisitorInZone.Rows)
                                {
                                    listUser += dr["number"] + ";";
                                }

                                foreach (DataRow dr in dtEmployeeInZone.Rows)
                                {
                                    listUser += dr["number"] + ";";
                                }

                                // Remove the authorizations of the users who are not in the zone
                                for (int i = 0; i < dtInZone.Rows.Count; i++)
                                {
                                    // Zone devices that are missing from _deviceList, are not
                                    // Inbio or Inbio4, or are not connected are skipped here and
                                    // in the restore branch.
                                    if (_deviceList.ContainsKey(dtInZone.Rows[i]["idDevices"].ToString()))
                                    {
                                        DeviceConnection device = (DeviceConnection)(_deviceList[dtInZone.Rows[i]["idDevices"].ToString()]);

                                        if ((device.DeviceType == DeviceConnection.DevicesType.DEV_Inbio || device.DeviceType == DeviceConnection.DevicesType.DEV_Inbio4) &&
                                            device.Connected)
                                        {
                                            // strLine receives the reply to the "*" request; it is
                                            // split on carriage returns, and any "\n" left in a
                                            // piece is removed below.
                                            device.InbioData(0, "userauthorize", "*", "", "", out strLine);

                                            string[] lines = strLine.Split('\r');

                                            foreach (string line in lines)
                                            {
                                                // Lines containing "Pin" or a NUL character are
                                                // skipped; every other line is read as at least
                                                // three comma-separated fields: pin, timezone id,
                                                // door id.
                                                if (line.Contains("Pin") || line.Contains("\0"))
                                                    continue;

                                                string[] split = line.Replace("\n", "").Split(',');
                                                string pin, authorizeTimezone, authorizeDoor;

                                                pin = split[0];
                                                authorizeTimezone = split[1];
                                                authorizeDoor = split[2];

                                                // Wrapping the pin in ";" and prefixing ";" to the
                                                // list makes this match whole entries only: with
                                                // listUser "12;7;", pin 2 searches ";2;" in
                                                // ";12;7;", is not found, and so is not taken as
                                                // part of 12.
                                                if (!(";" + listUser).Contains(";" + pin + ";"))
                                                {
                                                    // The record is rebuilt in
                                                    // Pin=\tAuthorizeTimezoneId=\tAuthorizeDoorId= form
                                                    // and stored for this device before the code 2 call,
                                                    // so the restore branch can later send the same text
                                                    // back.
                                                    string st = String.Format("Pin={0}\tAuthorizeTimezoneId={1}\tAuthorizeDoorId={2}\r\n", pin, authorizeTimezone, authorizeDoor);

                                                    zones.AddDevicesInbioAuthorizations(device.IdDevice, st);

                                                    string outString;

                                                    device.InbioData(2, "userauthorize", "Pin=" + pin, "", "", out outString);

                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Restore the authorizations removed while the zone was full
                                for (int i = 0; i < dtInZone.Rows.Count; i++)
                                {
                                    if (_deviceList.ContainsKey(dtInZone.Rows[i]["idDevices"].ToString()))
                                    {
                                        DeviceConnection device = (DeviceConnection)(_deviceList[dtInZone.Rows[i]["idDevices"].ToString()]);

                                        if ((device.DeviceType == DeviceConnection.DevicesType.DEV_Inbio || device.DeviceType == DeviceConnection.DevicesType.DEV_Inbio4) &&
                                            device.Connected)
                                        {
                                            DataTable dtAuthorizationsToRemove = zones.GetDevicesInbioAuthorizations(dtInZone.Rows[i]["idDevices"].ToString());

                                            if (dtAuthorizationsToRemove != null && dtAuthorizationsToRemove.Rows.Count > 0)
                                            {
                                                foreach (DataRow dr in dtAuthorizationsToRemove.Rows)
                                                {
                                                    // A stored row is deleted only when the device call
                                                    // returns true, so records it did not accept stay
                                                    // stored and are retried on the next check that
                                                    // finds the zone below capacity.
                                                    if (device.InbioData(1, "userauthorize", dr["strData"].ToString(), "", "", out strLine))
                                                    {
                                                        zones.DeleteDevicesInbioAuthorizations(dr["idDevicesInbioAuthorizations"].ToString());
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the device's own Restart result, or false when the id is unknown or the device
        /// is not connected.
        /// </summary>
        public bool RestartDevice(string idDevice)
        {
            if (_deviceList.ContainsKey(idDevice))
            {
                DeviceConnection device = (DeviceConnection)(_deviceList[idDevice]);

                if (device.Connected)
                    return device.Restart();
            }

            return false;
        }

        public void UpdateDeviceLastCommunication(string idDevices)
        {
            Devices dev = new Devices();
            dev.UpdateDevicesLastCommunication(idDevices);
        }

        /// <summary>
        /// Iterates _acTrack's device collection rather than _deviceList, skips ADMS and
        /// disconnected devices, and updates the last-communication value only when CheckConnection
        /// returns true.
        /// </summary>
        public void CheckDevices()
        {
            Devices da = new Devices();

            foreach (string key in _acTrack.Devs.AllDevices.Keys)
            {
                DeviceConnection device = (DeviceConnection)_acTrack.Devs.AllDevices[key];

                if (device.Connected && !device.IsAdms)
                {
                    if (device.CheckConnection())
                        da.UpdateDevicesLastCommunication(device.IdDevice);
                }
            }
        }

        /// <summary>
        /// Only Inbio and Inbio4 devices qualify; another type, an unknown id or a disconnected
        /// device gives false.
        /// </summary>
        public bool SendInbioInformation(string deviceID)
        {
            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnection device = (DeviceConnection)(_deviceList[deviceID]);

                if (device.DeviceType == DeviceConnection.DevicesType.DEV_Inbio ||
                    device.DeviceType == DeviceConnection.DevicesType.DEV_Inbio4)
                {
                    if (device.Connected)
                    {
                        // The last-communication value is updated before sending, so it changes
                        // even when the send then returns false.
                        UpdateDeviceLastCommunication(deviceID);
                        return device.SendInbioInformation();
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Works for any connected device type and, like SendInbioInformation, updates the
        /// last-communication value first and returns the device's own result.
        /// </summary>
        public bool ClearAllData(string deviceID)
        {
            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnection device = (DeviceConnection)(_deviceList[deviceID]);

                if (device.Connected)
                {
                    UpdateDeviceLastCommunication(deviceID);
                    return device.ClearAllData();
                }
            }

            return false;
        }
    }
}
