/*
 * Builds and wires up the device layer of the access manager: the constructor creates the lookup
 * tables, connects every enabled device from `_acTrack.Devs.AllDevices` and every parking-lot
 * display panel, and hooks their events to handler methods on this class. `BuildDeviceList` picks
 * a connection path by device type. It calls `RegisterEvents`, which subscribes handlers and
 * starts shared or per-device timers according to the database device type. Some shared resources
 * are set up only once per call or per instance, tracked by flags: the SDK init, the Kimaldi UDP
 * device, the ADMS push-server subscription per port and the Suprema log subscription. The two
 * handlers at the end process licence-plate reads and people-count reports, resolve the device by
 * IP and may open relays or update LED panels.
 */
using System;
using System.Collections;
using AccessLogic;
using static AccessLogic.AccessEntities.Moviments;
using DeviceConnections;
using AccessLogic.AccessDevices;
using System.Collections.Generic;
using System.Data;
using AccessUtils;
using System.Threading;
using KimaldiKeyboardManager;
using PanelDeviceConnection;
using AccessLogic.AccessEntities;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        #region Variables
        
        /// <summary>
        /// Devices that were registered and connected, keyed by `IdDevice` with a
        /// `DeviceConnection` as value; the plate and people-count handlers look up relay devices
        /// here.
        /// </summary>
        private Hashtable _deviceList;

        /// <summary>
        /// Maps a device id to an inner `Hashtable` of door type id to `Doors`; `GetDeviceDoors`
        /// receives this table and returns it with the given device's doors merged in.
        /// </summary>
        private Hashtable _deviceDoors;

        /// <summary>
        /// One `KeyboardManager` per `KimaldiKeyboard` device id; the `ContainsKey` check in
        /// `BuildDeviceList` keeps a second manager from being created for the same device.
        /// </summary>
        private Hashtable _devicesKeyManagers;

        /// <summary>
        /// Initialised in the constructor and re-created in `RegisterEvents` if null, before tag
        /// events are hooked for IPhone and Biometrico devices.
        /// </summary>
        private Hashtable _deviceReadedTagManag;

        /// <summary>
        /// A single timer shared by all InbioFaceStation, InbioPro and LPR devices; it is created
        /// by the first such device that has gate details, and later devices reuse it.
        /// </summary>
        private Timer timerTagInbioSchedule;

        /// <summary>
        /// One timer per PCBoxTV device id; `Dictionary.Add` throws if the same id is registered
        /// twice.
        /// </summary>
        private Dictionary<String, Timer> timerPCBoxTV = new Dictionary<String, Timer>();

        private Dictionary<string, int> dicLastIndex = new Dictionary<string, int>();

        private AccessTrack _acTrack;

        /// <summary>
        /// Set to "0" in the constructor.
        /// </summary>
        private string _readedCardNumber;
        /// <summary>
        /// Built last in the constructor, after the device and panel lists, with no movement
        /// direction and a `ParkingLotSensors` for the same client id.
        /// </summary>
        private IN_OUT_SensorsSequence _in_Out_Sequence;

        /// <summary>
        /// Display panels keyed by `IdPanels`; when several parking-lot entries name the same panel
        /// id, only the first one gets a `PanelConnection`.
        /// </summary>
        private Dictionary<string, PanelConnection> _panelsList;

        /// <summary>
        /// Current door movement state per device key; every enabled device starts at `DoorClose`.
        /// </summary>
        private Dictionary<string, Doors.DoorMovType> _currentMovimentDevice;

        /// <summary>
        /// Digital input tables keyed by device id, created empty in the constructor.
        /// </summary>
        private Dictionary<string, Hashtable> _deviceDigitalInputs;

        /// <summary>
        /// ADMS push-server ports that already have `OnPushEvent` subscribed; the value is always
        /// `true` and only the key matters.
        /// </summary>
        private Dictionary<int, bool> admsEvent = new Dictionary<int, bool>();

        private DateTime _lastBioMaxLastVisitorProcess;

        /// <summary>
        /// Holds a list of all the devices connected to this instance.
        /// </summary>
        public Hashtable DeviceList
        {
            // Returns the live table itself rather than a copy, so callers see devices added later
            // and can change its contents.
            get
            {
                return this._deviceList;
            }
        }

        #endregion

        #region Public members

        /// <summary>
        /// Static, so the value is shared by every `DeviceManager` instance instead of held per
        /// instance.
        /// </summary>
        public static string readedCard;
        /// <summary>
        /// Becomes true once `OnLogEvent` is subscribed on a Suprema server, so later Suprema
        /// devices do not add a second subscription; it is never reset.
        /// </summary>
        private bool supremaEvent = false;

        #endregion

        #region Constructors

        /// <summary>
        /// Every table must exist before `BuildDeviceList` runs, because that method and
        /// `RegisterEvents` write into them straight away. Device and panel connections are
        /// therefore made during construction, and the object is only usable after they return.
        /// </summary>
        public DeviceManager(AccessTrack acTrackRef)
        {
            _acTrack = acTrackRef;
            _deviceDigitalInputs = new Dictionary<string, Hashtable>();
            _deviceList = new Hashtable();
            _deviceDoors = new Hashtable();
            _devicesKeyManagers = new Hashtable();
            _deviceReadedTagManag = new Hashtable();
            // These three are already initialised at their declarations; the constructor swaps in
            // fresh empty instances.
            timerPCBoxTV = new Dictionary<string, Timer>();
            dicLastIndex = new Dictionary<string, int>();
            admsEvent = new Dictionary<int, bool>();

            // Filled in `BuildDeviceList` with a `DoorClose` entry for each enabled device.
            _currentMovimentDevice = new Dictionary<string, AccessLogic.AccessDevices.Doors.DoorMovType>();
            _readedCardNumber = "0";

            // Devices go first, then panels. A failure inside `BuildPanelsList` is caught and
            // logged there, so the constructor still finishes.
            BuildDeviceList();
            BuildPanelsList();
            _in_Out_Sequence = new IN_OUT_SensorsSequence(_acTrack.ClientId, MovDirectionType.None,
                new ParkingLotSensors(_acTrack.ClientId));
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Reads all parking-lot panel records, builds one `PanelConnection` per distinct panel id,
        /// hooks its connect, disconnect and error events, and connects only the panels that answer
        /// a ping. If an exception is thrown part way through, it is logged, the remaining panels
        /// are skipped and no exception leaves the method.
        /// </summary>
        private void BuildPanelsList()
        {
            ParkingLotsPanelsCollection parkingLotsPaneles = _acTrack.ParkingLotsPanels.GetAllParkingLotsPanelsColl();

            // Assigned before the `try`, so the dictionary exists even when building it fails.
            _panelsList = new Dictionary<string, PanelConnection>();

            try
            {
                for (int i = 0; i < parkingLotsPaneles.Count; i++)
                {
                    // De-duplicates by `IdPanels`. Two entries with panel id "P1" produce one
                    // connection, using the IP and port of the first entry.
                    if (!_panelsList.ContainsKey(parkingLotsPaneles[i].DisplayPanel.IdPanels))
                    {
                        _panelsList.Add(parkingLotsPaneles[i].DisplayPanel.IdPanels,
                            new PanelConnection(parkingLotsPaneles[i].DisplayPanel.IpAdress,
                                parkingLotsPaneles[i].DisplayPanel.Port));
                    }
                }

                // Handlers are attached before `ConnectPanel` so that the connect event raised by
                // that call is not missed.
                foreach (PanelConnection panel in _panelsList.Values)
                {
                    panel.OnConnect += panel_OnConnect;
                    panel.OnDisconnect += panel_OnDisconnect;
                    panel.OnError += panel_OnError;

                    // A panel that fails the ping is only logged. It stays in `_panelsList` with
                    // its handlers attached but is not connected here.
                    if (!panel.Ping())
                    {
                        AccessUtils.AccessUtils.Log.Warn("Cant pinging panel ip : " + panel.IpPanel + "!!");
                    }
                    else
                    {
                        AccessUtils.AccessUtils.Log.Info("Ping for panel ip : " + panel.IpPanel + " success!!");
                        panel.ConnectPanel();
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error building panels List!!!", ex);
            }
        }

        /// <summary>
        /// Initializes and adds the list of devices to a hashtable.
        /// </summary>
        public void BuildDeviceList()
        {
            AccessUtils.AccessUtils.Log.Debug("BuildDeviceList 1");

            // Local flags, so they reset on each call. `isUdpKimaldi` lets only the first
            // ControlCardKimaldi device open the UDP link, and `isSdkDevice` lets only the first
            // SDK-based device call `InitSDK`.
            bool isUdpKimaldi = false;
            bool isSdkDevice = false;

            foreach (string key in _acTrack.Devs.AllDevices.Keys)
            {
                // `AllDevices` holds `DeviceConnection` objects; the cast fails for any other
                // type.
                DeviceConnection device = (DeviceConnection)_acTrack.Devs.AllDevices[key];

                // Disabled devices are skipped before anything else, so they get no movement
                // entry, no events and no connection.
                if (!device.Enable)
                {
                    AccessUtils.AccessUtils.Log.Info("Device is disabled, ignored connection. id dev : " + key);

                    continue;
                }

                // The database device type from `DtDevices` decides which events `RegisterEvents`
                // subscribes. `device.DeviceType` is a separate enum and decides the connection
                // path below.
                var devType = Devices.GetDeviceType(_acTrack.Devs.DtDevices, device.IdDevice);

                try
                {
                    // The `ContainsKey` guard means a repeat call of `BuildDeviceList` keeps the
                    // existing movement state instead of throwing on a duplicate key.
                    if (!_currentMovimentDevice.ContainsKey(key))
                    {
                        AccessUtils.AccessUtils.Log.Info("Adding mov device item for id dev : " + key);

                        _currentMovimentDevice.Add(key, Doors.DoorMovType.DoorClose);
                    }
                }
                catch (Exception ex)
                {
                    AccessUtils.AccessUtils.Log.Error("Error adding current mov device!", ex);
                }

                if (device.DeviceType == DeviceConnection.DevicesType.ControlCardKimaldi)
                {
                    if (!device.Enable)
                    {
                        AccessUtils.AccessUtils.Log.Info("DeviceConnection.DevicesType.ControlCardKimaldi disabled " + " id dev : " + key);

                        continue;
                    }

                    // In UDP mode only the first ControlCardKimaldi device gets events, a
                    // `_deviceList` entry and `ConnectEthernet`. Every later one is only flagged
                    // `Connected = true` and has no entry in `_deviceList`.
                    if (_acTrack.KimaldiUdpCommunication)
                    {
                        if (!isUdpKimaldi)
                        {
                            RegisterEvents(device, devType);

                            isUdpKimaldi = true;

                            _deviceList.Add(device.IdDevice, device);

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
                        // Without UDP mode, each ControlCardKimaldi device is registered and
                        // connected on its own.
                        RegisterEvents(device, devType);

                        _deviceList.Add(device.IdDevice, device);

                        device.ConnectEthernet();
                    }

                    AccessUtils.AccessUtils.Log.Debug("Getting device id " + key + " doors!");

                    // Merges this device's doors into `_deviceDoors`. The loop that follows logs
                    // every door of every device gathered so far, not only this device's doors.
                    _deviceDoors = _acTrack.Doors.GetDeviceDoors(_deviceDoors, key);

                    foreach (string idDevice in _deviceDoors.Keys)
                    {
                        Hashtable doorsType = (Hashtable)_deviceDoors[idDevice];

                        foreach (int idTypeDoor in doorsType.Keys)
                        {
                            Doors door = (Doors)doorsType[idTypeDoor];

                            AccessUtils.AccessUtils.Log.Debug("door for id Device : " + idDevice + " doorType : " + door.DoorTypeName +
                                " idDoorType : " + door.IdDoor);
                        }
                    }
                }
                else if (device.DeviceType == DeviceConnection.DevicesType.KimaldiKeyboard)
                {
                    // Keyboard devices also get their doors merged into `_deviceDoors`, but
                    // nothing is logged for them.
                    _deviceDoors = _acTrack.Doors.GetDeviceDoors(_deviceDoors, device.IdDevice);

                    if (_devicesKeyManagers == null)
                    {
                        _devicesKeyManagers = new Hashtable();
                    }

                    // Creates at most one keyboard manager per device and subscribes
                    // `keyManag_OnResultKeyboard` for its results.
                    if (!_devicesKeyManagers.ContainsKey(device.IdDevice))
                    {
                        KeyboardManager keyManag = new KeyboardManager(device,
                            _acTrack.Devs.GetAutenticationType(device.IdDevice));

                        keyManag.OnResultKeyboard += keyManag_OnResultKeyboard;

                        // Key listening starts only when the authentication type is not `Card`; a
                        // card-only keyboard has its manager built but not listening.
                        if (_acTrack.Devs.GetAutenticationType(device.IdDevice) != KeyboardManager.AutenticationType.Card)
                        {
                            keyManag.StartKeysListen();
                        }

                        _devicesKeyManagers.Add(device.IdDevice, keyManag);
                    }

                    // Here the device is added before `RegisterEvents`, which is the reverse of
                    // the Kimaldi branch; `Hashtable.Add` throws if the same `IdDevice` is already
                    // present.
                    _deviceList.Add(device.IdDevice, device);
                    RegisterEvents(device, devType);
                }
                else
                {
                    // Every other device type is added and registered here. Connecting happens in
                    // the block below.
                    _deviceList.Add(device.IdDevice, device);

                    RegisterEvents(device, devType);
                }

                // ADMS devices are added and registered but never connected here, and they never
                // get a last-communication update from this method.
                if ((device.Enable) && (!device.IsAdms))
                {
                    // The SDK is started once, on the first device of any of these types; later
                    // devices of these types rely on that single `InitSDK` call.
                    if (device.DeviceType == DeviceConnection.DevicesType.Suprema ||
                        device.DeviceType == DeviceConnection.DevicesType.SupremaSync ||
                        device.DeviceType == DeviceConnection.DevicesType.SupremaSlave ||
                        device.DeviceType == DeviceConnection.DevicesType.SupremaFingerCardController ||
                        device.DeviceType == DeviceConnection.DevicesType.SupremaFaceStation2 ||
                        device.DeviceType == DeviceConnection.DevicesType.InbioArc ||
                        device.DeviceType == DeviceConnection.DevicesType.InbioFaceStation ||
                        device.DeviceType == DeviceConnection.DevicesType.SupremaBioMini ||
                        device.DeviceType == DeviceConnection.DevicesType.SupremaDuoS ||
                        device.DeviceType == DeviceConnection.DevicesType.PCBoxTV)
                    {
                        if (!isSdkDevice)
                        {
                            device.InitSDK();

                            isSdkDevice = true;
                        }
                    }

                    // Biometric devices connect over the COM port and start real-time reads. Every
                    // other type except ControlCardKimaldi connects over Ethernet and has its
                    // clock set to its time zone.
                    if (devType == Devices.DeviceType.Biometrico)
                    {
                        device.ConnectCOM();
                        device.StartRealTimeReads();
                    }
                    else
                    {
                        // ControlCardKimaldi is left out because its branch above already called
                        // `ConnectEthernet`, or marked it connected in UDP mode.
                        if ((device.DeviceType != DeviceConnection.DevicesType.ControlCardKimaldi))
                        {
                            device.ConnectEthernet();
                            device.SetDeviceTime(device.DeviceTimeZone);

                            // Among the Ethernet devices, only InbioPro starts real-time reads.
                            if (device.DeviceType == DeviceConnection.DevicesType.InbioPro)
                            {
                                device.StartRealTimeReads();
                            }
                        }
                    }

                    // `Connected` is checked after the connect calls. A failure is only logged
                    // with `LastErrorString` and the device stays in `_deviceList`; a success
                    // stamps its last-communication time.
                    if (!device.Connected)
                    {
                        AccessUtils.AccessUtils.Log.Error("Cannot connect to device : " + device.Name + "!" + 
                            device.LastErrorString);
                    }
                    else
                    {
                        UpdateDeviceLastCommunication(device.IdDevice);
                    }
                }
            }
        }

        #region device method events
        /// <summary>
        /// Subscribes this manager's handlers to a device according to its database type. ADMS
        /// devices are handled separately through their push server. Some subscriptions are shared
        /// and set up only once: one per ADMS port, one Suprema log subscription and one Inbio/LPR
        /// schedule timer.
        /// </summary>
        private void RegisterEvents(DeviceConnection _device, Devices.DeviceType devType)
        {
            AccessUtils.AccessUtils.Log.Debug("Going to register events for device : " + _device.Name +
                                              " devtype : " + _device.DeviceType);

            // ADMS devices take no per-device events. One `OnPushEvent` subscription is made per
            // push-server port, so two ADMS devices on port 8080 share a single handler call per
            // event.
            if (_device.IsAdms)
            {
                if (_device._pushServer != null)
                {
                    if (!admsEvent.ContainsKey(_device.Port))
                    {
                        admsEvent.Add(_device.Port, true);

                        _device._pushServer.OnPushEvent += _device_OnPushEvent;
                    }
                }
            }
            else
            {
                // The switch is on the database `devType`, not on `_device.DeviceType`. Types not
                // listed fall to `default`, which hooks verify, error, connect and disconnect.
                switch (devType)
                {
                    case Devices.DeviceType.IPhone:
                    case Devices.DeviceType.Biometrico:
                        _device.OnErrorConnectingDevice += _device_OnErrorConnectingDevice;

                        _device.OnConnect += _device_OnConnect;
                        _device.OnDisconnect += _device_OnDisconnect;

                        if (_deviceReadedTagManag == null)
                        {
                            _deviceReadedTagManag = new Hashtable();
                        }

                        // This handler and the two tag-list handlers below are anonymous
                        // delegates, so they cannot be removed again with `-=`. The
                        // cumulative-list handlers also refresh the device's last-communication
                        // time.
                        _device.onReceiveNewActiveTag += delegate (Object o, ActiveTagReceivedEventArgs e)
                        {
                            AccessUtils.AccessUtils.Log.Debug("-- Test onReceiveNewActiveTag -- Tag: " + e.Number);
                        };

                        _device.onReceiveNewCumulativeListActiveTag += delegate (Object o, ActiveTagCumulativeListReceivedEventArgs e)
                        {
                            UpdateDeviceLastCommunication(e.IdDevice);

                            foreach (DictionaryEntry entry in e.CumulativeList)
                            {
                                AccessUtils.AccessUtils.Log.Debug("-- Test onReceiveNewCumulativeListActiveTag -- Tag: " + entry.Key);
                            }
                        };

                        _device.onReceiveUpdatesMembersCumulativeListActiveTag += delegate (Object o, ActiveCumulativeListUpdateRecievedEventArgs e)
                        {
                            UpdateDeviceLastCommunication(e.IdDevice);

                            foreach (DictionaryEntry entry in e.UpdateMemberscumulativeList)
                            {
                                AccessUtils.AccessUtils.Log.Debug("-- Test onReceiveUpdatesMembersCumulativeListActiveTag -- Tag: " + entry.Key);
                            }
                        };

                        break;
                    case Devices.DeviceType.ControlCardKimaldi:
                        _device.OnErrorConnectingDevice += _device_OnErrorConnectingDevice;
                        _device.OnVerifyCardKimaldi += _device_OnCardVerifyKimaldi;
                        _device.OnKimaldiButtonClick += _device_OnKimaldiButtonClick;

                        // Digital-input events are hooked only for devices that `DtDevices` marks
                        // as parking-lot controllers.
                        if (Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, _device.IdDevice))
                        {
                            _device.OnKimaldiDigitalInput += _device_OnKimaldiDigitalInput;
                        }

                        _device.OnConnect += _device_OnConnect;
                        _device.OnDisconnect += _device_OnDisconnect;
                        break;
                    case Devices.DeviceType.KimaldiKeyboard:
                        _device.OnErrorConnectingDevice += _device_OnErrorConnectingDevice;
                        _device.OnVerifyCardKimaldi += _device_OnCardVerifyKimaldi;
                        _device.OnKimaldiKey += _device_OnKimaldiKey;
                        _device.OnConnect += _device_OnConnect;
                        _device.OnDisconnect += _device_OnDisconnect;

                        break;
                    case Devices.DeviceType.SensorMag:
                    case Devices.DeviceType.Inbio160:
                    case Devices.DeviceType.Inbio260:
                    case Devices.DeviceType.InbioSerial:
                    case Devices.DeviceType.InbioD2KL1:
                    case Devices.DeviceType.SolusExep01:
                        _device.OnDoorStatusChanged += _device_DoorStatusHandler;
                        _device.OnVerifyUser += _device_OnVerifyUser;
                        _device.OnErrorConnectingDevice += _device_OnErrorConnectingDevice;

                        _device.OnConnect += _device_OnConnect;
                        _device.OnDisconnect += _device_OnDisconnect;

                        break;
                    case Devices.DeviceType.InbioFaceStation:
                    case Devices.DeviceType.InbioPro:
                        _device.OnVerifyUser += _device_OnVerifyUser;
                        _device.OnErrorConnectingDevice += _device_OnErrorConnectingDevice;

                        _device.OnConnect += _device_OnConnect;
                        _device.OnDisconnect += _device_OnDisconnect;

                        _device.OnInbioEventTrigger += _device_OnInbioEventTrigger;

                        // The timer is created on the first device of these types that has gate
                        // detail rows. It fires after 5 s and then every 30 s, with null state, so
                        // the callback is not tied to a single device.
                        if (timerTagInbioSchedule == null)
                        {
                            DataTable dtLines = _acTrack.Gates.GetGatesDetailsByDevice(_device.IdDevice);

                            if (dtLines != null && dtLines.Rows.Count > 0)
                            {
                                timerTagInbioSchedule = new Timer(_device_OnInbioReaderSchedule, null, 5 * 1000, 30 * 1000);
                            }
                        }

                        break;
                    // UHF readers get only tag and schedule events, with no connect, disconnect or
                    // error handlers.
                    case Devices.DeviceType.UHF:
                        _device.OnTagUHFReceived += _device_OnTagUHFReceived;
                        _device.OnUHFReaderSchedule += _device_OnUHFReaderSchedule;
                        break;
                    case Devices.DeviceType.Suprema:
                    case Devices.DeviceType.SupremaSync:
                    case Devices.DeviceType.SupremaSlave:
                    case Devices.DeviceType.SupremaFingerCardController:
                    case Devices.DeviceType.SupremaFaceStation2:
                    case Devices.DeviceType.SupremaSdk:
                    case Devices.DeviceType.SupremaBioMini:
                    case Devices.DeviceType.SupremaDuoS:
                    case Devices.DeviceType.SupremaBioMiniCR:
                    case Devices.DeviceType.SupremaEntryPass:
                        // The server log event is subscribed only once for the whole instance,
                        // through the first Suprema-family device that has a non-null
                        // `_supremaServer`. Verify, error and connect events are still hooked for
                        // each device.
                        if (!supremaEvent && _device._supremaServer != null)
                        {
                            _device._supremaServer.OnLogEvent += _device_OnLogEvent;
                            supremaEvent = true;
                        }

                        _device.OnVerifyUser += _device_OnVerifyUser;
                        _device.OnErrorConnectingDevice += _device_OnErrorConnectingDevice;

                        _device.OnConnect += _device_OnConnect;
                        _device.OnDisconnect += _device_OnDisconnect;

                        break;
                    // AnvizBioBridge, Anviz and Virdi each get just one subscription and no
                    // connection-state events.
                    case Devices.DeviceType.AnvizBioBridge:
                        _device.OnVerifyUser += _device_OnVerifyUser;
                        break;
                    case Devices.DeviceType.Anviz:
                        _device.OnVerifyUserAnviz += _device_OnVerifyUserAnviz;
                        break;                    
                    // Unlike the Suprema case, this subscribes on every Virdi device, with no null
                    // check and no once-only flag.
                    case Devices.DeviceType.Virdi:
                        _device._virdiServer.OnLogEvent += _device_OnLogEventVirdi;
                        break;
                    case Devices.DeviceType.LprHIKVision:
                    case Devices.DeviceType.LprINTELBRAS:
                        _device.OnLprPlateReceived += _device_OnLprPlateReceived;
                        _device.OnCountPeopleReceived += _device_OnCountPeopleReceived;

                        // LPR devices share the same Inbio schedule timer and the same creation
                        // rule as the Inbio case above.
                        if (timerTagInbioSchedule == null)
                        {
                            DataTable dtLines = _acTrack.Gates.GetGatesDetailsByDevice(_device.IdDevice);

                            if (dtLines != null && dtLines.Rows.Count > 0)
                            {
                                timerTagInbioSchedule = new Timer(_device_OnInbioReaderSchedule, null, 5 * 1000, 30 * 1000);
                            }
                        }

                        break;
                    case Devices.DeviceType.PCBoxTV:
                        DataTable dtdevicesPCBoxTV = _acTrack.Devs.GetDevicesById(_device.IdDevice);
                        if (dtdevicesPCBoxTV != null && dtdevicesPCBoxTV.Rows.Count > 0)
                        {
                            // The timer passes the device id as state, first fires after 5 s and
                            // then repeats every `secondsLinesSwitchTemplateDynamic` seconds; a
                            // value of 10 gives a 10000 ms period.
                            timerPCBoxTV.Add(_device.IdDevice, new Timer(_device_OnPCBoxTV, _device.IdDevice, 5 * 1000, Convert.ToInt32(dtdevicesPCBoxTV.Rows[0]["secondsLinesSwitchTemplateDynamic"]) * 1000));
                        }
                        break;
                    // SupremaSDKOTG devices get no subscriptions at all.
                    case Devices.DeviceType.SupremaSDKOTG:
                        break;
                    default:
                        _device.OnVerifyUser += _device_OnVerifyUser;
                        _device.OnErrorConnectingDevice += _device_OnErrorConnectingDevice;

                        _device.OnConnect += _device_OnConnect;
                        _device.OnDisconnect += _device_OnDisconnect;
                        break;
                }
            }
        }

        #endregion

        /// <summary>
        /// Handles a licence-plate read. It resolves the sending device by IP, lets
        /// `Shared.ProccessPlate` decide whether a device and event should fire, and then calls
        /// `GrantAccess` on that device from `_deviceList`.
        /// </summary>
        private void _device_OnLprPlateReceived(object sender,
            LprPlateReceived e)
        {
            AccessUtils.AccessUtils.Log.Debug(String.Format("_device_OnLprPlateReceived: " +
                " ip: {0}, name: {1}, plate: {2}, file: {3} ",
                e.Ip, e.DeviceName, e.Plate, e.FileName));

            // The comparison ignores case, so "No Plate" or "no plate" is also dropped before any
            // lookup.
            if(e.Plate.ToUpper() == "NO PLATE")
            {
                AccessUtils.AccessUtils.Log.Debug(String.Format("No plate received, ignore"));

                return;
            }            

            // The id carried in the event is used only when no device row matches the IP; a match
            // on `e.Ip` overrides it with that row's `idDevices`.
            string idDevice = e.IdDevice;
            DataTable dtDevices = _acTrack.Devs.GetDevicesByIp(e.Ip);

            if(dtDevices != null && dtDevices.Rows.Count > 0)
            {
                idDevice = dtDevices.Rows[0]["idDevices"].ToString();
            }

            // Outputs of `ProccessPlate` passed by `ref`. If it leaves them as they are,
            // `eventOUT` stays -1 and no access is granted.
            string idDeviceOUT = "";
            int eventOUT = -1;

            Shared.ProccessPlate(_acTrack.ClientId, idDevice, e.FileName,
                e.Plate, _acTrack.Devs,
                _acTrack.Gates, null,
                null,
                _acTrack.Param, null,
                _acTrack.VisitorMoviments, null,
                ref idDeviceOUT, ref eventOUT);

            // Access is granted only when an output device id other than "-1" and an event number
            // other than -1 both came back.
            if(idDeviceOUT != "-1" && eventOUT != -1)
            {
                DeviceConnection destDevice = (DeviceConnection)_deviceList[idDeviceOUT];

                _acTrack.Devs.GrantAccess(idDeviceOUT,
                    destDevice,
                    eventOUT,
                    -1);
            }
        }
        
        /// <summary>
        /// Handles a people-counter report. It stores the counts, then, for a zone with a capacity,
        /// a relay device and a relay number, totals the people in the zone, logs it against
        /// capacity, switches the relay when the open/closed state changes and updates that zone's
        /// LED panels. Any exception is caught and logged, so a bad row stops the rest of the
        /// processing.
        /// </summary>
        private void _device_OnCountPeopleReceived(object sender,
            CountPeopleReceived e)
        {
            AccessUtils.AccessUtils.Log.Debug(String.Format("_device_OnCountPeopleReceived: " +
                " ip: {0}, name: {1}, string: {2} ",
                e.Ip, e.DeviceName, e.Str));

            try
            {
                // The device is resolved by IP as in the plate handler, and the counts are stored
                // under the resolved id.
                string idDevice = e.IdDevice;
                DataTable dtDevices = _acTrack.Devs.GetDevicesByIp(e.Ip);

                if (dtDevices != null && dtDevices.Rows.Count > 0)
                {
                    idDevice = dtDevices.Rows[0]["idDevices"].ToString();
                }

                UpdateDeviceLastCommunication(idDevice);

                _acTrack.Devs.AddCountPeople(idDevice, e.NumberEntries, e.NumberExits, e.Type);

                DataTable dtZones = _acTrack.Zones.getAccessZonesByDevice(idDevice);

                if(dtZones != null && dtZones.Rows.Count > 0)
                {
                    // Only the first zone row for the device is used. `Convert.ToInt32` throws on
                    // DBNull, and that is caught by the outer `catch`.
                    int maxCapacity = Convert.ToInt32(dtZones.Rows[0]["maxCapacity"]);
                    string idAccessZones = dtZones.Rows[0]["idAccessZones"].ToString();
                    string idDevicesRelayControl = dtZones.Rows[0]["idDevicesRelayControl"].ToString();
                    int relayNumber = Convert.ToInt32(dtZones.Rows[0]["relayNumber"]);
                    int lastOpenCloseStatus = Convert.ToInt32(dtZones.Rows[0]["lastOpenCloseStatus"]);

                    // Nothing more happens unless there is a positive capacity, a relay device id
                    // that is neither empty nor `Oids.oidDevices`, and a positive relay number.
                    if(maxCapacity > 0 && idDevicesRelayControl != "" &&
                        idDevicesRelayControl != Oids.oidDevices &&
                        relayNumber > 0)
                    {
                        DataTable dtDevicesZone = _acTrack.Zones.GetAllAccessZonesDevices(idAccessZones);
                        string idDevicesZones = "";

                        if(dtDevicesZone != null && dtDevicesZone.Rows.Count > 0)
                        {
                            // Message tables are gathered only from zone devices of the LED-panel
                            // type, one table per panel.
                            List<DataTable> messages = new List<DataTable>();

                            for (int i = 0; i < dtDevicesZone.Rows.Count; i++)
                            {
                                if (idDevicesZones != "")
                                {
                                    idDevicesZones += ", ";
                                }

                                // Builds a quoted, comma-separated id list for the count query;
                                // devices "a" and "b" give "'a', 'b'".
                                idDevicesZones += string.Format("'{0}'", dtDevicesZone.Rows[i]["idDevices"].ToString());

                                if (dtDevicesZone.Rows[i]["type"].ToString() ==
                                    Oids.oidDevicesTypeLedPanel)
                                {
                                    messages.Add(_acTrack.Devs.GetDevicesLedPanelMessages(
                                        dtDevicesZone.Rows[i]["idDevices"].ToString()));
                                }
                            }

                            int count = 0;
                            // The zone's occupancy is the sum of entry minus exit over the last
                            // count row of each device in the zone. An empty cell counts as 0.
                            DataTable linesCount = _acTrack.Devs.GetLastCountPeopleRegisterByDevices(idDevicesZones);

                            if(linesCount != null && linesCount.Rows.Count > 0)
                            {
                                foreach(DataRow r in linesCount.Rows)
                                {
                                    int entryValue = r["entryValue"].ToString() != "" ? 
                                        Convert.ToInt32(r["entryValue"]) : 0;

                                    int exitValue = r["exitValue"].ToString() != "" ?
                                        Convert.ToInt32(r["exitValue"]) : 0;

                                    count = count + (entryValue - exitValue);
                                }
                            }

                            // A negative total is clamped to 0, so panels never show a negative
                            // number.
                            if(count < 0)
                            {
                                count = 0;
                            }

                            string countStr = count.ToString();

                            // Left-pads the count to at least four digits, so 7 becomes "0007",
                            // while 12345 stays as it is.
                            while(countStr.Length < 4)
                            {
                                countStr = "0" + countStr;
                            }

                            // Reaching capacity counts as full: with `maxCapacity` 50, a count of
                            // 50 logs status 1, and 49 logs status 0 in the `else` branch.
                            if(count >= maxCapacity)
                            {
                                _acTrack.Devs.AddAccessZonesCapacityLog(idAccessZones, 
                                    1, count, maxCapacity);

                                // The relay is pulsed only when the stored status differs from the
                                // new one. A zone that stays full does not trigger the relay again
                                // on every report.
                                if(lastOpenCloseStatus != 1)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Acesso garantido ao visitate: ");

                                    // The relay device comes from `_deviceList`, so a device that
                                    // was not registered there gives null and no relay is fired,
                                    // although the status is still stored as 1.
                                    DeviceConnection destDevice = (DeviceConnection)_deviceList[idDevicesRelayControl];
                                    if (destDevice != null)
                                    {
                                        _acTrack.Devs.GrantAccess(idDevicesRelayControl,
                                            destDevice,
                                            relayNumber,
                                            -1);
                                    }

                                    _acTrack.Zones.UpdateAccessZoneLastOpenCloseStatus(idAccessZones, 1);
                                }                                

                                // Only messages of the EntryNotAllowed type are sent while the
                                // zone is full.
                                foreach(DataTable dtMessages in messages)
                                {
                                    if(dtMessages != null && dtMessages.Rows.Count > 0)
                                    {
                                        foreach(DataRow message in dtMessages.Rows)
                                        {
                                            if(message["idLedPanelMessagesType"].ToString() == 
                                                Oids.oidLedPanelMessagesTypeEntryNotAllowed)
                                            {
                                                // Panel devices are looked up in `AllDevices`, which
                                                // unlike `_deviceList` also contains disabled
                                                // devices.
                                                DeviceConnection destDevice = (DeviceConnection)_acTrack.Devs.AllDevices
                                                    [message["idDevices"].ToString()];

                                                if(message["type"].ToString() == "0")
                                                {
                                                    // Message type "0" sends an image and type "1" sends
                                                    // the padded count as text. The stored window number
                                                    // is 1-based and is passed as 0-based, so window 1
                                                    // becomes 0.
                                                    destDevice.SendPictureLedPanel(Convert.ToInt32(message["window"]) - 1,
                                                        Convert.ToInt32(message["ledPanelWidth"]), Convert.ToInt32(message["ledPanelHeight"]),
                                                        this._acTrack.RootFolder + "red.bmp");
                                                }
                                                else if (message["type"].ToString() == "1")
                                                {
                                                    destDevice.SendTextLedPanel(Convert.ToInt32(message["window"]) - 1,
                                                        countStr,
                                                        message["ledPanelTextColor"].ToString(),
                                                        Convert.ToInt32(message["ledPanelFont"]));
                                                }

                                                // A 100 ms pause after each message sent, which
                                                // blocks the calling thread for that time.
                                                Thread.Sleep(100);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Below capacity, status 0 is logged, and the relay is pulsed only
                                // if the zone was last stored as full.
                                _acTrack.Devs.AddAccessZonesCapacityLog(idAccessZones,
                                    0, count, maxCapacity);

                                if (lastOpenCloseStatus != 0)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Acesso garantido ao visitate: ");

                                    DeviceConnection destDevice = (DeviceConnection)_deviceList[idDevicesRelayControl];
                                    if (destDevice != null)
                                    {
                                        _acTrack.Devs.GrantAccess(idDevicesRelayControl,
                                            destDevice,
                                            relayNumber,
                                            -1);
                                    }

                                    _acTrack.Zones.UpdateAccessZoneLastOpenCloseStatus(idAccessZones, 0);
                                }

                                foreach (DataTable dtMessages in messages)
                                {
                                    if (dtMessages != null && dtMessages.Rows.Count > 0)
                                    {
                                        foreach (DataRow message in dtMessages.Rows)
                                        {
                                            if (message["idLedPanelMessagesType"].ToString() ==
                                                Oids.oidLedPanelMessagesTypeEntryAllowed)
                                            {
                                                DeviceConnection destDevice = (DeviceConnection)_acTrack.Devs.AllDevices
                                                    [message["idDevices"].ToString()];

                                                if (message["type"].ToString() == "0")
                                                {
                                                    // While entry is allowed, the same window and type
                                                    // rules apply, with the green image instead of the
                                                    // red one.
                                                    destDevice.SendPictureLedPanel(Convert.ToInt32(message["window"]) - 1,
                                                        Convert.ToInt32(message["ledPanelWidth"]), Convert.ToInt32(message["ledPanelHeight"]),
                                                        this._acTrack.RootFolder + "green.bmp");
                                                }
                                                else if (message["type"].ToString() == "1")
                                                {
                                                    destDevice.SendTextLedPanel(Convert.ToInt32(message["window"]) - 1,
                                                        countStr,
                                                        message["ledPanelTextColor"].ToString(),
                                                        Convert.ToInt32(message["ledPanelFont"]));
                                                }

                                                Thread.Sleep(100);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }                    
                }
            }
            catch(Exception ex)
            {
                // Catches anything thrown by the lookups, conversions, relay calls or panel calls,
                // so the exception does not propagate back to the device that raised the event.
                AccessUtils.AccessUtils.Log.Error("Error process CountPeople", ex);
            }
        }

        #endregion
    }
}
