/*
 * Handles reader and button events for gates and ticket printing, using the device, gate, visitor
 * and employee tables. A ticket button press on a device either prints a numbered barcode ticket
 * and records it against a new visitor, or, for the emergency code, stores a device alert. Each
 * barcode is the stored last ticket number plus one, padded to 12 digits, with a weighted check
 * digit added as a 13th digit. The schedule handlers read a gate's weekly open and close times
 * through checkIfNeedToProcessSchedule and open or close relays based on that window and the
 * gate's stored lastOpen and lastClose times. UHF tag reads check the employee's access, open the
 * gate relay if access is allowed, and broadcast a movement event to TCP clients.
 */
using System;
using System.Collections;
using System.Data;
using AccessLogic;
using AccessLogic.AccessEntities;
using AccessUtils;
using DeviceConnections;
using ThermalDotNet;
using TCP_Messages;
using TCP_Messages.ServerToClientMessages;

namespace AccessTrackControlManager
{
    /// <summary>
    /// AccessTrack device manager
    /// </summary>
    public partial class DeviceManager
    {
        #region "Structs, Delegates & Objects"

        /// <summary>
        /// Handles a ticket-terminal button event. The button code picks the printer column, or for
        /// "1000" raises an alert. Otherwise it builds the next barcode, prints it, creates a
        /// visitor for it, logs the ticket and stores the barcode as the new last ticket number.
        /// The steps must run in this order: if printing throws, nothing after it is written, so no
        /// visitor, ticket row or counter change is left for a ticket that failed to print.
        /// </summary>
        private void _device_OnKimaldiButtonClick(object sender, DeviceConnections.CardVerifyKimaldiButtonClickEventArgs e)
        {
            // Any exception in the handler, including barcode parsing or database errors, is
            // logged below and the event ends without rethrowing.
            try
            {
                // Update Device Last Communication
                UpdateDeviceLastCommunication(e.IdDevice);

                AccessLogic.AccessEntities.Visitors visitors = new AccessLogic.AccessEntities.Visitors();
                AccessLogic.AccessDevices.Devices devices = new AccessLogic.AccessDevices.Devices();

                AccessUtils.AccessUtils.Log.Debug("_device_OnKimaldiButtonClick started ");
                string ButtonClicked = e.ButtonClicked;
                string IdDevice = e.IdDevice;
                AccessUtils.AccessUtils.Log.Debug("ButtonClicked:  " + ButtonClicked);
                AccessUtils.AccessUtils.Log.Debug("IdDevice:  " + IdDevice);
                // Only the first row of the device's ticket configuration is read. A null or empty
                // table sends the handler to the error log at the end.
                DataTable devicesDT = devices.getDevicesTickets(IdDevice);
                if (devicesDT != null && devicesDT.Rows.Count > 0)
                {
                    string printerDriver = devicesDT.Rows[0]["printerDriver"].ToString();
                    // Button 1's printer is the default, so any button code not matched below
                    // prints to button 1's printer.
                    string printerName = devicesDT.Rows[0]["printerNameButton1"].ToString();
                    // Button codes arrive as strings and are matched exactly: "1", "10" and "100"
                    // choose a printer, and "1000" is the emergency key.
                    if (ButtonClicked == "1")
                    {
                        printerName = devicesDT.Rows[0]["printerNameButton1"].ToString();
                    }
                    else if (ButtonClicked == "10")
                    {
                        printerName = devicesDT.Rows[0]["printerNameButton2"].ToString();
                    }
                    else if (ButtonClicked == "100")
                    {
                        printerName = devicesDT.Rows[0]["printerNameButton3"].ToString();
                    }
                    else if (ButtonClicked == "1000")
                    {
                        // The emergency key writes an alert with the device name and the current
                        // time (HH:mm) and date (dd-MM-yyyy). It then returns before anything is
                        // printed, stored or counted.
                        string deviceName = devices.getDeviceName(IdDevice);
                        devices.InsertDeviceAlert(IdDevice, "Foi ativada a chave de emergência no terminal " + deviceName + " às " + DateTime.Now.ToString("HH:mm") + " do dia " + DateTime.Now.ToString("dd-MM-yyyy") + "!", DateTime.Now);
                        return;
                    }
                    // The template path goes to the printer call together with the driver and
                    // printer name chosen above.
                    string templateLocation = devicesDT.Rows[0]["templateLocation"].ToString();

                    AccessUtils.AccessUtils.Log.Debug("printerDriver:  " + printerDriver);
                    AccessUtils.AccessUtils.Log.Debug("printerName:  " + printerName);
                    AccessUtils.AccessUtils.Log.Debug("templateLocation:  " + templateLocation);

                    string barcodeValue = "";
                    bool existsValue = true;
                    // One table row holds the last ticket number issued. Whether that row exists
                    // decides, further down, whether the new number updates it or inserts it.
                    DataTable visitorsPrintTickets = visitors.GetVisitorsPrintTicketsLastNumber();
                    if (visitorsPrintTickets != null && visitorsPrintTickets.Rows.Count > 0)
                    {
                        barcodeValue = visitorsPrintTickets.Rows[0]["ticketNumber"].ToString();
                        // Numbers saved by this handler already carry the appended check digit and
                        // are 13 characters long. Cutting to 12 characters removes that digit
                        // before the increment.
                        if (barcodeValue.Length > 12)
                        {
                            // Trim string
                            barcodeValue = barcodeValue.Substring(0, 12);
                        }
                        // A shorter stored number is left-padded with zeros so that the check
                        // digit step always gets 12 characters.
                        while (barcodeValue.Length < 12)
                        {
                            barcodeValue = "0" + barcodeValue;
                        }
                        // A stored value with non-digit characters makes Convert.ToInt64 throw,
                        // which ends the handler in the catch. Example: a stored "0000000000417"
                        // is cut to "000000000041", parsed as 41, incremented to 42 and padded to
                        // "000000000042".
                        long lastValue = Convert.ToInt64(barcodeValue);
                        lastValue++;
                        barcodeValue = lastValue.ToString().PadLeft(12, '0');
                    }
                    else
                    {
                        // With no stored number, this fixed starting value is used. existsValue is
                        // set to false so that the new counter row is inserted instead of updated.
                        barcodeValue = "560000000000";
                        existsValue = false;
                    }
                    // Adds the 13th digit. Example: "000000000042" gives the weighted sum 4×1 +
                    // 2×3 = 10, which is a multiple of 10, so the check digit is 0 and the barcode
                    // is "0000000000420".
                    barcodeValue = calculateBarcodeCheckDigit(barcodeValue);
                    AccessUtils.AccessUtils.Log.Debug("barcodeValue:  " + barcodeValue);

                    // The ticket is printed before any database write. If the print call throws,
                    // the catch skips the visitor, ticket and counter writes below.
                    PrintObject prnObj = new PrintObject(PrintObject.PrinterType.USB);
                    prnObj.printTicketToTicketing(barcodeValue, printerDriver, printerName, templateLocation);

                    int visitorNumber = visitors.GetNextVisitorNumber();
                    AccessUtils.AccessUtils.Log.Debug("GetNextVisitorNumber:  " + visitorNumber);

                    // Passed as a string in the visitor type position of AddOrUpdateVisitor.
                    int typeEmployees = 1;

                    // Add Visitor
                    string idVisitor = visitors.AddOrUpdateVisitor(visitorNumber, barcodeValue, string.Empty, typeEmployees.ToString(), AccessUtils.Oids.oidDocuments,
                        string.Empty, string.Empty, string.Empty, true, true, AccessUtils.Oids.oidUsers, true, 0, AccessUtils.Oids.oidVisitors,
                        AccessUtils.Oids.oidCardProfile, 0, DateTime.Now.AddYears(-10), string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
                        string.Empty, string.Empty, DateTime.Now, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, DateTime.Now,
                        DateTime.Now, DateTime.Now, string.Empty, false, false);
                    AccessUtils.AccessUtils.Log.Debug("idVisitor:  " + idVisitor);

                    // Links the printed barcode to the sending device and to the id returned for
                    // the visitor just stored, timestamped now.
                    visitors.AddVisitorsPrintTickets(barcodeValue, IdDevice, idVisitor, DateTime.Now);

                    // Keeps a single last-number row: it is updated when it was read above and
                    // inserted when it was missing. The 13-digit value stored here is what the
                    // next press trims back to 12.
                    if (existsValue)
                    {
                        visitors.UpdateVisitorsPrintTicketsLastNumber(barcodeValue);
                    }
                    else
                    {
                        visitors.AddVisitorsPrintTicketsLastNumber(barcodeValue);
                    }
                }
                else
                {
                    // Without a ticket configuration for the device, the button press only
                    // produces this log entry.
                    AccessUtils.AccessUtils.Log.Error("There is no device tickets configuration in database for device with id " + IdDevice);
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("error process button click on kimaldi: " + ex.Message, ex);
            }

        }

        /// <summary>
        /// Computes a 12-digit weighted check digit and returns the input with that digit appended.
        /// Digits at even positions count once and digits at odd positions count three times. The
        /// input needs at least 12 decimal digit characters: a shorter string throws
        /// IndexOutOfRangeException, and a non-digit makes int.Parse throw. Only the first 12
        /// characters are weighed, but the whole input string is returned with the digit added.
        /// </summary>
        private string calculateBarcodeCheckDigit(string code)
        {
            int[] values = new int[12];
            values[0] = int.Parse(code[0].ToString());
            values[1] = int.Parse(code[1].ToString()) * 3;
            values[2] = int.Parse(code[2].ToString());
            values[3] = int.Parse(code[3].ToString()) * 3;
            values[4] = int.Parse(code[4].ToString());
            values[5] = int.Parse(code[5].ToString()) * 3;
            values[6] = int.Parse(code[6].ToString());
            values[7] = int.Parse(code[7].ToString()) * 3;
            values[8] = int.Parse(code[8].ToString());
            values[9] = int.Parse(code[9].ToString()) * 3;
            values[10] = int.Parse(code[10].ToString());
            values[11] = int.Parse(code[11].ToString()) * 3;

            int sum = values[0] + values[1] + values[2] + values[3] + values[4] + values[5] +
                      values[6] + values[7] + values[8] + values[9] + values[10] + values[11];
            // Gives the amount needed to reach the next multiple of 10. Example: sum 23 → 23 % 10
            // = 3 → 10 - 3 = 7, so the check digit is 7.
            int mod = 10 - (sum % 10);
            int checkDigit = mod % 10; // this takes care of the special case where sum is multiple of 10.
            // The digit is appended as text, so a 12-character input becomes 13 characters.
            return code + checkDigit;
        }

        /// <summary>
        /// Works out today's open and close window for a gate from its weekday flags and times, and
        /// returns whether the current time falls inside that window. hasSchedule reports whether
        /// today is an open day, whether or not the current time is in the window. The schedule
        /// handlers use all three out values: startDate decides when to re-open and endDate limits
        /// when to close.
        /// </summary>
        private bool checkIfNeedToProcessSchedule(DataRow gateRow, out DateTime startDate, out DateTime endDate, out bool hasSchedule)
        {
            // Both bounds default to midnight today, so a day with no schedule, or a row that
            // fails to convert, gives an empty window and the method returns false.
            startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);
            endDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);
            hasSchedule = false;
            // All seven flags and fourteen times are read before today's day is checked. A null or
            // bad value in any column, even another day's, throws here, leaves the defaults in
            // place and hasSchedule false, and is only logged.
            try
            {
                bool openMonday = Convert.ToBoolean(gateRow["openMonday"]);
                bool openTuesday = Convert.ToBoolean(gateRow["openTuesday"]);
                bool openWednesday = Convert.ToBoolean(gateRow["openWednesday"]);
                bool openThursday = Convert.ToBoolean(gateRow["openThursday"]);
                bool openFriday = Convert.ToBoolean(gateRow["openFriday"]);
                bool openSaturday = Convert.ToBoolean(gateRow["openSaturday"]);
                bool openSunday = Convert.ToBoolean(gateRow["openSunday"]);

                // Only the hour, minute and second of these stored times are used; they are moved
                // onto today's date inside the switch.
                DateTime openGateTimeMonday = Convert.ToDateTime(gateRow["openGateTimeMonday"]);
                DateTime closeGateTimeMonday = Convert.ToDateTime(gateRow["closeGateTimeMonday"]);
                DateTime openGateTimeTuesday = Convert.ToDateTime(gateRow["openGateTimeTuesday"]);
                DateTime closeGateTimeTuesday = Convert.ToDateTime(gateRow["closeGateTimeTuesday"]);
                DateTime openGateTimeWednesday = Convert.ToDateTime(gateRow["openGateTimeWednesday"]);
                DateTime closeGateTimeWednesday = Convert.ToDateTime(gateRow["closeGateTimeWednesday"]);
                DateTime openGateTimeThursday = Convert.ToDateTime(gateRow["openGateTimeThursday"]);
                DateTime closeGateTimeThursday = Convert.ToDateTime(gateRow["closeGateTimeThursday"]);
                DateTime openGateTimeFriday = Convert.ToDateTime(gateRow["openGateTimeFriday"]);
                DateTime closeGateTimeFriday = Convert.ToDateTime(gateRow["closeGateTimeFriday"]);
                DateTime openGateTimeSaturday = Convert.ToDateTime(gateRow["openGateTimeSaturday"]);
                DateTime closeGateTimeSaturday = Convert.ToDateTime(gateRow["closeGateTimeSaturday"]);
                DateTime openGateTimeSunday = Convert.ToDateTime(gateRow["openGateTimeSunday"]);
                DateTime closeGateTimeSunday = Convert.ToDateTime(gateRow["closeGateTimeSunday"]);

                // Only today's weekday case fills the window. A day whose open flag is false keeps
                // the midnight defaults.
                switch (DateTime.Now.DayOfWeek)
                {
                    case DayOfWeek.Monday:
                        {
                            if (openMonday)
                            {
                                hasSchedule = true;
                                startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, openGateTimeMonday.Hour, openGateTimeMonday.Minute, openGateTimeMonday.Second);
                                endDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, closeGateTimeMonday.Hour, closeGateTimeMonday.Minute, closeGateTimeMonday.Second);
                            }
                            break;
                        }
                    case DayOfWeek.Tuesday:
                        {
                            if (openTuesday)
                            {
                                hasSchedule = true;
                                startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, openGateTimeTuesday.Hour, openGateTimeTuesday.Minute, openGateTimeTuesday.Second);
                                endDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, closeGateTimeTuesday.Hour, closeGateTimeTuesday.Minute, closeGateTimeTuesday.Second);
                            }
                            break;
                        }
                    case DayOfWeek.Wednesday:
                        {
                            if (openWednesday)
                            {
                                hasSchedule = true;
                                startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, openGateTimeWednesday.Hour, openGateTimeWednesday.Minute, openGateTimeWednesday.Second);
                                endDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, closeGateTimeWednesday.Hour, closeGateTimeWednesday.Minute, closeGateTimeWednesday.Second);
                            }
                            break;
                        }
                    case DayOfWeek.Thursday:
                        {
                            if (openThursday)
                            {
                                hasSchedule = true;
                                startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, openGateTimeThursday.Hour, openGateTimeThursday.Minute, openGateTimeThursday.Second);
                                endDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, closeGateTimeThursday.Hour, closeGateTimeThursday.Minute, closeGateTimeThursday.Second);
                            }
                            break;
                        }
                    case DayOfWeek.Friday:
                        {
                            if (openFriday)
                            {
                                hasSchedule = true;
                                startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, openGateTimeFriday.Hour, openGateTimeFriday.Minute, openGateTimeFriday.Second);
                                endDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, closeGateTimeFriday.Hour, closeGateTimeFriday.Minute, closeGateTimeFriday.Second);
                            }
                            break;
                        }
                    case DayOfWeek.Saturday:
                        {
                            if (openSaturday)
                            {
                                hasSchedule = true;
                                startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, openGateTimeSaturday.Hour, openGateTimeSaturday.Minute, openGateTimeSaturday.Second);
                                endDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, closeGateTimeSaturday.Hour, closeGateTimeSaturday.Minute, closeGateTimeSaturday.Second);
                            }
                            break;
                        }
                    case DayOfWeek.Sunday:
                        {
                            if (openSunday)
                            {
                                hasSchedule = true;
                                startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, openGateTimeSunday.Hour, openGateTimeSunday.Minute, openGateTimeSunday.Second);
                                endDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, closeGateTimeSunday.Hour, closeGateTimeSunday.Minute, closeGateTimeSunday.Second);
                            }
                            break;
                        }
                }

            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error checkIfNeedToProcessSchedule: ", ex);
            }
            // Both comparisons are strict, so the exact open or close instant counts as outside. A
            // close time earlier than the open time gives a window that no moment falls inside.
            if (DateTime.Now > startDate && DateTime.Now < endDate)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Runs a schedule pass over every enabled device of the three listed reader types. It uses
        /// each device's first gate row and takes a callback-style state argument that is never
        /// read. Inside the scheduled window it records an open and triggers the open relay on
        /// every pass. Outside the window it only writes a close timestamp to the gate row and
        /// sends no close command.
        /// </summary>
        private void _device_OnInbioReaderSchedule(object state)
        {
            try
            {
                // The device collection is read directly while it is looped over. One exception
                // anywhere stops the rest of this pass and is logged in the catch.
                foreach (string deviceKey in _acTrack.Devs.AllDevices.Keys)
                {
                    DeviceConnection device = (DeviceConnection)_acTrack.Devs.AllDevices[deviceKey];
                    if (!device.Enable)
                    {
                        continue;
                    }


                    // Devices of other types are left to the other handlers.
                    if (!(device.DeviceType == DeviceConnection.DevicesType.PXN_460I || device.DeviceType == DeviceConnection.DevicesType.PXN_550 || device.DeviceType == DeviceConnection.DevicesType.PN_RU3000))
                    {
                        continue;
                    }
                    Gates gates = new Gates();
                    // Only the first gate row for the device is used. A device with no gate rows
                    // is skipped silently.
                    DataTable gateTable = gates.GetGatesDetailsByDevice(device.IdDevice);
                    if (gateTable != null && gateTable.Rows.Count > 0)
                    {
                        DataRow gateRow = gateTable.Rows[0];
                        string deviceIdOpen = gateRow["idDeviceOpen"].ToString();
                        string relayOpen = gateRow["relayOpen"].ToString();
                        // Maps the stored relay id to relay number 1 to 4. An id that matches none
                        // of them leaves relay 0, which is still passed to GrantAccess.
                        int relayOpenInt = 0;
                        if (relayOpen == AccessUtils.Oids.oidRelay1)
                        {
                            relayOpenInt = 1;
                        }
                        else if (relayOpen == AccessUtils.Oids.oidRelay2)
                        {
                            relayOpenInt = 2;
                        }
                        else if (relayOpen == AccessUtils.Oids.oidRelay3)
                        {
                            relayOpenInt = 3;
                        }
                        else if (relayOpen == AccessUtils.Oids.oidRelay4)
                        {
                            relayOpenInt = 4;
                        }
                        string deviceIdClose = gateRow["idDeviceClose"].ToString();
                        string relayClose = gateRow["relayClose"].ToString();

                        bool openHolidays = Convert.ToBoolean(gateRow["openHolidays"]);

                        // A missing or unconvertible lastOpen is treated as one day ago. With a
                        // short openTime, the close check below then treats the gate as having
                        // been open long enough.
                        DateTime lastOpen = DateTime.Now.AddDays(-1);
                        try
                        {
                            lastOpen = Convert.ToDateTime(gateRow["lastOpen"]);
                        }
                        catch
                        {
                            lastOpen = DateTime.Now.AddDays(-1);
                        }
                        DateTime lastClose = DateTime.Now.AddDays(-1);
                        try
                        {
                            lastClose = Convert.ToDateTime(gateRow["lastClose"]);
                        }
                        catch
                        {
                            lastClose = DateTime.Now.AddDays(-1);
                        }

                        // openTime is a number of seconds, added to lastOpen below to decide when
                        // a close is due.
                        int openTime = Convert.ToInt32(gateRow["openTime"]);

                        DateTime openGateDate = DateTime.Now;
                        DateTime closeGateDate = DateTime.Now;
                        bool hasSchedule = false;

                        // The three out values replace the placeholder values set just above.
                        bool needToSchedule = checkIfNeedToProcessSchedule(gateRow, out openGateDate, out closeGateDate, out hasSchedule);

                        bool needToOpenDefault = true;

                        // Inside the window there is no lastOpen check, so every pass updates
                        // lastOpen and calls GrantAccess with 35 as its last argument. Because
                        // lastOpen keeps moving forward, the close checks below stay false while
                        // the window lasts.
                        if (needToSchedule)
                        {
                            needToOpenDefault = false;
                            gates.UpdateGatesLastOpen(gateRow["idGates"].ToString(), DateTime.Now);
                            // The open device is looked up by id in _deviceList. An id that is
                            // missing there gives null, which is then passed to GrantAccess.
                            DeviceConnection deviceToOpen = (DeviceConnection)_deviceList[deviceIdOpen];
                            _acTrack.Devs.GrantAccess(deviceIdOpen, deviceToOpen, relayOpenInt, 35);
                        }


                        if (!needToSchedule && hasSchedule)
                        {
                            // Example: openTime 10, lastOpen 09:00:00, lastClose 08:00, window
                            // 08:00 to 18:00, now 18:05. Then 09:00:10 < 18:05, 08:00 < 18:00 and
                            // 08:00 < 09:00, so lastClose becomes 18:05 and the next pass fails
                            // the last test.
                            if (lastOpen.AddSeconds(openTime) < DateTime.Now && lastClose < closeGateDate && lastClose < lastOpen)
                            {
                                gates.UpdateGatesLastClose(gateRow["idGates"].ToString(), DateTime.Now);
                            }
                        }


                        // needToOpenDefault is true whenever the window check failed, so this
                        // block also runs on scheduled days after the block above. It tests the
                        // same locally read timestamps, without the close-time limit.
                        if (needToOpenDefault)
                        {
                            if (lastOpen.AddSeconds(openTime) < DateTime.Now && lastClose < lastOpen)
                            {
                                gates.UpdateGatesLastClose(gateRow["idGates"].ToString(), DateTime.Now);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error process schedule Inbio reader", ex);
            }
        }

        /// <summary>
        /// Handles a UHF reader schedule tick for one device. It opens the gate's open relay once
        /// per scheduled window and, when the window has passed or no schedule applies and the open
        /// time has elapsed, pulses the close relay. The stored lastOpen and lastClose times are
        /// what limit opening to once per window and closing to once per open. Both relay commands
        /// pass -1 as the last GrantAccess argument.
        /// </summary>
        private void _device_OnUHFReaderSchedule(object sender, UHFReaderSchedule e)
        {
            try
            {
                // Update Device Last Communication
                UpdateDeviceLastCommunication(e.IdDevice);

                // Ticks from these two device ids are ignored after their last-communication time
                // is updated.
                if (e.IdDevice == "eb6ee364-2a31-4285-bc0f-3130361bd346" || e.IdDevice == "156a16be-c65e-4ee0-8d41-ed0d81ece2c2")
                {
                    return;
                }

                Gates gates = new Gates();
                DataTable gateTable = gates.GetGatesDetailsByDevice(e.IdDevice);
                if (gateTable != null && gateTable.Rows.Count > 0)
                {
                    DataRow gateRow = gateTable.Rows[0];
                    string deviceIdOpen = gateRow["idDeviceOpen"].ToString();
                    string relayOpen = gateRow["relayOpen"].ToString();
                    // Open and close relays are mapped separately, because this handler drives
                    // both, possibly on different devices. Unmatched ids stay 0.
                    int relayOpenInt = 0;
                    if (relayOpen == AccessUtils.Oids.oidRelay1)
                    {
                        relayOpenInt = 1;
                    }
                    else if (relayOpen == AccessUtils.Oids.oidRelay2)
                    {
                        relayOpenInt = 2;
                    }
                    else if (relayOpen == AccessUtils.Oids.oidRelay3)
                    {
                        relayOpenInt = 3;
                    }
                    else if (relayOpen == AccessUtils.Oids.oidRelay4)
                    {
                        relayOpenInt = 4;
                    }
                    string deviceIdClose = gateRow["idDeviceClose"].ToString();
                    string relayClose = gateRow["relayClose"].ToString();
                    // Same mapping as the open relay, applied to the close relay used in the two
                    // close branches below.
                    int relayCloseInt = 0;
                    if (relayClose == AccessUtils.Oids.oidRelay1)
                    {
                        relayCloseInt = 1;
                    }
                    else if (relayClose == AccessUtils.Oids.oidRelay2)
                    {
                        relayCloseInt = 2;
                    }
                    else if (relayClose == AccessUtils.Oids.oidRelay3)
                    {
                        relayCloseInt = 3;
                    }
                    else if (relayClose == AccessUtils.Oids.oidRelay4)
                    {
                        relayCloseInt = 4;
                    }

                    bool openHolidays = Convert.ToBoolean(gateRow["openHolidays"]);

                    DateTime lastOpen = DateTime.Now.AddDays(-1);
                    try
                    {
                        lastOpen = Convert.ToDateTime(gateRow["lastOpen"]);
                    }
                    catch
                    {
                        lastOpen = DateTime.Now.AddDays(-1);
                    }
                    DateTime lastClose = DateTime.Now.AddDays(-1);
                    try
                    {
                        lastClose = Convert.ToDateTime(gateRow["lastClose"]);
                    }
                    catch
                    {
                        lastClose = DateTime.Now.AddDays(-1);
                    }

                    int openTime = Convert.ToInt32(gateRow["openTime"]);

                    DateTime openGateDate = DateTime.Now;
                    DateTime closeGateDate = DateTime.Now;
                    bool hasSchedule = false;

                    // startDate and endDate come back as openGateDate and closeGateDate. Their
                    // defaults of DateTime.Now are replaced by the call.
                    bool needToSchedule = checkIfNeedToProcessSchedule(gateRow, out openGateDate, out closeGateDate, out hasSchedule);

                    bool needToOpenDefault = true;

                    if (needToSchedule)
                    {
                        needToOpenDefault = false;
                        // Opens only if the last open was before today's opening time or before
                        // the last close. Later ticks in the same window see lastOpen after both,
                        // so the relay is not pulsed again until a close has been recorded.
                        if (lastOpen < openGateDate || lastOpen < lastClose)
                        {
                            gates.UpdateGatesLastOpen(gateRow["idGates"].ToString(), DateTime.Now);
                            DeviceConnection deviceToOpen = (DeviceConnection)_deviceList[deviceIdOpen];
                            _acTrack.Devs.GrantAccess(deviceIdOpen, deviceToOpen, relayOpenInt, -1);
                        }
                    }

                    if (!needToSchedule && hasSchedule)
                    {
                        // The close is sent only once per open: the updated lastClose is later
                        // than lastOpen on the next tick. lastClose < closeGateDate stops a second
                        // close after today's close time.
                        if (lastOpen.AddSeconds(openTime) < DateTime.Now && lastClose < closeGateDate && lastClose < lastOpen)
                        {
                            gates.UpdateGatesLastClose(gateRow["idGates"].ToString(), DateTime.Now);
                            DeviceConnection deviceToClose = (DeviceConnection)_deviceList[deviceIdClose];
                            _acTrack.Devs.GrantAccess(deviceIdClose, deviceToClose, relayCloseInt, -1);
                        }
                    }

                    // This block is not exclusive with the one above: on a scheduled day outside
                    // the window, both test the same local lastOpen and lastClose values.
                    if (needToOpenDefault)
                    {
                        if (lastOpen.AddSeconds(openTime) < DateTime.Now && lastClose < lastOpen)
                        {
                            gates.UpdateGatesLastClose(gateRow["idGates"].ToString(), DateTime.Now);
                            DeviceConnection deviceToClose = (DeviceConnection)_deviceList[deviceIdClose];
                            // The close goes to the device and relay set up for closing, which may
                            // differ from the device used for opening.
                            _acTrack.Devs.GrantAccess(deviceIdClose, deviceToClose, relayCloseInt, -1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error process schedule UHF", ex);
            }
        }

        /// <summary>
        /// Handles a UHF tag read at a gate device. It looks up the employee linked to the tag,
        /// checks access for the device at the current time, opens the gate relay if access is
        /// allowed, and broadcasts a movement event. A tag read on a device with no gate row does
        /// nothing except update the last-communication time. Each branch creates a movement event,
        /// so one message is broadcast per tag read at a gate.
        /// </summary>
        private void _device_OnTagUHFReceived(object sender, TagUHFReceived e)
        {
            try
            {
                // Update Device Last Communication
                UpdateDeviceLastCommunication(e.IdDevice);

                // The gate row is used here only for the open relay, the open device and its id
                // for the lastOpen update.
                Gates gates = new Gates();
                DataTable gateTable = gates.GetGatesDetailsByDevice(e.IdDevice);
                if (gateTable != null && gateTable.Rows.Count > 0)
                {
                    DataRow gateRow = gateTable.Rows[0];
                    string deviceIdOpen = gateRow["idDeviceOpen"].ToString();
                    string relayOpen = gateRow["relayOpen"].ToString();
                    int relayOpenInt = 0;
                    if (relayOpen == AccessUtils.Oids.oidRelay1)
                    {
                        relayOpenInt = 1;
                    }
                    else if (relayOpen == AccessUtils.Oids.oidRelay2)
                    {
                        relayOpenInt = 2;
                    }
                    else if (relayOpen == AccessUtils.Oids.oidRelay3)
                    {
                        relayOpenInt = 3;
                    }
                    else if (relayOpen == AccessUtils.Oids.oidRelay4)
                    {
                        relayOpenInt = 4;
                    }
                    // The tag number received from the reader is the key used to find the employee
                    // link below.
                    string receivedNumberTag = e.TagNumber;
                    AccessUtils.AccessUtils.Log.Debug("Process tag: " + receivedNumberTag);


                    OnlineMoviments_SC deviceOnlineEvent;

                    Employees emp = new Employees();
                    // An unknown tag gives the denied "DESCONHECIDO" event in the outer else
                    // branch.
                    DataTable empData = emp.GetEmployeeTag(receivedNumberTag);
                    if (empData != null && empData.Rows.Count > 0)
                    {
                        // The employee record is looked up by the id from the tag link. If the tag
                        // points to an employee that no longer returns a row, the event is the
                        // same denied event as for an unknown tag.
                        DataTable empTable = emp.GetEmployee(empData.Rows[0]["idEmployees"].ToString(), false);
                        if (empTable != null && empTable.Rows.Count > 0)
                        {
                            // The employee number, not the id, is what HasEmployeeAccess and the
                            // broadcast event use.
                            int empNumber = Convert.ToInt32(empTable.Rows[0]["number"]);

                            AccessLogic.AccessDevices.Doors empDoor = new AccessLogic.AccessDevices.Doors();
                            Hashtable devicesDoors = new Hashtable();
                            // Fills the hashtable with the doors for this device, keyed by device
                            // id. The access check below reads the entry keyed -1 in that inner
                            // table.
                            devicesDoors = empDoor.GetDeviceDoors(devicesDoors, e.IdDevice);

                            // If the device has no door entry, casting the missing value gives
                            // null and indexing it throws NullReferenceException. The catch then
                            // logs the error, and nothing is opened or broadcast. The access check
                            // also reads the holiday, vacation, absence and tolerance settings
                            // from _acTrack.Param.
                            bool allowed = emp.HasEmployeeAccess(empNumber, e.IdDevice, DateTime.Now, 1, ((AccessLogic.AccessDevices.Doors)((Hashtable)devicesDoors[e.IdDevice])[-1]), _acTrack.Param.AllowAccessOnHolidays, _acTrack.Param.AllowAccessOnVacations, _acTrack.Param.AllowAccessOnAbsences,
                                false, _acTrack.Param.ToleranceEntry, _acTrack.Param.ToleranceOut, true, true, -1, -1, -1, -1, "-1", false);


                            // The movement type and direction used below come from
                            // emp.EmpMoviments, which the event code reads after the access check.
                            if (allowed)
                            {
                                gates.UpdateGatesLastOpen(gateRow["idGates"].ToString(), DateTime.Now);
                                AccessUtils.AccessUtils.Log.Debug("Acesso garantido ao utilizador: " );

                                DeviceConnection deviceToOpen = (DeviceConnection)_deviceList[deviceIdOpen];
                                _acTrack.Devs.GrantAccess(deviceIdOpen, deviceToOpen, relayOpenInt, -1);

                                // Timestamps use "yyyy-MM-dd HH:mm:ss" local time. The event uses
                                // the movement type and direction from the access check.
                                deviceOnlineEvent = new OnlineMoviments_SC(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), empNumber.ToString(), empTable.Rows[0]["name"].ToString(),
                                        AccessLogic.AccessEntities.Moviments.GetMovimentTypeStr(emp.EmpMoviments.MovimentType), e.DeviceName, string.Empty, AccessLogic.AccessEntities.Moviments.GetMovimentDirectionStr(emp.EmpMoviments.MovimentsDirectionType), emp.EmpMoviments.InfoString,
                                        emp.EmpMoviments.MovimentType.ToString(), string.Empty);
                            }
                            else
                            {
                                AccessUtils.AccessUtils.Log.Debug("Utilizador sem permissão de acesso: ");
                                // A denial reports the access-denied type, but it keeps the
                                // direction, info text and raw movement type from
                                // emp.EmpMoviments.
                                deviceOnlineEvent = new OnlineMoviments_SC(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), empNumber.ToString(), empTable.Rows[0]["name"].ToString(),
                                        AccessLogic.AccessEntities.Moviments.GetMovimentTypeStr(AccessUtils.Oids.oidMovimentsTypeAccessDenied), e.DeviceName, string.Empty, AccessLogic.AccessEntities.Moviments.GetMovimentDirectionStr(emp.EmpMoviments.MovimentsDirectionType), emp.EmpMoviments.InfoString,
                                        emp.EmpMoviments.MovimentType.ToString(), string.Empty);
                            }
                        }
                        else
                        {
                            AccessUtils.AccessUtils.Log.Debug("Utilizador não reconhecido: ");
                            // An employee without details is reported as number "-1" with entry
                            // direction and the unknown-finger info text.
                            deviceOnlineEvent = new OnlineMoviments_SC(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "-1", "DESCONHECIDO",
                                                    AccessLogic.AccessEntities.Moviments.GetMovimentTypeStr(AccessUtils.Oids.oidMovimentsTypeAccessDenied), e.DeviceName, string.Empty, AccessLogic.AccessEntities.Moviments.GetMovimentDirectionStr(AccessUtils.Oids.oidMovimentsDirectionEntry), AccessLogic.AccessEntities.Moviments.GetMovInfoString(AccessLogic.AccessEntities.Moviments.MovInfoString.UnknownFinger),
                                                    AccessUtils.Oids.oidMovimentsTypeAccessDenied.ToString(), string.Empty);
                        }
                    }
                    else
                    {
                        AccessUtils.AccessUtils.Log.Debug("Tag não reconhecida: ");
                        // Same event as the unknown-employee case above.
                        deviceOnlineEvent = new OnlineMoviments_SC(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "-1", "DESCONHECIDO",
                                AccessLogic.AccessEntities.Moviments.GetMovimentTypeStr(AccessUtils.Oids.oidMovimentsTypeAccessDenied), e.DeviceName, string.Empty, AccessLogic.AccessEntities.Moviments.GetMovimentDirectionStr(AccessUtils.Oids.oidMovimentsDirectionEntry), AccessLogic.AccessEntities.Moviments.GetMovInfoString(AccessLogic.AccessEntities.Moviments.MovInfoString.UnknownFinger),
                                AccessUtils.Oids.oidMovimentsTypeAccessDenied.ToString(), string.Empty);
                    }
                    // Every branch above has assigned deviceOnlineEvent, so one serialized event
                    // goes to the TCP clients per tag read at a gate.
                    broadcastTCPMessage(deviceOnlineEvent.GetByteListFromObject());
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error process tag UHF", ex);
            }
        }
        #endregion
    }
}
