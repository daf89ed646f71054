/*
 * Pushes employee records to access-control and time-attendance devices held in the shared
 * `_deviceList`, and updates parking-lot relays and display panels. SetUserDevice reads the
 * employee's card, fingerprint, face, group and schedule data from the database. Then, depending
 * on the device type, it either only records the user-device relation (Adms) or uploads user info,
 * templates, schedules and Inbio multi-card rules before recording that relation. When a panel
 * connects, panel_OnConnect loads the parking lot of each distinct panel device and hands it to
 * UpdatePanelsText, which switches relays and writes text according to whether the lot is full.
 * AddInbioMultiCard and DeleteInbioMultiCard are standalone entry points for Inbio multi-card
 * rules, and both act only on a listed, connected Inbio device.
 */
#region

using System;
using System.Collections;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.Net;
using System.Threading;
using AccessLogic;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using AccessUtils;
using DeviceConnections;
using PanelDeviceConnection;

#endregion

namespace AccessTrackControlManager {
  public partial class DeviceManager {
    #region Set User In Device Methods

    /// <summary>
    /// Returns true when deviceID is "0", when an Adms device only needs the database relation, or
    /// when the user-info upload reports success. It returns false when the device is not in
    /// `_deviceList`, stays disconnected, the upload fails, or any exception reaches the outer
    /// catch. The send flags choose which data is read and uploaded, while the has flags are stored
    /// in the relation; card, fingerprint and face data are gathered only when both matching flags
    /// are true.
    /// </summary>
    public bool SetUserDevice(string deviceID, int enrollNumber, bool hasPassword, bool hasCard, bool hasFingerPrint,
      bool hasFace, bool hasAccess, int privilege, int doorsInBio, bool hasPalm, bool sendPassword,
      bool sendCard, bool sendFingerPrint, bool sendFace, bool sendPalm) {
      // "0" is treated as no target device, so the call reports success without any work.
      if (deviceID == "0")
        return true;
      try {
        if (_deviceList.ContainsKey(deviceID)) {
          var deviceConnection = (DeviceConnection)_deviceList[deviceID];
          // Makes one Ethernet reconnect attempt with short pauses around it; if the device is
          // still disconnected, the next check gives up.
          if (!deviceConnection.Connected) {
            Thread.Sleep(100);
            deviceConnection.ConnectEthernet();
            Thread.Sleep(100);
          }
          if (!deviceConnection.Connected) {
            AccessUtils.AccessUtils.Log.Debug("Device is not connected: " + deviceConnection.Name);
            return false;
          }
          UpdateDeviceLastCommunication(deviceID);

          var readEmployees = new Employees();
          DataTable employeeTable = readEmployees.GetEmployeeFromNumber(enrollNumber, false);

          // Assumes the enroll number matches an employee; an empty table throws here, and the
          // outer catch turns that into false.
          string idEmployees = employeeTable.Rows[0]["idEmployees"].ToString();

          // Adms devices fetch users from the server themselves, so only the relation row is
          // written and nothing is sent to the device.
          if (deviceConnection.DeviceType == DeviceConnection.DevicesType.Adms ||
              deviceConnection.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.Adms) {
            //Device receives the users from the server, only register the relation
            var serverDevices = new Devices();
            // The existence check keeps a repeated call from adding a second relation row for the
            // same device and employee.
            if (!serverDevices.IsUserAlreadyInDevice(deviceConnection.IdDevice, idEmployees))
              serverDevices.AddUserToDevice(deviceConnection.IdDevice, idEmployees, doorsInBio, privilege,
                Convert.ToInt32(hasPassword), Convert.ToInt32(hasCard), Convert.ToInt32(hasFingerPrint),
                Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(hasAccess), enrollNumber);
            return true;
          }

          string deviceName = employeeTable.Rows[0]["devicename"].ToString();

          // Password stays 0 when it is not being sent or when the stored value cannot be
          // converted to an int, because the conversion error is swallowed.
          var password = 0;
          if (sendPassword) {
            try {
              password = Convert.ToInt32(employeeTable.Rows[0]["password"]);
            }
            catch { }
          }

          var cards = new Cards();

          // cardNumber is the string sent through SetUserInfo, and cardNumberI is the numeric form
          // used by SetCompleteUserInfo. While cardNumberI is 0, the PlusGP barcode step below may
          // still fill it.
          var cardNumber = "0";
          uint cardNumberI = 0;
          var customID = 0;
          var cardNumberOriginal = "";
          var cardNumberIntegration = "";
          if (sendCard & hasCard) {
            DataTable tagEmployee = cards.GetEmployeeRFID_Card(idEmployees);
            if (tagEmployee != null && tagEmployee.Rows.Count > 0) {
              var hasActiveCard = AccessUtils.AccessUtils.HasEmployeeActiveCard(tagEmployee);
              if (hasActiveCard) {
                try {
                  var posCard = 0;

                  // posCard picks which card row to use; with a single row it stays 0.
                  if (tagEmployee.Rows.Count > 1) {
                    if ((deviceConnection.NeedSentTwoCards && deviceConnection.NumberToAddTwoCards > 0) ||
                        deviceConnection.IsIntegrated) {
                      //Needs to know what line as the two card numbers
                      AccessUtils.AccessUtils.Log.Debug(
                        "Need to send two cards or is integrated, check what line has the two cards");

                      // Chooses the first row whose originalNumber is set, meaning it is not "-1";
                      // if no row has one, row 0 is used.
                      for (var i = 0; i < tagEmployee.Rows.Count; i++) {
                        if (tagEmployee.Rows[i]["originalNumber"].ToString() != "-1") {
                          posCard = i;
                          break;
                        }
                      }
                    }
                    else {
                      //Find the shortest card number without original number
                      var smallerLength = 999;
                      // Only rows without an original number count. Example: numbers "12345678"
                      // and "123", both with originalNumber "-1", select the "123" row. If every
                      // row has an original number, row 0 stays selected.
                      for (var i = 0; i < tagEmployee.Rows.Count; i++) {
                        if (tagEmployee.Rows[i]["number"].ToString().Length < smallerLength &&
                            tagEmployee.Rows[i]["originalNumber"].ToString() == "-1") {
                          posCard = i;
                          smallerLength = tagEmployee.Rows[i]["number"].ToString().Length;
                        }
                      }
                    }
                  }

                  // In two-card mode the plain number and a second number are both kept. The
                  // second number is originalNumber when set, otherwise numberIntegration. When
                  // both end up non-empty, a second user is written further down.
                  if (deviceConnection.NeedSentTwoCards && deviceConnection.NumberToAddTwoCards > 0) {
                    //Normal card number
                    cardNumberOriginal = tagEmployee.Rows[posCard]["number"].ToString();
                    //Original card number
                    if (tagEmployee.Rows[posCard]["originalNumber"].ToString() != "-1")
                      cardNumberIntegration = tagEmployee.Rows[posCard]["originalNumber"].ToString();
                    else
                      cardNumberIntegration = tagEmployee.Rows[posCard]["numberIntegration"].ToString();
                  }

                  // Integrated devices that need conversion receive numberIntegration as the card
                  // string. In that case cardNumberI is not set and stays 0.
                  if (deviceConnection.IsIntegrated && deviceConnection.NeedCardConversion) {
                    cardNumber = tagEmployee.Rows[posCard]["numberIntegration"].ToString();
                  }

                  // Falls back to the plain number when no integration number was chosen. Values
                  // at or above uint.MaxValue become 1 in the numeric form, and a non-numeric
                  // number throws into the catch below.
                  if (cardNumber == "" || cardNumber == "0") {
                    cardNumber = tagEmployee.Rows[posCard]["number"].ToString();
                    var cardNumberLong = Convert.ToUInt64(tagEmployee.Rows[posCard]["number"]);
                    if (cardNumberLong < uint.MaxValue)
                      cardNumberI = Convert.ToUInt32(tagEmployee.Rows[posCard]["number"]);
                    else
                      cardNumberI = 1;
                  }

                  AccessUtils.AccessUtils.Log.Debug(String.Format(
                    "Cards to send, normal: {0}; integration: {1}; orignal: {2}", cardNumber,
                    cardNumberIntegration, cardNumberOriginal));

                  // customID comes from the same selected row; a conversion failure is only logged
                  // and keeps any values already assigned.
                  customID = Convert.ToInt32(tagEmployee.Rows[posCard]["customID"]);
                }
                catch (Exception ex) {
                  AccessUtils.AccessUtils.Log.Error("", ex);
                }
              }
            }
          }


          try {
            // PlusGP time devices with no numeric card take the employee's barcode tag instead.
            // Only the last six characters are parsed as hex, for example "1234A0FF" gives
            // "34A0FF", which is 3449087. Six hex digits always fit in an int; non-hex text is
            // logged and leaves cardNumberI at 0.
            if ((deviceConnection.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.PlusGPPlusWithDisplay ||
                 deviceConnection.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.PlusGPPlusNoDisplay) &&
                cardNumberI == 0) {
              var tagID = "";
              //Card on Barcode tag
              DataTable tag = readEmployees.GetTagOfEmployee(idEmployees);
              if (tag != null && tag.Rows.Count > 0) {
                tagID = tag.Rows[0]["number"].ToString();
                if (tagID.Length > 6) {
                  tagID = tagID.Substring(tagID.Length - 6, 6);
                }

                int decValue = int.Parse(tagID, NumberStyles.HexNumber);
                cardNumberI = Convert.ToUInt32(decValue);
              }
            }
          }
          catch (Exception ex) {
            AccessUtils.AccessUtils.Log.Error(ex.Message, ex);
          }

          // Starts as an empty table so the fingerprint filter below always gets a table, even
          // when nothing is sent or the read returns null.
          var fingerPrints = new DataTable();
          if (sendFingerPrint & hasFingerPrint) {
            var readFP = new FingerPrints();
            fingerPrints = readFP.GetEmployeeFingerPrint(idEmployees);
            if (fingerPrints == null)
              fingerPrints = new DataTable();
          }

          // Same empty-table default for faces, so building the face list never sees null.
          var readFace = new Faces();
          var faceList = new DataTable();
          if (sendFace & hasFace) {
            faceList = readFace.GetEmployeeFace(idEmployees);
            if (faceList == null)
              faceList = new DataTable();
          }

          var sucessSetingUserInfo = false;

          var refreshedData = deviceConnection.RefreshData();

          var startDateString = "";
          var endDateString = "";
          var idTimeZone = "";
          // Schedules are looked up for the current moment on this device.
          var scheduleDate = DateTime.Now;
          var readSchedules = new Schedules();
          var readGroups = new Groups();
          DataTable employeeSchedule = null;
          // An employee in any group is scheduled by the first returned group's time zones; only
          // employees without a group use their own schedule.
          DataTable employeeGroups = readGroups.GetAllGroupsFromOneEmployee(idEmployees);
          if (employeeGroups != null && employeeGroups.Rows.Count > 0) {
            AccessUtils.AccessUtils.Log.Debug("Employees has group, check schedule of group");
            employeeSchedule = readSchedules.GetTimeZonesGroupSchedulesFromEmployeeAndDeviceAndDate(
              employeeGroups.Rows[0]["idGroups"].ToString(), scheduleDate, deviceConnection.IdDevice);
          }
          else {
            employeeSchedule = readSchedules.GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(idEmployees,
              scheduleDate, deviceConnection.IdDevice);
          }

          var sendUser = true;
          // With the MSGroup setting, only employees with a current schedule are sent, while time
          // devices always get the user. A missing key reads as false, but text other than
          // true/false throws into the outer catch.
          if (Convert.ToBoolean(ConfigurationManager.AppSettings["MSGroup"])) {
            AccessUtils.AccessUtils.Log.Debug("MS Group, check if user has schedule to send: ");
            sendUser = false;
            if (employeeSchedule != null && employeeSchedule.Rows.Count > 0) {
              AccessUtils.AccessUtils.Log.Debug("MS Group user has schedule");
              sendUser = true;
            }
            if (!sendUser && deviceConnection.IsTimeDevice)
              sendUser = true;
          }

          // Dates are formatted as yyyyMMdd for SetUserInfo. If no schedule row exists, idTimeZone
          // stays empty and the ZK time-zone step at the end is skipped.
          if (employeeSchedule != null && employeeSchedule.Rows.Count > 0) {
            try {
              startDateString = Convert.ToDateTime(employeeSchedule.Rows[0]["startDate"]).ToString("yyyyMMdd");
              endDateString = Convert.ToDateTime(employeeSchedule.Rows[0]["endDate"]).ToString("yyyyMMdd");
              idTimeZone = employeeSchedule.Rows[0]["idTimezones"].ToString();
            }
            catch (Exception ex) {
              AccessUtils.AccessUtils.Log.Error("", ex);
            }
          }

          // Only Inbio devices get a group string: the employee's group when it parses as an int,
          // otherwise the enroll number itself. Other devices receive an empty string.
          var idGroupString = "";
          if (deviceConnection.DeviceType == DeviceConnection.DevicesType.InbioProx ||
              deviceConnection.DeviceType == DeviceConnection.DevicesType.InbioPlus) {
            try {
              var idGroup = -1;
              if (int.TryParse(readEmployees.GetEmployeeGroupFromNumber(enrollNumber), out idGroup))
                idGroupString = idGroup.ToString();
              else
                idGroupString = enrollNumber.ToString();
            }
            catch (Exception ex) {
              AccessUtils.AccessUtils.Log.Error("", ex);
            }
          }

          if (sendUser) {
            AccessUtils.AccessUtils.Log.Debug("send user: " + enrollNumber + ", to device: " + deviceName);
            // hasAccess is passed for two of the parameters. This result is the one returned
            // unless a Morpho complete-user upload overwrites it below.
            sucessSetingUserInfo = deviceConnection.SetUserInfo(enrollNumber, deviceName, password.ToString(),
              privilege, hasAccess, cardNumber, hasAccess, idGroupString, startDateString, endDateString);
            // In two-card mode, a second record is written under enrollNumber +
            // NumberToAddTwoCards carrying the integration card; for example, 25 with an offset of
            // 10000 becomes 10025. Its result is not checked, and the pauses space out the device
            // commands.
            if (cardNumberOriginal != "" && cardNumberIntegration != "") {
              Thread.Sleep(500);
              deviceConnection.SetUserInfo(enrollNumber + deviceConnection.NumberToAddTwoCards, deviceName,
                password.ToString(), privilege, hasAccess, cardNumberIntegration, hasAccess, idGroupString,
                startDateString, endDateString);
              Thread.Sleep(500);
            }
            AccessUtils.AccessUtils.Log.Debug("sucessSetingUserInfo " + sucessSetingUserInfo);
            refreshedData = deviceConnection.RefreshData();
          }
          else {
            AccessUtils.AccessUtils.Log.Debug("MSGroup, Employee does not have schedule");
          }

          // The relation is recorded whether or not the user was sent or the upload succeeded.
          var userDevices = new Devices();
          if (!userDevices.IsUserAlreadyInDevice(deviceConnection.IdDevice, idEmployees))
            userDevices.AddUserToDevice(deviceConnection.IdDevice, idEmployees, doorsInBio, privilege,
              Convert.ToInt32(hasPassword), Convert.ToInt32(hasCard), Convert.ToInt32(hasFingerPrint),
              Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(hasAccess), enrollNumber);

          // These device types take fingerprints inside the complete user record rather than one
          // finger at a time.
          var isMorphoDevice = deviceConnection.DeviceType == DeviceConnection.DevicesType.SFR300 ||
                               deviceConnection.DeviceType == DeviceConnection.DevicesType.SFR410 ||
                               deviceConnection.DeviceType == DeviceConnection.DevicesType.SFR410SEOS ||
                               deviceConnection.DeviceType == DeviceConnection.DevicesType.SFR420 ||
                               deviceConnection.DeviceType == DeviceConnection.DevicesType.SFR410Mifare ||
                               deviceConnection.DeviceType == DeviceConnection.DevicesType.SigmaWFace ||
                               deviceConnection.DeviceType == DeviceConnection.DevicesType.SigmaXTCVerizonFace ||
                               deviceConnection.DeviceType == DeviceConnection.DevicesType.SigmaXT ||
                               deviceConnection.DeviceType == DeviceConnection.DevicesType.UnoCVerizonFace ||
                               deviceConnection.DeviceType == DeviceConnection.DevicesType.UnoPrime ||
                               deviceConnection.DeviceType == DeviceConnection.DevicesType.SigmaIDCPRDL;

          var readFingerPrints = new FingerPrints();
          // The filtered list is empty when fingerprints were not requested, so the loop is
          // skipped.
          ArrayList fingerPrintsList =
            readFingerPrints.GetFilteredFingerPrintsList(fingerPrints, deviceConnection.DeviceType, idEmployees);
          AccessUtils.AccessUtils.Log.Debug("Number of fingers: " + fingerPrintsList.Count);
          for (var i = 0; i < fingerPrintsList.Count; i++) {
            var resultSendFinger = true;
            var fingerPrint = (FingerPrints)fingerPrintsList[i];
            // Suprema devices also receive the raw template bytes, and Morpho devices skip
            // per-finger enrollment. Every other type gets the string template with a 100 ms
            // pause, and the device data is refreshed after each finger in every case.
            if (deviceConnection.DeviceType == DeviceConnection.DevicesType.SupremaBioStation ||
                deviceConnection.DeviceType == DeviceConnection.DevicesType.SupremaBioEntry) {
              resultSendFinger = deviceConnection.SetEnrollData(enrollNumber, fingerPrint.Index, 0,
                fingerPrint.TemplateStr, Convert.ToInt32(fingerPrint.Password), fingerPrint.TemplateBytes);
            }
            else if (isMorphoDevice) {
              //Fingerprints are sent with the complete user info
              resultSendFinger = false;
            }
            else {
              resultSendFinger = deviceConnection.SetEnrollData(enrollNumber, fingerPrint.Index, 0,
                fingerPrint.TemplateStr, Convert.ToInt32(fingerPrint.Password));
              AccessUtils.AccessUtils.Log.Debug(String.Format("result send finger {0} for device: {1}",
                fingerPrint.Index, resultSendFinger));
              Thread.Sleep(100);
            }
            deviceConnection.RefreshData();
          }

          // Only the first template from the face list is sent, built for the ZkIface format.
          if (sendFace & hasFace) {
            var buildFaces = new Faces();
            ArrayList facesList = buildFaces.BuildFaceList(enrollNumber.ToString(), faceList,
              Devices.DeviceType.ZkIface);
            if (facesList.Count > 0)
              deviceConnection.SetFace(deviceConnection.MachineNumber, enrollNumber, 50,
                ((Faces)facesList[0]).TemplateStr, ((Faces)facesList[0]).TemplateStr.Length);
          }

          if (isMorphoDevice) {
            // Every template occupies a fixed 768-byte slot in the buffer passed to
            // SetCompleteUserInfo.
            const int maxFingerPrintSize = 768;
            // 255 is the time-zone number used unless the FCP rules below choose another.
            var timeZoneNumber = 255;
            var sendCompleteUser = true;
            // With the FCP setting, a user is sent only when a schedule exists, and that
            // schedule's time-zone number replaces 255 unless it equals 1. Time devices with no
            // schedule are still sent, using number 8.
            if (Convert.ToBoolean(ConfigurationManager.AppSettings["FCP"])) {
              sendCompleteUser = false;
              if (employeeSchedule != null && employeeSchedule.Rows.Count > 0) {
                sendCompleteUser = true;
                var accessTimeZone = new AccessTimeZone();
                accessTimeZone.LoadAccessTimeZone(employeeSchedule.Rows[0]["idTimeZones"].ToString());
                if (accessTimeZone.NumberTimeZones != 1)
                  timeZoneNumber = accessTimeZone.NumberTimeZones;
              }
              if (!sendCompleteUser && deviceConnection.IsTimeDevice) {
                timeZoneNumber = 8;
                sendCompleteUser = true;
              }
            }

            // For Morpho devices, the complete-user result replaces the SetUserInfo result as the
            // success flag.
            if (sendCompleteUser)
              sucessSetingUserInfo = deviceConnection.SetCompleteUserInfo(enrollNumber, deviceName, password,
                hasAccess, privilege, cardNumberI, fingerPrintsList.Count,
                FingerprintsToBytes(fingerPrintsList, maxFingerPrintSize), customID, timeZoneNumber, new byte[0]);
            else
              AccessUtils.AccessUtils.Log.Debug("User does not have schedule: " + enrollNumber);
          }

          //Schedule to Inbio
          ScheduleToInBio(deviceConnection, idEmployees, enrollNumber, doorsInBio, employeeSchedule);
          // In two-card mode, the schedule is repeated for the second enroll number, with the same
          // pauses as the second SetUserInfo.
          if (cardNumberOriginal != "" && cardNumberIntegration != "") {
            Thread.Sleep(500);
            ScheduleToInBio(deviceConnection, idEmployees, enrollNumber + deviceConnection.NumberToAddTwoCards,
              doorsInBio, employeeSchedule);
            Thread.Sleep(500);
          }

          // With the InbioMultiCard setting, existing multi-card rules for the group string are
          // deleted first, then rebuilt for each enabled door.
          if (Convert.ToBoolean(ConfigurationManager.AppSettings["InbioMultiCard"])) {
            if (deviceConnection.DeviceType == DeviceConnection.DevicesType.InbioProx ||
                deviceConnection.DeviceType == DeviceConnection.DevicesType.InbioPlus) {
              try {
                deviceConnection.deleteInbioMultiCard("", idGroupString);

                //doorsInBio holds one bit per door
                var doorsEnabled = new bool[4];
                // Example: doorsInBio 5 (binary 0101) enables doors 1 and 3. Values outside 1..15
                // leave every door disabled, so no rule is added.
                if (doorsInBio >= 1 && doorsInBio <= 15)
                  for (var door = 0; door < 4; door++)
                    doorsEnabled[door] = (doorsInBio & (1 << door)) != 0;

                // Each dependent gets one rule per enabled door, with the index built from
                // indexNumber, the group, "0" and the door. For example, indexNumber "7", group
                // "12" and door 2 give "71202".
                DataTable dtDependents = readEmployees.GetEmployeesDependencies(idEmployees);
                if (dtDependents != null && dtDependents.Rows.Count > 0) {
                  foreach (DataRow dependent in dtDependents.Rows) {
                    for (var door = 1; door <= 4; door++) {
                      if (!doorsEnabled[door - 1])
                        continue;
                      deviceConnection.setInbioMultiCard(
                        dependent["indexNumber"].ToString() + idGroupString + "0" + door, door.ToString(),
                        idGroupString, dependent["number"].ToString(), "", "", "");
                      // Turns on multi-card opening for the door each time a rule is written for
                      // it.
                      deviceConnection.setInbioParameters("Door" + door + "MultiCardOpenDoor=1");
                    }
                  }
                }
                else {
                  // Without dependents, the index is enrollNumber + "000" + door (for example, 25
                  // and door 1 give "250001"), and only the group is listed.
                  for (var door = 1; door <= 4; door++) {
                    if (!doorsEnabled[door - 1])
                      continue;
                    deviceConnection.setInbioMultiCard(enrollNumber + "000" + door, door.ToString(), idGroupString,
                      "", "", "", "");
                    deviceConnection.setInbioParameters("Door" + door + "MultiCardOpenDoor=1");
                  }
                }
              }
              catch (Exception e) {
                AccessUtils.AccessUtils.Log.Error("", e);
              }
            }
          }

          // Time zones are pushed only to these ZK models, and only when the user was sent and has
          // a schedule.
          if (sendUser && idTimeZone != "") {
            if (deviceConnection.DeviceType == DeviceConnection.DevicesType.ZkF7 ||
                deviceConnection.DeviceType == DeviceConnection.DevicesType.ZkF4 ||
                deviceConnection.DeviceType == DeviceConnection.DevicesType.ZkSF200 ||
                deviceConnection.DeviceType == DeviceConnection.DevicesType.ZkIclock ||
                deviceConnection.DeviceType == DeviceConnection.DevicesType.ZkIface ||
                deviceConnection.DeviceType == DeviceConnection.DevicesType.ZkSpeedFace ||
                deviceConnection.DeviceType == DeviceConnection.DevicesType.ZkMA300 ||
                deviceConnection.DeviceType == DeviceConnection.DevicesType.ZkProCapture) {
              AccessUtils.AccessUtils.Log.Debug("Employee has schedulee: " + idTimeZone);
              var userTimeZones = new ArrayList();
              var accessTimeZone = new AccessTimeZone();
              accessTimeZone.LoadAccessTimeZone(idTimeZone);
              // Black-and-white ZK devices take three consecutive zone numbers starting at
              // NumberTimeZones * 3 - 2, plus zone 1. For example, 2 gives 4, 5, 6 and 1; other
              // models get the number itself.
              if (deviceConnection.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ZkBlackWhite) {
                var firstTimeZone = accessTimeZone.NumberTimeZones * 3 - 2;
                userTimeZones.Add(firstTimeZone);
                userTimeZones.Add(firstTimeZone + 1);
                userTimeZones.Add(firstTimeZone + 2);
                userTimeZones.Add(1);
              }
              else {
                userTimeZones.Add(accessTimeZone.NumberTimeZones);
              }
              var resultSetSchedule = deviceConnection.SetUserTZ(enrollNumber, userTimeZones);
              AccessUtils.AccessUtils.Log.Debug("Result set schedule: " + resultSetSchedule);
            }
          }

          // The employee's access flag is updated only after a successful upload.
          if (sucessSetingUserInfo) {
            var updateEmployees = new Employees();
            updateEmployees.UpdateEmployee(idEmployees, hasAccess);
            return true;
          }
          return false;
        }
      }
      catch (Exception ex) {
        AccessUtils.AccessUtils.Log.Error("SetUserDevice error: " + ex.Message, ex);
      }

      return false;
    }

    /// <summary>
    /// Packs templates into consecutive slots of maxSize bytes; for example, three fingers with 768
    /// give 2304 bytes, with the second finger at offset 768. Exactly maxSize bytes are copied from
    /// each template, so each TemplateBytes must hold at least that many, or BlockCopy throws.
    /// </summary>
    private byte[] FingerprintsToBytes(ArrayList fingerPrints, int maxSize) {
      var fingerPrintsBytes = new byte[fingerPrints.Count * maxSize];
      for (var i = 0; i < fingerPrints.Count; i++) {
        var fingerPrint = (FingerPrints)fingerPrints[i];
        Buffer.BlockCopy(fingerPrint.TemplateBytes, 0, fingerPrintsBytes, i * maxSize, maxSize);
      }
      return fingerPrintsBytes;
    }

    /// <summary>
    /// Does nothing while no TCP manager has been set, and only logs a failure.
    /// </summary>
    private void broadcastTCPMessage(byte[] message) {
      try {
        if (_TCP_Manager != null) _TCP_Manager.BroadCastMessage(message);
      }
      catch (Exception ex) {
        AccessUtils.AccessUtils.Log.Error("broadcastTCPMessage error: " + ex.Message, ex);
      }
    }

    /// <summary>
    /// Expects idDevice to have an entry in `_deviceDoors`. It returns whichever door the Hashtable
    /// enumerates first, or a new empty Doors with a warning when the device has none.
    /// </summary>
    private Doors GetFirstDeviceDoor(string idDevice) {
      var deviceDoorList = (Hashtable)_deviceDoors[idDevice];
      foreach (int doorID in deviceDoorList.Keys) return (Doors)deviceDoorList[doorID];
      AccessUtils.AccessUtils.Log.Warn("Get first device door - Device id :" + idDevice + " don't have any door! ");
      return new Doors();
    }

    /// <summary>
    /// Returns the first key the Hashtable enumerates, or "-1" when the table is empty.
    /// </summary>
    private string GetFirstCardNumber(Hashtable hashtableTags) {
      foreach (string cardNumber in hashtableTags.Keys) return cardNumber;
      AccessUtils.AccessUtils.Log.Warn("Get first tag on hashTableTags! ");
      return "-1";
    }

    /// <summary>
    /// Write-only; the value set here is what broadcastTCPMessage sends through.
    /// </summary>
    public TCP_MessagesManager TCP_Manager {
      set { _TCP_Manager = value; }
    }

    /// <summary>
    ///   Occurs when an error detected on panel connection
    /// </summary>
    /// <param name="Sender"></param>
    /// <param name="ex"></param>
    private void panel_OnError(object Sender, Exception ex) {
      AccessUtils.AccessUtils.Log.Error("Error on panel!", ex);
    }

    /// <summary>
    ///   Occurs when panel disconnects from server
    /// </summary>
    /// <param name="Sender"></param>
    /// <param name="EndPoint"></param>
    private void panel_OnDisconnect(object Sender, IPEndPoint EndPoint) {
      AccessUtils.AccessUtils.Log.Info("Panel disconected!");
    }

    /// <summary>
    ///   Occurs when panel connects to server
    /// </summary>
    /// <param name="Sender"></param>
    private void panel_OnConnect(object Sender) {
      // Passes "-1" as the common device, so relays are switched only if `_deviceList` holds that
      // key, while display text is still sent. Any exception stops the remaining panels and is
      // logged at info level without details.
      try {
        AccessUtils.AccessUtils.Log.Info("Panel connected!!");
        var readPLDevice = new ParkingLotsPanels();

        //Get distinct panels
        var panels = readPLDevice.DB_GetDistinctPanelDevices();
        AccessUtils.AccessUtils.Log.Info("distinct list panel devices count : " + panels.Count);
        for (var i = 0; i < panels.Count; i++) {
          var lot = new ParkingLots();
          lot.LoadParkingLotsData(panels[i].IdParkingLots);
          UpdatePanelsText(panels[i].IdDevices, "-1", lot);
        }
      }
      catch {
        AccessUtils.AccessUtils.Log.Info("Error on Panel_OnConnect!!");
      }
    }

    /// <summary>
    ///   Update panels ( Devices ) info.
    /// </summary>
    /// <param name="idDevice">Device Identification</param>
    /// <param name="commonIdDevice">Device that receives the 'panel command' directly</param>
    /// <param name="pLot"> parking lot </param>
    private void UpdatePanelsText(string idDevice, string commonIdDevice, ParkingLots pLot) {
      try {
        // A lot counts as full when ActualOcupation reaches MaxCapacity, for example 50 of 50.
        // Full lots use FULL-state panels, with relays switched on and green InfoDisplay text.
        // Otherwise FREE-state panels have relays switched off and show red text followed by
        // FreeCount.
        if (!(pLot.ActualOcupation < pLot.MaxCapacity)) {
          //Open panels
          var parkingLotsPanels = new ParkingLotsPanels();
          var lotsPanels = parkingLotsPanels.GetParkingLotsPanel(idDevice, pLot.IdParkingLots,
            ParkingLotsStates.State.FULL);
          AccessUtils.AccessUtils.Log.Debug("FULL : Parking lot " + pLot.Name + " panels count : " + lotsPanels.Count);
          for (var j = 0; j < lotsPanels.Count; j++) {
            AccessUtils.AccessUtils.Log.Debug("FULL Unlock door relay number : " + lotsPanels[j].Relay.RelayNumber +
                                              "for idDevice : " + lotsPanels[j].IdDevices);

            if (_deviceList.ContainsKey(commonIdDevice))
              ((DeviceConnection)_deviceList[commonIdDevice]).SwitchRelay(lotsPanels[j].IdDevices,
                lotsPanels[j].Relay.RelayNumber, true);
            // Panels missing from `_panelsList` are skipped silently.
            if (_panelsList.ContainsKey(lotsPanels[j].DisplayPanel.IdPanels))
              _panelsList[lotsPanels[j].DisplayPanel.IdPanels].SendTextTodisplay(lotsPanels[j].InfoDisplay,
                TextColor.Green, true);
          }
        }
        else {
          //Close panels
          var parkingLotsPanels = new ParkingLotsPanels();
          var lotsPanels = parkingLotsPanels.GetParkingLotsPanel(idDevice, pLot.IdParkingLots,
            ParkingLotsStates.State.FREE);
          AccessUtils.AccessUtils.Log.Debug("FREE : Parking lot " + pLot.Name + " panels count : " + lotsPanels.Count);
          for (var j = 0; j < lotsPanels.Count; j++) {
            AccessUtils.AccessUtils.Log.Debug("FREE Unlock door relay number : " + lotsPanels[j].Relay.RelayNumber +
                                              "for idDevice : " + lotsPanels[j].IdDevices);

            // Relays are switched through the common device, addressing each panel's own device id
            // and relay number.
            if (_deviceList.ContainsKey(commonIdDevice))
              ((DeviceConnection)_deviceList[commonIdDevice]).SwitchRelay(lotsPanels[j].IdDevices,
                lotsPanels[j].Relay.RelayNumber, false);
            if (_panelsList.ContainsKey(lotsPanels[j].DisplayPanel.IdPanels))
              _panelsList[lotsPanels[j].DisplayPanel.IdPanels].SendTextTodisplay(
                lotsPanels[j].InfoDisplay + " " + pLot.FreeCount, TextColor.Red,
                true);
          }
        }
      }
      catch (Exception ex) {
        AccessUtils.AccessUtils.Log.Error("Error updating panel text!!", ex);
      }
    }

    /// <summary>
    /// Returns false with a message when the device is unknown, disconnected or rejects the rule. A
    /// device that is not Inbio returns true with a message, so callers can treat it as nothing to
    /// do.
    /// </summary>
    public bool AddInbioMultiCard(string idDevice, string index, string doorId, string group1, string group2,
      string group3, string group4, string group5, out string message) {
      message = "";
      if (!_deviceList.ContainsKey(idDevice)) {
        message = "O terminal não foi encontrado na listagem";
        return false;
      }

      var result = false;
      var ConnectionDevice = (DeviceConnection)_deviceList[idDevice];
      if (ConnectionDevice.DeviceType == DeviceConnection.DevicesType.InbioPlus
          || ConnectionDevice.DeviceType == DeviceConnection.DevicesType.InbioProx) {
        if (ConnectionDevice.Connected) {
          UpdateDeviceLastCommunication(idDevice);
          result = ConnectionDevice.setInbioMultiCard(index, doorId, group1, group2, group3, group4, group5);
          if (!result)
            message = "Erro ao adicionar multicard";
        }
        else {
          message = "O terminal não se encontra conectado";
        }
      }
      else {
        message = "O terminal não é do tipo inbio/c3";
        result = true;
      }

      return result;
    }

    /// <summary>
    /// Returns false when the device is unknown, not Inbio, not connected, or the delete fails. The
    /// index is deleted with an empty group string.
    /// </summary>
    public bool DeleteInbioMultiCard(string idDevice, string index) {
      if (!_deviceList.ContainsKey(idDevice))
        return false;

      var result = false;
      var ConnectionDevice = (DeviceConnection)_deviceList[idDevice];
      if (ConnectionDevice.DeviceType == DeviceConnection.DevicesType.InbioPlus
          || ConnectionDevice.DeviceType == DeviceConnection.DevicesType.InbioProx)
        if (ConnectionDevice.Connected) {
          UpdateDeviceLastCommunication(idDevice);
          result = ConnectionDevice.deleteInbioMultiCard(index, "");
        }

      return result;
    }

    #endregion
  }
}
