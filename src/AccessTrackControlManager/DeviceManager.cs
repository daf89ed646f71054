/*
 * Builds and wires up the runtime set of access devices and parking-lot display panels for an
 * AccessTrack instance. The constructor first runs BuildDeviceList, which walks every enabled
 * device connection, registers it in the shared tables, attaches event handlers through
 * RegisterEvents and opens its link. Only then does it run BuildPanelsList, which connects the
 * panels. RegisterEvents picks handlers by the logical device type, not by the connection's own
 * DevicesType. It also creates one shared schedule timer and a single subscription to the Suprema
 * server log. Handlers defined elsewhere in the class read the tables filled here.
 */
using AccessLogic;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using static AccessLogic.AccessEntities.Moviments;
using KimaldiKeyboardManager;
using PanelDeviceConnection;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Net.NetworkInformation;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Windows.Forms;
using VirdiServer;

namespace AccessTrackControlManager
{
  public partial class DeviceManager
  {
    /// <summary>
    /// Shared by every InBio and LPR device: created at most once, for the first device whose gates
    /// table has rows, and null when none does.
    /// </summary>
    private System.Threading.Timer timerTagInbioSchedule;
    /// <summary>
    /// Keyed by device.IdDevice; Hashtable.Add throws on a repeated id, so each device id can be
    /// added only once.
    /// </summary>
    private Hashtable _deviceList;
    /// <summary>
    /// Maps a device id to a Hashtable of int door keys to Doors; Doors.GetDeviceDoors receives
    /// this table and its result replaces it.
    /// </summary>
    private Hashtable _deviceDoors;
    private TCP_MessagesManager _TCP_Manager;
    /// <summary>
    /// One KeyboardManager per Tarjoo device id, created on first sight and never replaced.
    /// </summary>
    private Hashtable _devicesKeyManagers;
    private Hashtable _deviceReadedTagManag;
    private AccessTrack _acTrack;
    private string _readedCardNumber;
    private IN_OUT_SensorsSequence _in_Out_Sequence;
    private Dictionary<string, PanelConnection> _panelsList;
    /// <summary>
    /// Keyed by the AllDevices key, not by IdDevice; every enabled device starts at
    /// DoorMovType.None.
    /// </summary>
    private Dictionary<string, Doors.DoorMovType> _currentMovimentDevice;
    private Dictionary<string, Hashtable> _deviceDigitalInputs;
    private DateTime _lastBioMaxLastVisitorProcess;
    
    public Hashtable DeviceList => this._deviceList;

    /// <summary>
    /// Set after the first Suprema log subscription, so the server's OnLogEvent gets this handler
    /// once however many Suprema devices share it.
    /// </summary>
    private bool supremaEvent = false;

    /// <summary>
    /// Devices are built before panels, and the IN/OUT sensor sequence is created last, after both
    /// lists exist.
    /// </summary>
    public DeviceManager(AccessTrack acTrackRef)
    {
      this._acTrack = acTrackRef;
      this._deviceDigitalInputs = new Dictionary<string, Hashtable>();
      this._deviceList = new Hashtable();
      this._deviceDoors = new Hashtable();
      this._devicesKeyManagers = new Hashtable();
      this._deviceReadedTagManag = new Hashtable();
      this._currentMovimentDevice = new Dictionary<string, Doors.DoorMovType>();

      // The card-number field starts at the string "0", never at null.
      this._readedCardNumber = "0";
      this.BuildDeviceList();
      this.BuildPanelsList();
      this._in_Out_Sequence = new IN_OUT_SensorsSequence(MovDirectionType._IN_OUT, new ParkingLotSensors());
    }

    /// <summary>
    /// Fills _panelsList from the parking-lot panel collection and connects each panel that answers
    /// a ping. A panel that fails the ping keeps its handlers but is never connected here.
    /// </summary>
    private void BuildPanelsList()
    {
      ParkingLotsPanels parkingLotsPanels = new ParkingLotsPanels();
      ParkingLotsPanelsCollection parkingLotsPanelsColl = parkingLotsPanels.GetAllParkingLotsPanelsColl();
      this._panelsList = new Dictionary<string, PanelConnection>();
      // One try covers the whole build, so an exception on one panel skips every panel after it;
      // the error is only logged.
      try
      {
        for (int index = 0; index < parkingLotsPanelsColl.Count; ++index)
        {
          // When two parking lots share a panel id, the first one's address and port are kept and
          // later entries are ignored.
          if (!this._panelsList.ContainsKey(parkingLotsPanelsColl[index].DisplayPanel.IdPanels))
            this._panelsList.Add(parkingLotsPanelsColl[index].DisplayPanel.IdPanels, new PanelConnection(parkingLotsPanelsColl[index].DisplayPanel.IpAdress, parkingLotsPanelsColl[index].DisplayPanel.Port));
        }
        // Handlers are attached before ConnectPanel, so connect and error events raised during the
        // connect already reach this class.
        foreach (PanelConnection panelConnection in this._panelsList.Values)
        {
          panelConnection.OnConnect += new PanelConnection.OnConnectDelegate(this.panel_OnConnect);
          panelConnection.OnDisconnect += new PanelConnection.OnDisconnectDelegate(this.panel_OnDisconnect);
          panelConnection.OnError += new PanelConnection.OnErrorDelegate(this.panel_OnError);
          if (!panelConnection.Ping())
            AccessUtils.AccessUtils.Log.Warn("Cant pinging panel ip : " + panelConnection.IpPanel + "!!");
          else
          {
            AccessUtils.AccessUtils.Log.Info("Ping for panel ip : " + panelConnection.IpPanel + " success!!");
            panelConnection.ConnectPanel();
          }
        }
      }
      catch (Exception ex)
      {
        AccessUtils.AccessUtils.Log.Error("Error building panels List!!!", ex);
      }
    }

    /// <summary>
    /// Walks AllDevices once and, for each enabled device, records its movement state, adds it to
    /// _deviceList, attaches handlers and connects it. A repeated IdDevice makes Hashtable.Add
    /// throw; nothing here catches that, so the exception leaves the method and, on the first call,
    /// the constructor.
    /// </summary>
    public void BuildDeviceList()
    {
      AccessUtils.AccessUtils.Log.Debug("BuildDeviceList 1");
      // These two flags live only for one call: the UDP Kimaldi path registers only the first
      // Kimaldi device, and the SDK is initialised only for the first Suprema-type device.
      bool kimaldiUdpRegistered = false;
      bool sdkInitialized = false;
      foreach (string deviceKey in this._acTrack.Devs.AllDevices.Keys)
      {
        DeviceConnections.DeviceConnection device = (DeviceConnections.DeviceConnection) this._acTrack.Devs.AllDevices[deviceKey];
        if (!device.Enable)
        {
          AccessUtils.AccessUtils.Log.Info("Device is disabled, ignored connection. id dev : " + deviceKey);
        }
        else
        {
          // Logical type from the devices table, used to choose handlers and the serial path; the
          // device's own DeviceType drives the other branches.
          AccessLogic.AccessDevices.Devices.DeviceType deviceType = AccessLogic.AccessDevices.Devices.GetDeviceType(this._acTrack.Devs.DtDevices, device.IdDevice);
          try
          {
            if (!this._currentMovimentDevice.ContainsKey(deviceKey))
            {
              AccessUtils.AccessUtils.Log.Info("Adding mov device item for id dev : " + deviceKey);
              this._currentMovimentDevice.Add(deviceKey, Doors.DoorMovType.None);
            }
          }
          catch (Exception ex)
          {
            AccessUtils.AccessUtils.Log.Error("Error adding current mov device!", ex);
          }
          // Kimaldi devices connect here, inside their branch, because the shared connect block
          // further down skips them.
          if (device.DeviceType == DeviceConnections.DeviceConnection.DevicesType.ControlCardKimaldi)
          {
            if (!device.Enable)
            {
              AccessUtils.AccessUtils.Log.Info("DeviceConnection.DevicesType.ControlCardKimaldi disabled  id dev : " + deviceKey);
            }
            else
            {
              // A missing setting converts to false. A value that is not a boolean string throws
              // FormatException, and nothing here catches it.
              if (Convert.ToBoolean(ConfigurationManager.AppSettings["kimaldiUdpCommunication"]))
              {
                // In UDP mode only the first Kimaldi device gets handlers, a _deviceList entry and
                // ConnectEthernet. Later ones are only marked Connected, so they never enter
                // _deviceList, and the check at the end of the method still counts them as
                // connected.
                if (!kimaldiUdpRegistered)
                {
                  this.RegisterEvents(device, deviceType);
                  kimaldiUdpRegistered = true;
                  this._deviceList.Add(device.IdDevice, device);
                  device.ConnectEthernet();
                }
                else
                {
                  AccessUtils.AccessUtils.Log.Info("Set device connected : " + device.IdDevice);
                  device.Connected = true;
                }
              }
              else
              {
                this.RegisterEvents(device, deviceType);
                this._deviceList.Add(device.IdDevice, device);
                device.ConnectEthernet();
              }
              // Doors are loaded under the AllDevices key. The debug loop then logs every device's
              // doors gathered so far, not only this device's.
              Doors doors = new Doors();
              AccessUtils.AccessUtils.Log.Debug("Getting device id " + deviceKey + " doors!");
              this._deviceDoors = doors.GetDeviceDoors(this._deviceDoors, deviceKey);
              foreach (string doorDeviceId in this._deviceDoors.Keys)
              {
                Hashtable deviceDoor = (Hashtable) this._deviceDoors[doorDeviceId];
                foreach (int doorKey in deviceDoor.Keys)
                {
                  Doors doorByReader = (Doors) deviceDoor[doorKey];
                  AccessUtils.AccessUtils.Log.Debug("door for id Device : " + doorDeviceId + " doorType : " + doorByReader.DoorTypeName + " idDoorType : " + doorByReader.IdDoor);
                }
              }
            }
          }
          else if (device.DeviceType == DeviceConnections.DeviceConnection.DevicesType.ControlCardTarjoo)
          {
            Doors doors = new Doors();
            this._deviceDoors = doors.GetDeviceDoors(this._deviceDoors, device.IdDevice);
            if (this._devicesKeyManagers == null)
              this._devicesKeyManagers = new Hashtable();
            if (!this._devicesKeyManagers.ContainsKey(device.IdDevice))
            {
              AccessLogic.AccessDevices.Devices devices = new AccessLogic.AccessDevices.Devices();
              KeyboardManager keyboard = new KeyboardManager(device, devices.GetAutenticationType(device.IdDevice));
              keyboard.OnResultKeyboard += new OnResultKeyboardEventHandler(this.keyManag_OnResultKeyboard);
              // With CngSequentialWithWiegandIn the manager is created and subscribed but never
              // calls StartKeysListen here. GetAutenticationType is called twice, once for the
              // constructor and once for this check.
              if (devices.GetAutenticationType(device.IdDevice) != KeyboardManager.AutenticationType.CngSequentialWithWiegandIn)
                keyboard.StartKeysListen();
              this._devicesKeyManagers.Add(device.IdDevice, keyboard);
            }
            this._deviceList.Add(device.IdDevice, device);
            this.RegisterEvents(device, deviceType);
          }
          else if (device.IsAdms)
          {
            this._deviceList.Add(device.IdDevice, device);
          }
          else
          {
            this._deviceList.Add(device.IdDevice, device);
            this.RegisterEvents(device, deviceType);
          }
          // Connection step for every enabled non-ADMS device, reached after that device's
          // registration branch.
          if (device.Enable && !device.IsAdms)
          {
            // The negated chain of inequalities is true when DeviceType is one of the nine listed
            // ISO Suprema reader types, or is ControlCardTarjooSuprema. Types such as
            // BioEntry_Plus_Suprema never trigger InitSDK here.
            if (!(device.DeviceType != DeviceConnections.DeviceConnection.DevicesType.ISO_Card_Reader_Suprema && device.DeviceType != DeviceConnections.DeviceConnection.DevicesType.ISO_Card_Reader_Suprema_QR_Code && device.DeviceType != DeviceConnections.DeviceConnection.DevicesType.ISO_Card_Reader_Suprema_With_Gate_Relay && device.DeviceType != DeviceConnections.DeviceConnection.DevicesType.ISO_Card_Reader_Suprema_Slim && device.DeviceType != DeviceConnections.DeviceConnection.DevicesType.ISO_Card_Reader_Suprema_With_Gate_Relay_Vehicle_GateIn && device.DeviceType != DeviceConnections.DeviceConnection.DevicesType.ISO_Card_Reader_Suprema_With_Gate_Relay_Vehicle_GateOut && device.DeviceType != DeviceConnections.DeviceConnection.DevicesType.ISO_Card_Reader_Suprema_With_Boom_Gate && device.DeviceType != DeviceConnections.DeviceConnection.DevicesType.ISO_Card_Reader_Suprema_With_Boom_Gate_Vehicle_GateIn && device.DeviceType != DeviceConnections.DeviceConnection.DevicesType.ISO_Card_Reader_Suprema_With_Boom_Gate_Vehicle_GateOut) || device.DeviceType == DeviceConnections.DeviceConnection.DevicesType.ControlCardTarjooSuprema)
            {
              // InitSDK runs on the first matching device only; later devices of these types rely
              // on that one call.
              if (!sdkInitialized)
              {
                device.InitSDK();
                sdkInitialized = true;
              }
            }
            // Serial readers are chosen by the logical type, open a COM port and start real-time
            // reads at once.
            if (deviceType == AccessLogic.AccessDevices.Devices.DeviceType.SerialReader)
            {
              device.ConnectCOM();
              device.StartRealTimeReads();
            }
            else
            {
              // Every other non-Kimaldi device, Tarjoo included, gets ConnectEthernet followed by
              // SetDeviceTime(99). Of these, only SEAppG3 also starts real-time reads.
              if (device.DeviceType != DeviceConnections.DeviceConnection.DevicesType.ControlCardKimaldi)
              {
                device.ConnectEthernet();
                device.SetDeviceTime(99);
                if (device.DeviceType == DeviceConnections.DeviceConnection.DevicesType.SEAppG3)
                  device.StartRealTimeReads();
              }
            }
            // A failed connect is only logged with the device's LastErrorString. The device stays
            // in _deviceList and keeps its handlers.
            if (!device.Connected)
              AccessUtils.AccessUtils.Log.Error("Cannot connect to device : " + device.Name + "!" + device.LastErrorString);
            else
              this.UpdateDeviceLastCommunication(device.IdDevice);
          }
        }
      }
    }

    /// <summary>
    /// Attaches handlers to one device according to its logical type. Most groups get the error,
    /// connect and disconnect handlers, but UHF, IDFace, Anviz, HikVision and LPR devices get only
    /// their type-specific events. Each call adds handlers again, so registering the same device
    /// twice would fire its handlers twice.
    /// </summary>
    private void RegisterEvents(
      DeviceConnections.DeviceConnection _device,
      AccessLogic.AccessDevices.Devices.DeviceType devType)
    {
      AccessUtils.AccessUtils.Log.Debug("Going to register events for device : " + _device.Name + " devtype : " + _device.DeviceType);
      switch (devType)
      {
        case AccessLogic.AccessDevices.Devices.DeviceType.SerialReader:
        case AccessLogic.AccessDevices.Devices.DeviceType.SEAppG3:
          _device.OnErrorConnectingDevice += new DeviceConnections.ConnectDeviceEventHandler(this._device_OnErrorConnectingDevice);
          _device.OnConnect += new DeviceConnections.ConnectDevice(this._device_OnConnect);
          _device.OnDisconnect += new DeviceConnections.DisconnectDevice(this._device_OnDisconnect);
          // The table is created lazily in case it is null, although the constructor already
          // creates it.
          if (this._deviceReadedTagManag == null)
            this._deviceReadedTagManag = new Hashtable();
          // For serial and SEAppG3 readers, single active tags are only written to the debug log.
          _device.onReceiveNewActiveTag += new DeviceConnections.ActiveTagReceivedEventHandler((o, e) => AccessUtils.AccessUtils.Log.Debug("-- Test onReceiveNewActiveTag -- Tag: " + e.Number));
          // Cumulative tag lists and their member updates refresh the device's last-communication
          // time, then log each tag key.
          _device.onReceiveNewCumulativeListActiveTag += delegate(object o, DeviceConnections.ActiveTagCumulativeListReceivedEventArgs e)
          {
            this.UpdateDeviceLastCommunication(e.IdDevice);
            foreach (DictionaryEntry cumulativeList in e.CumulativeList)
              AccessUtils.AccessUtils.Log.Debug("-- Test onReceiveNewCumulativeListActiveTag -- Tag: " + cumulativeList.Key);
          };
          _device.onReceiveUpdatesMembersCumulativeListActiveTag += delegate(object o, DeviceConnections.ActiveCumulativeListUpdateRecievedEventArgs e)
          {
            this.UpdateDeviceLastCommunication(e.IdDevice);
            foreach (DictionaryEntry cumulativeList in e.UpdateMemberscumulativeList)
              AccessUtils.AccessUtils.Log.Debug("-- Test onReceiveUpdatesMembersCumulativeListActiveTag -- Tag: " + cumulativeList.Key);
          };
          break;
        case AccessLogic.AccessDevices.Devices.DeviceType.ControlCardKimaldi:
          _device.OnErrorConnectingDevice += new DeviceConnections.ConnectDeviceEventHandler(this._device_OnErrorConnectingDevice);
          _device.OnVerifyCardKimaldi += new DeviceConnections.CardVerifyKimaldiEventHandler(this._device_OnCardVerifyKimaldi);
          _device.OnKimaldiButtonClick += new DeviceConnections.CardVerifyKimaldiButtonClickEventHandler(this._device_OnKimaldiButtonClick);
          // Digital-input events are wired only for Kimaldi devices that the devices table marks
          // as parking-lot controllers.
          if (AccessLogic.AccessDevices.Devices.IsParkingLotControler(this._acTrack.Devs.DtDevices, _device.IdDevice))
            _device.OnKimaldiDigitalInput += new DeviceConnections.KimaldiOnDigitalInputEventHandler(this._device_OnKimaldiDigitalInput);
          _device.OnConnect += new DeviceConnections.ConnectDevice(this._device_OnConnect);
          _device.OnDisconnect += new DeviceConnections.DisconnectDevice(this._device_OnDisconnect);
          break;
        case AccessLogic.AccessDevices.Devices.DeviceType.ControlCardTarjoo:
          _device.OnErrorConnectingDevice += new DeviceConnections.ConnectDeviceEventHandler(this._device_OnErrorConnectingDevice);
          _device.OnVerifyCardKimaldi += new DeviceConnections.CardVerifyKimaldiEventHandler(this._device_OnCardVerifyKimaldi);
          // Tarjoo reuses the Kimaldi card-verify handler and adds key-press events; it has no
          // button or digital-input handler.
          _device.OnKimaldiKey += new DeviceConnections.KimaldiOnKeyEventHandler(this._device_OnKimaldiKey);
          _device.OnConnect += new DeviceConnections.ConnectDevice(this._device_OnConnect);
          _device.OnDisconnect += new DeviceConnections.DisconnectDevice(this._device_OnDisconnect);
          break;
        case AccessLogic.AccessDevices.Devices.DeviceType.BioFaceInBio:
        case AccessLogic.AccessDevices.Devices.DeviceType.BioFaceSuprema:
        case AccessLogic.AccessDevices.Devices.DeviceType.BioFaceSuprema_QRCode:
        case AccessLogic.AccessDevices.Devices.DeviceType.BioFaceSuprema_Vehicle_GateIn:
        case AccessLogic.AccessDevices.Devices.DeviceType.BioFaceSuprema_Vehicle_GateOut:
        case AccessLogic.AccessDevices.Devices.DeviceType.BioFaceSuprema_With_Gate_Relay:
          // Only these BioFace types get door status changes; the XPro2 types below do not.
          _device.OnDoorStatusChanged += new DeviceConnections.DoorStatusHandler(this._device_DoorStatusHandler);
          _device.OnVerifyUser += new DeviceConnections.UserVerifyEventHandler(this._device_OnVerifyUser);
          _device.OnErrorConnectingDevice += new DeviceConnections.ConnectDeviceEventHandler(this._device_OnErrorConnectingDevice);
          _device.OnConnect += new DeviceConnections.ConnectDevice(this._device_OnConnect);
          _device.OnDisconnect += new DeviceConnections.DisconnectDevice(this._device_OnDisconnect);
          break;
        case AccessLogic.AccessDevices.Devices.DeviceType.BioFaceXPro2:
        case AccessLogic.AccessDevices.Devices.DeviceType.BioFaceXPro2WithOutPassBack:
          _device.OnVerifyUser += new DeviceConnections.UserVerifyEventHandler(this._device_OnVerifyUser);
          _device.OnErrorConnectingDevice += new DeviceConnections.ConnectDeviceEventHandler(this._device_OnErrorConnectingDevice);
          _device.OnConnect += new DeviceConnections.ConnectDevice(this._device_OnConnect);
          _device.OnDisconnect += new DeviceConnections.DisconnectDevice(this._device_OnDisconnect);
          // Besides verify and connection events, XPro2 devices raise InBio event triggers.
          _device.OnInbioEventTrigger += new DeviceConnections.InbioEventTriggerHandler(this._device_OnInbioEventTrigger);
          // The first XPro2 or LPR device with gate rows starts the shared timer: first run after
          // 5000 ms, then every 30000 ms. A device with no gate rows leaves it null, so a later
          // device can still create it.
          if (this.timerTagInbioSchedule == null)
          {
            DataTable gatesDetailsByDevice = new Gates().GetGatesDetailsByDevice(_device.IdDevice);
            if (gatesDetailsByDevice != null && gatesDetailsByDevice.Rows.Count > 0)
            {
              this.timerTagInbioSchedule = new System.Threading.Timer(new TimerCallback(this._device_OnInbioReaderSchedule), null, 5000, 30000);
              break;
            }
            break;
          }
          break;
        case AccessLogic.AccessDevices.Devices.DeviceType.UHFReader:
          // UHF readers get only tag and schedule events, with no connection or error handlers.
          _device.OnTagUHFReceived += new DeviceConnections.TagUHFReceivedHandler(this._device_OnTagUHFReceived);
          _device.OnUHFReaderSchedule += new DeviceConnections.UHFReaderScheduleHandler(this._device_OnUHFReaderSchedule);
          break;
        case AccessLogic.AccessDevices.Devices.DeviceType.ISO_Card_Reader_Suprema:
        case AccessLogic.AccessDevices.Devices.DeviceType.ISO_Card_Reader_Suprema_With_Gate_Relay:
        case AccessLogic.AccessDevices.Devices.DeviceType.BioEntry_Plus_Suprema:
        case AccessLogic.AccessDevices.Devices.DeviceType.BioEntry_Plus_Suprema_With_Gate_Relay:
        case AccessLogic.AccessDevices.Devices.DeviceType.ControlCardTarjooSuprema:
        case AccessLogic.AccessDevices.Devices.DeviceType.ISO_Card_Reader_Suprema_Only_Read_Cards_Without_Door_Controler:
        case AccessLogic.AccessDevices.Devices.DeviceType.ISO_Card_Reader_Suprema_Slim:
        case AccessLogic.AccessDevices.Devices.DeviceType.ISO_Card_Reader_Suprema_With_Gate_Relay_Slim:
        case AccessLogic.AccessDevices.Devices.DeviceType.ISO_Card_Reader_Suprema_Slim_Controled_Access:
        case AccessLogic.AccessDevices.Devices.DeviceType.Handpunch_BioStation2:
          // The log handler goes on the Suprema server of the first device that has one; devices
          // with a null _supremaServer skip it and leave the flag unset.
          if (!this.supremaEvent && _device._supremaServer != null)
          {
            _device._supremaServer.OnLogEvent += new SupremaServer.LogEventHandler(this._device_OnLogEvent);
            this.supremaEvent = true;
          }
          _device.OnVerifyUser += new DeviceConnections.UserVerifyEventHandler(this._device_OnVerifyUser);
          _device.OnErrorConnectingDevice += new DeviceConnections.ConnectDeviceEventHandler(this._device_OnErrorConnectingDevice);
          _device.OnConnect += new DeviceConnections.ConnectDevice(this._device_OnConnect);
          _device.OnDisconnect += new DeviceConnections.DisconnectDevice(this._device_OnDisconnect);
          break;
        case AccessLogic.AccessDevices.Devices.DeviceType.IDFace_Suprema:
          _device.OnVerifyUser += new DeviceConnections.UserVerifyEventHandler(this._device_OnVerifyUser);
          break;
        case AccessLogic.AccessDevices.Devices.DeviceType.AnvizReaderBio:
          _device.OnVerifyUserAnviz += new DeviceConnections.UserVerifyAnvizEventHandler(this._device_OnVerifyUserAnviz);
          break;
        case AccessLogic.AccessDevices.Devices.DeviceType.HikVisionFace:
          // Unlike the Suprema branch, there is no once-only guard, so each HikVision device adds
          // the Virdi log handler to its own _virdiServer. This device gets no verify or
          // connection handlers.
          _device._virdiServer.OnLogEvent += new VirdiServer.LogEventHandler(this._device_OnLogEventVirdi);
          break;
        case AccessLogic.AccessDevices.Devices.DeviceType.LPR_Inbio:
        case AccessLogic.AccessDevices.Devices.DeviceType.LPR_OtherDevices:
          // LPR devices also report people counts, and they share the InBio schedule timer with
          // the XPro2 branch.
          _device.OnLprPlateReceived += new DeviceConnections.LprPlateReceivedHandler(this._device_OnLprPlateReceived);
          _device.OnCountPeopleReceived += new DeviceConnections.CountPeopleReceivedHandler(this._device_OnCountPeopleReceived);
          if (this.timerTagInbioSchedule == null)
          {
            DataTable gatesDetailsByDevice = new Gates().GetGatesDetailsByDevice(_device.IdDevice);
            if (gatesDetailsByDevice != null && gatesDetailsByDevice.Rows.Count > 0)
            {
              this.timerTagInbioSchedule = new System.Threading.Timer(new TimerCallback(this._device_OnInbioReaderSchedule), null, 5000, 30000);
              break;
            }
            break;
          }
          break;
        default:
          // Any type not listed above gets the generic verify, error, connect and disconnect
          // handlers.
          _device.OnVerifyUser += new DeviceConnections.UserVerifyEventHandler(this._device_OnVerifyUser);
          _device.OnErrorConnectingDevice += new DeviceConnections.ConnectDeviceEventHandler(this._device_OnErrorConnectingDevice);
          _device.OnConnect += new DeviceConnections.ConnectDevice(this._device_OnConnect);
          _device.OnDisconnect += new DeviceConnections.DisconnectDevice(this._device_OnDisconnect);
          break;
      }
    }
  }
}
