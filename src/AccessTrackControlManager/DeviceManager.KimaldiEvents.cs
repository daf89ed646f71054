/*
 * Handles three kinds of events raised by access devices: card reads, door state changes and
 * digital-input changes. A card read is routed by the device's configured authentication type. In
 * card modes it either runs the printed-ticket rules, or resolves a user number from an employee
 * card or a visitor card requisition and passes it to ProcessNewMoviment. In card-and-password
 * mode it switches the device keyboard to password entry. Door changes become DoorStatus_SC
 * messages broadcast over TCP. Digital-input events store a copy of each device's inputs in
 * _deviceDigitalInputs, then use the shared _in_Out_Sequence to adjust, save and broadcast a
 * parking lot's occupancy.
 */
using System;
using System.Collections;
using VirdiServer;
using AccessLogic;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using KimaldiKeyboardManager;
using DeviceConnections;
using ThermalDotNet;
using AccessUtils;
using TCP_Messages.ServerToClientMessages;
using TCP_Messages.ClientToServerMessages;
using System.Data;
using System.Windows.Forms;
using System.Timers;
using System.Collections.Concurrent;

namespace AccessTrackControlManager
{
    /// <summary>
    /// Classe responsável pela gestão e comunicação com 
    /// os dispositivos de acesso ligados à central.
    /// </summary>
    public partial class DeviceManager
    {
        #region EVENT HANDLERS

        // Evento lançado pelo dispositivo quando o mesmo deteta um cartão de aceso ao reader
        private void _device_OnCardVerifyKimaldi(object sender, CardVerifyKimaldiEventArgs e)
        {
            // Runs before any branching, so it also happens for reads that are later ignored, such
            // as those on ByOptic devices.
            UpdateDeviceLastCommunication(e.IdDevice);

            Devices aDevL = new Devices();

            /* por padrão o numero de utilizador e -1 */
            int UserNr = -1;

            // Passed to ProcessNewMoviment on every card path, but filled only when no employee
            // matches the card.
            CardRequisition aCR = new CardRequisition();

            // The device's authentication type decides the whole flow. ByCard and
            // ByCardAndFingerprint go to the card checks, ByOptic is ignored, and
            // ByCardAndPassword waits for a keyboard password. Any other type does nothing.
            KimaldiKeyboardManager.KeyboardManager.AutenticationType autenticationType = aDevL.GetAutenticationType(e.IdDevice);

            if (autenticationType == KimaldiKeyboardManager.KeyboardManager.AutenticationType.ByCard ||
                autenticationType == KimaldiKeyboardManager.KeyboardManager.AutenticationType.ByCardAndFingerprint)
            {
                // The door is found by device id and then by the event's door type. Its movement
                // type and relay number steer every later check and the relay that is opened.
                Doors aDoor = (Doors)((Hashtable)_deviceDoors[e.IdDevice])[e.DoorType];

                // The ticket rules run only when the VerifyQualeno app setting parses as true.
                // Convert.ToBoolean returns false for a missing key, which arrives as null, and
                // throws on text that is not a boolean.
                if (Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["VerifyQualeno"]) == true)
                {
                    // Only card data starting with "560" is handled as a printed ticket. Other
                    // cards, and tickets with no row in the ticket table, fall through to the
                    // employee and visitor lookup after this block.
                    if (e.AllCardInfo.StartsWith("560"))
                    {
                        Visitors aVisitors;
                        DateTime tsPrint, dtNow;
                        string cardNumber, idVisitorsPrintTickets, idDevicePrint, idDevice, idVisitors;
                        bool alreadEnter, alreadyExit;
                        VisitorMoviments aVisitorMoviments;
                        bool grantAccess;

                        aVisitors = new Visitors();
                        AccessUtils.AccessUtils.Log.Debug("Barcode number, check permissions direct in dailly table");
                        // Only the first returned row is used. It supplies the print time, the
                        // printing device, the visitor id and the alreadyEnter and alreadyExit
                        // flags.
                        DataTable dtTicketInfo = aVisitors.GetVisitorsTickets(e.AllCardInfo);


                        if (dtTicketInfo != null && dtTicketInfo.Rows.Count > 0)
                        {
                            AccessUtils.AccessUtils.Log.Debug("Ticket exist, number: " + e.AllCardInfo);

                            AccessUtils.AccessUtils.Log.Debug("VerifyQualeno");
                            dtNow = DateTime.Now;
                            // The print time is the reference for both time limits below, the 15
                            // minute one for entry and the 60 minute one for any direction.
                            tsPrint = Convert.ToDateTime(dtTicketInfo.Rows[0]["datePrint"]);
                            cardNumber = e.AllCardInfo;
                            idVisitorsPrintTickets = dtTicketInfo.Rows[0]["idVisitorsPrintTickets"].ToString();
                            idDevicePrint = dtTicketInfo.Rows[0]["idDevices"].ToString();
                            idDevice = e.IdDevice;
                            idVisitors = dtTicketInfo.Rows[0]["idVisitors"].ToString();
                            alreadEnter = Convert.ToBoolean(dtTicketInfo.Rows[0]["alreadyEnter"]);
                            alreadyExit = Convert.ToBoolean(dtTicketInfo.Rows[0]["alreadyExit"]);
                            aVisitorMoviments = new VisitorMoviments();


                            AccessUtils.AccessUtils.Log.Debug("DateTime.Now.Date: " + dtNow.ToString("yyyy-MM-dd HH:mm:ss"));
                            AccessUtils.AccessUtils.Log.Debug("datePrint: " + tsPrint.ToString("yyyy-MM-dd HH:mm:ss"));
                            AccessUtils.AccessUtils.Log.Debug("aDoor.DoorMovimentType: " + aDoor.DoorMovimentType);
                            AccessUtils.AccessUtils.Log.Debug("idDevice: " + idDevice);
                            AccessUtils.AccessUtils.Log.Debug("idDevicePrint: " + idDevicePrint);
                            AccessUtils.AccessUtils.Log.Debug("idVisitors: " + idVisitors);
                            AccessUtils.AccessUtils.Log.Debug("cardNumber: " + cardNumber);
                            AccessUtils.AccessUtils.Log.Debug("alreadyEnter: " + alreadEnter.ToString());
                            AccessUtils.AccessUtils.Log.Debug("alreadyExit: " + alreadyExit.ToString());


                            // The rules are checked in a fixed order, and the first one that
                            // matches records a denied movement and returns without opening
                            // anything. Both entry movement-type oids count as entry. Example: a
                            // ticket printed at 10:00 and read at an entry at 10:16 is denied
                            // here, while an exit read at 10:16 goes on to the next check.
                            if (DateTime.Now > tsPrint.AddMinutes(15)
                                && (aDoor.DoorMovimentType == Oids.oidDoorMovimentTypeEntry || aDoor.DoorMovimentType == Oids.oidMovimentsDirectionEntry)
                                )
                            {
                                AccessUtils.AccessUtils.Log.Debug("Access Denied because of entry after 15min");
                                aVisitorMoviments = new VisitorMoviments(idVisitors, dtNow.Day, dtNow.Month, dtNow.Year, dtNow, Oids.oidMovimentsTypeAccessDenied, idDevice,
                                                                            string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.ACCESS_DENIED_By_Time),
                                                                            aDoor, aDoor.DoorMovimentType, cardNumber, -1);
                                // Each denial below repeats this pattern: build a VisitorMoviments
                                // with the denied type and a reason string, store it with
                                // AddMoveDB(false), log it, and return.
                                aVisitorMoviments.AddMoveDB(false);

                                AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " has card " + cardNumber + " expired: idDev " + idDevice + ", idDoor : " + aDoor.IdDoor);

                                return;
                            }

                            // This limit has no direction test, so it also refuses exits. Example:
                            // a ticket printed at 10:00 and read at an exit at 11:01 is recorded
                            // as denied for the printed barcode.
                            if (DateTime.Now > tsPrint.AddMinutes(60))
                            {
                                AccessUtils.AccessUtils.Log.Debug("Access Denied because of card expired");
                                aVisitorMoviments = new VisitorMoviments(idVisitors, dtNow.Day, dtNow.Month, dtNow.Year, dtNow, Oids.oidMovimentsTypeAccessDenied, idDevice,
                                                                            string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.ACCESS_DENIED_barcodeImpressao),
                                                                            aDoor, aDoor.DoorMovimentType, cardNumber, -1);
                                aVisitorMoviments.AddMoveDB(false);

                                AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " has card " + cardNumber + " expired: idDev " + idDevice + ", idDoor : " + aDoor.IdDoor);

                                return;
                            }

                            // A ticket that has already entered cannot enter again. The flag is
                            // set only by the update after all checks pass.
                            if (alreadEnter == true
                                && (aDoor.DoorMovimentType == Oids.oidDoorMovimentTypeEntry || aDoor.DoorMovimentType == Oids.oidMovimentsDirectionEntry)
                                )
                            {
                                AccessUtils.AccessUtils.Log.Debug("Access Denied because of dual entry");
                                aVisitorMoviments = new VisitorMoviments(idVisitors, dtNow.Day, dtNow.Month, dtNow.Year, dtNow, Oids.oidMovimentsTypeAccessDenied, idDevice,
                                                                            string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.ACCESS_DENIED_DualEntry),
                                                                            aDoor, aDoor.DoorMovimentType, cardNumber, -1);
                                aVisitorMoviments.AddMoveDB(false);

                                AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " has card " + cardNumber + ": idDev " + idDevice + ", idDoor : " + aDoor.IdDoor);

                                return;
                            }

                            // An exit requires that an entry was recorded for the ticket first.
                            if (alreadEnter == false
                                && (aDoor.DoorMovimentType == Oids.oidDoorMovimentTypeExit || aDoor.DoorMovimentType == Oids.oidMovimentsDirectionExit)
                                )
                            {
                                AccessUtils.AccessUtils.Log.Debug("Access Denied because no entry before exit");
                                aVisitorMoviments = new VisitorMoviments(idVisitors, dtNow.Day, dtNow.Month, dtNow.Year, dtNow, Oids.oidMovimentsTypeAccessDenied, idDevice,
                                                                            string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.ACCESS_DENIED_EntryNotDone),
                                                                            aDoor, aDoor.DoorMovimentType, cardNumber, -1);
                                aVisitorMoviments.AddMoveDB(false);

                                AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " has card " + cardNumber + ": idDev " + idDevice + ", idDoor : " + aDoor.IdDoor);

                                return;
                            }

                            // A ticket that has already exited cannot exit again.
                            if (alreadyExit == true
                                && (aDoor.DoorMovimentType == Oids.oidDoorMovimentTypeExit || aDoor.DoorMovimentType == Oids.oidMovimentsDirectionExit)
                                )
                            {
                                AccessUtils.AccessUtils.Log.Debug("Access Denied because of dual exit");
                                aVisitorMoviments = new VisitorMoviments(idVisitors, dtNow.Day, dtNow.Month, dtNow.Year, dtNow, Oids.oidMovimentsTypeAccessDenied, idDevice,
                                                                            string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.ACCESS_DENIED_DualExit),
                                                                            aDoor, aDoor.DoorMovimentType, cardNumber, -1);
                                aVisitorMoviments.AddMoveDB(false);

                                AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " has card " + cardNumber + ": idDev " + idDevice + ", idDoor : " + aDoor.IdDoor);

                                return;
                            }

                            if (aDoor.DoorMovimentType == Oids.oidDoorMovimentTypeEntry
                                || aDoor.DoorMovimentType == Oids.oidMovimentsDirectionEntry)
                            {
                                // Entry is allowed only at the device that printed the ticket. The
                                // ids are compared as plain strings, so they must match exactly.
                                if (idDevice != idDevicePrint)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Access Denied because visitors does not print ticket on this device");
                                    aVisitorMoviments = new VisitorMoviments(idVisitors, dtNow.Day, dtNow.Month, dtNow.Year, dtNow, Oids.oidMovimentsTypeAccessDenied, idDevice,
                                                                                string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.ACCESS_DENIED_IncorrectLocation),
                                                                                aDoor, aDoor.DoorMovimentType, cardNumber, -1);
                                    aVisitorMoviments.AddMoveDB(false);

                                    AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " has card " + cardNumber + ": idDev " + idDevice + ", idDoor : " + aDoor.IdDoor);

                                    return;
                                }
                            }


                            // Starts as granted. Entries, and exits whose printing device is in
                            // none of the three hard-coded groups below, keep this value.
                            grantAccess = true;

                            if (aDoor.DoorMovimentType == Oids.oidDoorMovimentTypeExit
                                 || aDoor.DoorMovimentType == Oids.oidMovimentsDirectionExit)
                            {
                                // For exits, the printing device's group decides where the visitor
                                // may leave: the reading device must be in the same group,
                                // otherwise grantAccess becomes false. The three blocks test
                                // different printing ids, so at most one of them changes
                                // grantAccess.
                                AccessUtils.AccessUtils.Log.Debug("id device visitor is in: " + idDevicePrint);
                                //1. Exit from Pragal 
                                if (idDevicePrint == "d3ccff05-4988-43a9-994c-926d6b1c3940"
                                    || idDevicePrint == "6a43bb9f-b98e-47c6-86d7-e23e988acd7e")
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Visitor is on PRAGAL");
                                    if (idDevice == "6a43bb9f-b98e-47c6-86d7-e23e988acd7e"
                                        || idDevice == "d3ccff05-4988-43a9-994c-926d6b1c3940")
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on PRAGAL. Permit Access!");
                                        grantAccess = true;
                                    }
                                    else if (idDevice == "2b0d4069-7583-4add-8b11-dcd6edf49043"
                                             || idDevice == "f7638c8a-424c-4635-9408-664eb1612e81")
                                    {

                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on FOGUETEIRO. Denied Access!");
                                        grantAccess = false;

                                    }
                                    else if (idDevice == "3b765107-c4c1-4d29-9c1a-c74de091f7be")
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on CORROIOS. Denied Access!");
                                        grantAccess = false;
                                    }
                                    else
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on ID DEVICE NOT RECOGNIZED. Denied Access!");
                                        grantAccess = false;

                                    }
                                }

                                //2. Exit from Foguetero 
                                if (idDevicePrint == "2b0d4069-7583-4add-8b11-dcd6edf49043"
                                    || idDevicePrint == "f7638c8a-424c-4635-9408-664eb1612e81")
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Visitor is on FOGUETEIRO");
                                    if (idDevice == "2b0d4069-7583-4add-8b11-dcd6edf49043"
                                        || idDevice == "f7638c8a-424c-4635-9408-664eb1612e81")
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on FOGUETEIRO. Permit Access!");
                                        grantAccess = true;

                                    }
                                    else if (idDevice == "6a43bb9f-b98e-47c6-86d7-e23e988acd7e"
                                            || idDevice == "d3ccff05-4988-43a9-994c-926d6b1c3940")
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on PRAGAL. Denied Access!");
                                        grantAccess = false;

                                    }
                                    else if (idDevice == "3b765107-c4c1-4d29-9c1a-c74de091f7be")
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on CORROIOS. Denied Access!");
                                        grantAccess = false;
                                    }
                                    else
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on ID DEVICE NOT RECOGNIZED. Denied Access!");
                                        grantAccess = false;

                                    }
                                }

                                //3. Exit from Corroio 
                                if (idDevicePrint == "3b765107-c4c1-4d29-9c1a-c74de091f7be")
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Visitor is on CORROIOS");
                                    if (idDevice == "3b765107-c4c1-4d29-9c1a-c74de091f7be")
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on CORROIOS. Permit Access!");
                                        grantAccess = true;
                                    }
                                    else if (idDevice == "2b0d4069-7583-4add-8b11-dcd6edf49043"
                                             || idDevice == "f7638c8a-424c-4635-9408-664eb1612e81")
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on FOGUETEIRO. Denied Access!");
                                        grantAccess = false;
                                    }
                                    else if (idDevice == "6a43bb9f-b98e-47c6-86d7-e23e988acd7e"
                                             || idDevice == "d3ccff05-4988-43a9-994c-926d6b1c3940")
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on PRAGAL. Denied Access!");
                                        grantAccess = false;
                                    }
                                    else
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on ID DEVICE NOT RECOGNIZED. Denied Access!");
                                        grantAccess = false;
                                    }
                                }
                            }

                            // An exit refused by the group check is recorded with the wrong-device
                            // reason and returns before the ticket's flags change.
                            if (!grantAccess)
                            {
                                aVisitorMoviments = new VisitorMoviments(idVisitors, dtNow.Day, dtNow.Month, dtNow.Year, dtNow, Oids.oidMovimentsTypeAccessDenied, idDevice,
                                                                            string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.ACCESS_DENIED_printOnIncorrectDevice),
                                                                            aDoor, aDoor.DoorMovimentType, cardNumber, -1);
                                aVisitorMoviments.AddMoveDB(false);

                                AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " is not in device: idDev " + idDevice + ", idDoor : " + aDoor.IdDoor);

                                return;
                            }

                            //Everything is ok
                            //Discount visitor 

                            AccessUtils.AccessUtils.Log.Debug("VerifyQualeno: Discount card ");
                            // The ticket is marked as entered or exited only after every check has
                            // passed. These are the flags that the dual-entry, dual-exit and
                            // no-entry checks read on the ticket's next scan.
                            if (aDoor.DoorMovimentType == Oids.oidDoorMovimentTypeEntry
                                || aDoor.DoorMovimentType == Oids.oidMovimentsDirectionEntry)
                            {
                                aVisitors.UpdateVisitorsPrintTicketsAlreadyEnter(idVisitorsPrintTickets);
                            }
                            else if (aDoor.DoorMovimentType == Oids.oidDoorMovimentTypeExit
                                     || aDoor.DoorMovimentType == Oids.oidMovimentsDirectionExit)
                            {
                                aVisitors.UpdateVisitorsPrintTicketsAlreadyExit(idVisitorsPrintTickets);
                            }

                            // The granted movement is stored before the relay is driven.
                            aVisitorMoviments = new VisitorMoviments(idVisitors, dtNow.Day, dtNow.Month, dtNow.Year, dtNow, Oids.oidMovimentsTypeAccessGranted, idDevice,
                                                                        string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.ACCESS_GRANTED),
                                                                        aDoor, aDoor.DoorMovimentType, cardNumber, -1);
                            aVisitorMoviments.AddMoveDB(false);



                            AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " access on parking lot device " + idDevice + "  idDoor : " + aDoor.IdDoor);

                            // The door's relay is driven through the connection stored under
                            // e.CommonIdDevice, while every record above uses e.IdDevice.
                            _acTrack.Devs.GrantAccess(idDevice, _deviceList[e.CommonIdDevice] as DeviceConnection, aDoor.RelayNumber, -1);

                            // Returning here skips the employee lookup and ProcessNewMoviment, so
                            // a ticket with a row in the ticket table is handled entirely by the
                            // block above.
                            return;
                        }
                    }
                }

                Employees employee = new Employees();
                // A result of -1 means no employee is enrolled with this card.
                UserNr = employee.GetEmployeeEnrollEmployeeByRfidCard(e.AllCardInfo);

                AccessUtils.AccessUtils.Log.Debug("User number from card kimaldi : " + UserNr);
                if (UserNr == -1) // se nao é um utilizador do cartao do ciclo
                {
                    // This is the fallback to a visitor card requisition. Its VisitorNumber
                    // replaces UserNr, and the filled aCR is passed on to ProcessNewMoviment.
                    aCR.GetVisitorCardRequisition(e.AllCardInfo, false);
                    UserNr = aCR.VisitorNumber;
                }

                AccessUtils.AccessUtils.Log.Debug("_device_OnCardVerifyKimaldi: e.IdDevice: " + e.IdDevice + "  e.DoorType: " + e.DoorType);
                AccessUtils.AccessUtils.Log.Debug("aDoor:  " + aDoor.RelayNumber);


                // Hands the read to the general movement processing. It passes the resolved user
                // number, the current time, the device name from the device table, the door, the
                // card requisition and the device's current digital input from AllDevices under
                // e.IdDevice.
                ProcessNewMoviment(0,
                   UserNr,
                   e.IdDevice,
                   e.IpAddressDevice,
                   DateTime.Now,
                   Devices.GetDeviceName(_acTrack.Devs.DtDevices, e.IdDevice),
                   1,
                   aDoor,
                   true,
                   aCR,
                   (_acTrack.Devs.AllDevices[e.IdDevice] as DeviceConnection).DigitalInput,
                   e.CommonIdDevice,
                   -1,
                   -1,
                   -1,
                   "-1"
                   );

            }
            else
            {
                // Card reads on devices set to ByOptic are ignored.
                if (autenticationType == KimaldiKeyboardManager.KeyboardManager.AutenticationType.ByOptic)
                {
                    return;
                }

                // The keyboard starts listening, the card number is kept for the password step,
                // and the LCD prompts for a password. The keyboard timer is stopped and then
                // started, so the password window restarts from this read.
                if (autenticationType == KimaldiKeyboardManager.KeyboardManager.AutenticationType.ByCardAndPassword)
                {
                    ((KeyboardManager)_devicesKeyManagers[e.IdDevice]).StartKeysListen();
                    // This uses e.CardNumber rather than e.AllCardInfo, unlike the card path.
                    // _readedCardNumber is a single field for all devices, so the latest read in
                    // this mode replaces it.
                    _readedCardNumber = e.CardNumber.ToString();
                    (_deviceList[e.IdDevice] as DeviceConnection).WriteToLCD(0, 0, "Introduza Password: ");
                    ((KeyboardManager)_devicesKeyManagers[e.IdDevice]).StopTimer();
                    ((KeyboardManager)_devicesKeyManagers[e.IdDevice]).StartTimer();
                }
            }
        }

        // Evento lançado cada vez que existe uma alteração no estado das portas associadas ao device
        private void _device_DoorStatusHandler(object sender, DoorStatusEventArgs e)
        {
            // This is updated before the status is inspected, so every door event counts
            // regardless of its status.
            UpdateDeviceLastCommunication(e.IdDevice);

            // The value stays null for any status other than Open or Closed, so such changes are
            // not broadcast.
            byte[] sendDoorStatus_sc = null;
            if (e.DoorStatus == DeviceConnection.DoorStatusType.Open)
            {
                // The flag is true for open and false for closed in the message sent to all TCP
                // clients.
                DoorStatus_SC aStatus = new DoorStatus_SC(e.IdDevice, e.IdDoor, true);
                sendDoorStatus_sc = aStatus.GetByteListFromObject();
            }
            else if (e.DoorStatus == DeviceConnection.DoorStatusType.Closed)
            {
                DoorStatus_SC aStatus = new DoorStatus_SC(e.IdDevice, e.IdDoor, false);
                sendDoorStatus_sc = aStatus.GetByteListFromObject();
            }

            if (sendDoorStatus_sc != null)
            {
                broadcastTCPMessage(sendDoorStatus_sc);
            }
        }

        // Evento do device Kimaldi com controlo de estados de entradas digitais.
        private void _device_OnKimaldiDigitalInput(object sender, KimaldiOnDigitalInputEventArgs e)
        {
            // Logging has its own try block because inputs 1 to 4 are read by key. A missing key
            // makes ToString throw, and the catch keeps that from stopping the state update below.
            try
            {
                UpdateDeviceLastCommunication(e.IdDevice);

                AccessUtils.AccessUtils.Log.Debug("entry on _device_OnKimaldiDigitalInput! idDevice : " + e.IdDevice);
                AccessUtils.AccessUtils.Log.Debug("digital input 1 : " + e.DigitalInputs[1].ToString());
                AccessUtils.AccessUtils.Log.Debug("digital input 2 : " + e.DigitalInputs[2].ToString());
                AccessUtils.AccessUtils.Log.Debug("digital input 3 : " + e.DigitalInputs[3].ToString());
                AccessUtils.AccessUtils.Log.Debug("digital input 4 : " + e.DigitalInputs[4].ToString());
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Debug("error loging digital inputs on device", ex);
            }

            /* Digital input update */
            try
            {
                // save the device digital inputs state
                if (!_deviceDigitalInputs.ContainsKey(e.IdDevice))
                {
                    _deviceDigitalInputs.Add(e.IdDevice, e.DigitalInputs);
                }

                // A copy is stored, so the saved state does not follow later changes to the
                // event's table. If copying fails, CopyHash returns the event's own table instead.
                _deviceDigitalInputs[e.IdDevice] = CopyHash(e.DigitalInputs);
            }
            catch (Exception exx)
            {
                AccessUtils.AccessUtils.Log.Error("Digital input error!", exx);
            }

            try
            {
                // _in_Out_Sequence is one field shared by all devices. A new sequence is started
                // only when the current one has no performed steps; otherwise this event reuses
                // the existing sequence's parking lot and direction.
                if (_in_Out_Sequence.PerformedSequence.Count == 0)
                {
                    ParkingLotSensors SensorsSequenceOnDevice = new ParkingLotSensors();
                    // The sequence is built from this device's stored inputs. A false result means
                    // no sensor is active, and the event ends without touching occupancy.
                    if (!SensorsSequenceOnDevice.GetSensorsSequence(_deviceDigitalInputs[e.IdDevice],
                        e.IdDevice,
                        out SensorsSequenceOnDevice))
                    {
                        AccessUtils.AccessUtils.Log.Info("No one sensor is active");
                        return;
                    }

                    _in_Out_Sequence = new IN_OUT_SensorsSequence(SensorsSequenceOnDevice.MovDirection,
                        SensorsSequenceOnDevice);
                }

                ParkingLots aLot = new ParkingLots();
                // The lot is the one linked to the sensors of the current sequence, not looked up
                // from the event's device.
                aLot.LoadParkingLotsData(_in_Out_Sequence.PLotSensors.IdParkingLots);

                // A full lot on entry is only logged here. Processing continues to the entry
                // branch below.
                if (aLot.ActualOcupation == aLot.MaxCapacity && _in_Out_Sequence.MovimentType == Moviments.MovDirectionType.Entry)
                {
                    AccessUtils.AccessUtils.Log.Debug("Parking Lot actual ocupation " + aLot.ActualOcupation + " > " + aLot.MaxCapacity);
                }

                // An exit from an empty lot stops here with no update and no broadcast. Example:
                // occupation 0 with an exit sequence returns at this point.
                if (aLot.ActualOcupation == 0 && _in_Out_Sequence.MovimentType == Moviments.MovDirectionType.Exit)
                {
                    AccessUtils.AccessUtils.Log.Debug("Parking Lot actual ocupation " + aLot.ActualOcupation + " == 0");
                    return;
                }

                // Entry increments and exit decrements the count, then saves it. Each branch
                // broadcasts the lot id, capacity and new occupation to all TCP clients.
                if (_in_Out_Sequence.MovimentType == Moviments.MovDirectionType.Entry)
                {
                    aLot.IncrementActualOcupation();
                    aLot.UpdateActualOcupation();

                    ParkingLotCount_SC parkingLotCountMsg = new ParkingLotCount_SC(aLot.IdParkingLots, aLot.MaxCapacity, aLot.ActualOcupation);
                    broadcastTCPMessage(parkingLotCountMsg.GetByteListFromObject());

                }
                else if (_in_Out_Sequence.MovimentType == Moviments.MovDirectionType.Exit)
                {
                    aLot.DecrementActualOcupation();
                    aLot.UpdateActualOcupation();

                    ParkingLotCount_SC parkingLotCountMsg = new ParkingLotCount_SC(aLot.IdParkingLots, aLot.MaxCapacity, aLot.ActualOcupation);
                    broadcastTCPMessage(parkingLotCountMsg.GetByteListFromObject());
                }

            }
            catch
            {
                // Any failure in the sequence or lot handling is swallowed here. Only this fixed
                // message is logged, without the exception.
                AccessUtils.AccessUtils.Log.Fatal("Error on digital input!!");
            }
        }
        #endregion

        /// <summary>
        /// Makes a shallow copy of a Hashtable whose keys must all be int, so the values are shared
        /// rather than cloned. A non-int key makes the foreach cast throw, and a null table throws
        /// on Keys. In both cases the catch returns the input itself, so for a null input it
        /// returns null.
        /// </summary>
        private Hashtable CopyHash(Hashtable hash)
        {
            Hashtable result = new Hashtable();
            try
            {
                foreach (int key in hash.Keys)
                {
                    if (result.ContainsKey(key) == false)
                    {
                        result.Add(key, hash[key]);
                    }

                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error copying hash!!!", ex);
                return hash;
            }
            return result;
        }

    }
}
