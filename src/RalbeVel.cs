/*
 * Finds, connects and drives Bluetooth LE toys through the Windows advertisement and GATT APIs,
 * holding every toy's state in one RalbeVel object that GetInstance hands out. InitSupport should
 * fill supportedCommandDic first, because the advertisement handler reads it when it adds a
 * ToyRecord and fixes the record's type at that moment. The watcher adds one record per device id
 * whose first service UUID matches, and derives the toy's symbol, MAC text and read and write
 * characteristic ids from that UUID and address. ConnectToy caches the GATT service and the
 * notifying read characteristic; the send methods need both caches and look up and cache the write
 * characteristic on first use. Characteristic_ValueChanged parses incoming notifications into
 * eventsAPIevent, a closed GATT session drops all three caches for that toy, and the async void
 * methods report outcomes through the events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;

namespace GarvaTor
{
    /// <summary>
    /// Keeps one scanner and connection state for every toy seen. The caches are keyed by the toy's
    /// id, so two toys of the same model keep their own service and characteristics.
    /// </summary>
    public class RalbeVel
    {
        // 存储设备
        Dictionary<string, BluetoothLEDevice> deviceCache = new Dictionary<string, BluetoothLEDevice>();
        /// <summary>
        /// GATT service per toy id, added by ConnectToy and removed when the session closes. The
        /// send methods return without writing when it lacks the toy and the write characteristic
        /// is not yet cached.
        /// </summary>
        Dictionary<string,GattDeviceService> serviceCache = new Dictionary<string, GattDeviceService>();
        /// <summary>
        /// Read characteristic with notifications turned on, per toy id. ConnectToy does nothing
        /// for a toy already present here, and DisConnectToy acts only on toys present here.
        /// </summary>
        Dictionary<string, GattCharacteristic> readCharacteristic = new Dictionary<string, GattCharacteristic>();
        /// <summary>
        /// Write characteristic per toy id, filled on first use by the send and events methods.
        /// DisConnectToy leaves it in place; only a closed session removes it.
        /// </summary>
        Dictionary<string,GattCharacteristic> writeCharacteristic = new Dictionary<string, GattCharacteristic>();
          
        /// <summary>
        /// Support rows keyed by each trimmed name from a table row's name list. Toy records are
        /// matched against these keys by their symbol, both when a toy is added and in
        /// GetSupportedCommandsById.
        /// </summary>
        Dictionary<string,ToySupport> supportedCommandDic = new Dictionary<string, ToySupport>();

        /// <summary>
        /// Set on the first GetInstance call and kept for the life of the process.
        /// </summary>
        static RalbeVel instance;

        /// <summary>
        /// True from StartBleDeviceWatcher until the watcher's Stopped event. While it is true,
        /// ConnectToy, DisConnectToy, SendCommands, SendCommandsToSolacePro and Stop raise
        /// FAILED_SCANNINGING_NOW and return.
        /// </summary>
        bool isScanning = false;



        /// <summary>
        /// The most recently started watcher; StopBleDeviceWatcher stops this one.
        /// </summary>
        BluetoothLEAdvertisementWatcher watcher;

        /// <summary>
        /// Every toy seen by the watcher, one record per device id. Records are added under a lock
        /// in OnAdvertisementReceived, and the shown code never removes one.
        /// </summary>
        List<ToyRecord> toyList = new List<ToyRecord>();

        /// <summary>
        /// Per-toy record; two records are equal when their ids match, whatever their other fields
        /// hold.
        /// </summary>
        class ToyRecord {
            /// <summary>
            /// The DeviceId from BluetoothLEDevice. Every dictionary and every public method looks
            /// a toy up by this string.
            /// </summary>
            public string id;
            public string name;
            public string type;
            /// <summary>
            /// Six address bytes as lowercase hex pairs joined by colons.
            /// </summary>
            public string mac;
            /// <summary>
            /// Set true after ConnectToy enables notifications and false on any disconnect path.
            /// </summary>
            public bool connected;
            /// <summary>
            /// Lowercase text built from the first four hex digits of the service UUID, used to
            /// find the toy's support row.
            /// </summary>
            public string symbol;
            /// <summary>
            /// Braced GUID text for the read characteristic, the service UUID with hex digits five
            /// to eight set to 0003.
            /// </summary>
            public string readId;
            /// <summary>
            /// Same as readId but with 0002 in place of 0003.
            /// </summary>
            public string writeId;
            /// <summary>
            /// Text of the first advertised service UUID; ConnectToy and the send methods skip a
            /// toy when it is null or empty.
            /// </summary>
            public string uuid;
            /// <summary>
            /// The same first service UUID as a Guid, passed to GetGattServicesForUuidAsync.
            /// </summary>
            public Guid guid;

            public override bool Equals(object obj)
            {
                // The as cast gives null for anything that isn't a ToyRecord, and the typed
                // overload then returns false.
                return Equals(obj as ToyRecord);
            }

            public bool Equals(ToyRecord other)
            {
                if (other == null) return false;
                if (object.ReferenceEquals(this, other)) return true;
                // Only the id counts, so a second advertisement from the same device never yields
                // a second record in toyList.
                return id == other.id;
            }

            public override int GetHashCode()
            {
                // Hashing id keeps equal records in one hash bucket. id is assigned from DeviceId
                // before a record reaches toyList.Contains.
                return id.GetHashCode();
            }


        }
        /// <summary>
        /// Creates the shared instance on the first call and returns that same object afterwards.
        /// </summary>
        public static RalbeVel GetInstance()
        {
            if (instance == null) {
                instance = new RalbeVel();
            }

     
            return instance;
        }

        /// <summary>
        /// The constructor is public, so an object made with new has its own caches and toy list,
        /// separate from the one GetInstance returns.
        /// </summary>
        public RalbeVel() {
        }

        /// <summary>
        /// Handler type for a newly found toy, which arrives as a BrilenorToy built from the
        /// record.
        /// </summary>
        public delegate void AddToyEvent(BrilenorToy toy);

        /// <summary>
        /// Raised once per new device id, after the record is in toyList, and only when a handler
        /// is attached.
        /// </summary>
        public event AddToyEvent addToyEvent;
        /// <summary>
        /// Handler type for connection changes, given the toy id and the new state.
        /// </summary>
        public delegate void ConnectChangedEvent(string id, bool connected);

        /// <summary>
        /// Raised with true when ConnectToy finishes, and with false on each failed lookup, on
        /// DisConnectToy and on a closed session.
        /// </summary>
        public event ConnectChangedEvent connectChangeEvent;

        /// <summary>
        /// Handler type for parsed notifications: device id, event type, a hardware or speed number
        /// and a value.
        /// </summary>
        public delegate void EventsAPIEvent(string id, BrilenorDataReportingEventType type, int hardwareType, int value);

        /// <summary>
        /// Raised by Characteristic_ValueChanged for each notification it can parse.
        /// </summary>
        public event EventsAPIEvent eventsAPIevent;
        /// <summary>
        /// Handler type for status notices: the notice type and a device id, which is empty for
        /// scan start and stop.
        /// </summary>
        public delegate void brilenorMessageEventEvent(BrilenorNotifyType type, string deviceId);

        /// <summary>
        /// Carries scan start and stop, refusals during a scan, connection errors and failed
        /// writes.
        /// </summary>
        public event brilenorMessageEventEvent brilenorMessageEvent;


        /**
         * 检查蓝牙是否可用
         */
         public async void CheckBLEEnable(Action<CheckBLEResultStatus> callback) {
            // Any exception from the adapter or radio queries reaches the catch below, which
            // reports EXCEPTION.
            try
            {
                // A null adapter means the machine has no default Bluetooth adapter, handled by
                // the else branch.
                BluetoothAdapter adapter = await BluetoothAdapter.GetDefaultAsync();

                if (adapter != null)
                {
                    // An adapter without Low Energy support gets the same BLE_DISABLE answer as a
                    // missing adapter.
                    if (!adapter.IsLowEnergySupported)
                    {
                        if (callback != null)
                            callback(CheckBLEResultStatus.BLE_DISABLE);
                        return;
                    }
                }
                else
                {
                    if (callback != null)
                        callback(CheckBLEResultStatus.BLE_DISABLE);
                    return;
                }

                // Adapter support alone doesn't show whether the radio is switched on, so the
                // radio list is checked next.
                var radios = await Radio.GetRadiosAsync();
                // The callback runs once for every radio of kind Bluetooth, with ON or CLOSE
                // depending on that radio's state.
                foreach (var radio in radios)
                {
                    if (radio.Kind == RadioKind.Bluetooth)
                    {
                        if (radio.State == RadioState.On)
                        {

                            if (callback != null)
                                callback(CheckBLEResultStatus.BLE_ENABLE_OPEN);
                        }
                        else
                        {
                            if (callback != null)
                                callback(CheckBLEResultStatus.BLE_ENABLE_CLOSE);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reports EXCEPTION and swallows the exception, so the caller gets no exception.
                if (callback != null)
                    callback(CheckBLEResultStatus.EXCEPTION);
            }


        }

        /// <summary>
        /// Rebuilds supportedCommandDic from a line-based table. The first two lines are skipped,
        /// and each later line is split into tokens whose count (7 or 5) decides where the names,
        /// symbol, display name and feature object sit. The completed callback gets SUCCESS when
        /// every row is parsed and added, or FAILED on any exception.
        /// </summary>
        public void InitSupport(String supportTextData, Action<InitSupportCommandStatus> completed)
        {

            // The old table is dropped before parsing starts, so a failed parse leaves only the
            // rows added before the failure.
            supportedCommandDic.Clear();

            try
            {

                // r,v
                // p,v
                // o,v
                // l,s
                // s,v
                // t,v
                // f,v

                // -1,-1:vibrator
                // -2,-2:vibrator1
                // -3,-3:vibrator2
                // -4,-4:vibrator3
                // -5,-5:rotate
                // -6,-6:pump
                // -7,-7:thrusting
                // -8,-8:fingering
                // -9,-9:suction
                // 1,-1:depth
                // -9,1:position
                // 2,-1:oscillate
                // -12,v:temperature
                // -14,v:ean(EasyDrone)
                // 4,-1:led
                // 5,-1:rotate with
                // 6,-1:msg oscillate(content format "oscillate=1")
                // -13,-1:msg vibrate intensity(content format "PowerLevel=3")
                // -20,-1:msg pattern(content format  "pattern=4;v=9000;p=7000¥")
                // -26,-1:msg preset(content format  "preset=0")
                var supportedCommands = new List<BrilenorCommandType>();

                // Collapses each doubled quote into one, so the quoted names inside the bracket
                // list come out with single quotes.
                supportTextData = supportTextData.Replace("\"\"", "\"");
                // With CRLF line ends each line keeps a trailing carriage return, but none of the
                // token alternatives matches it, so it never reaches a token.
                var lines = supportTextData.Split('\n');



                for (var i = 0; i < lines.Length; i++)
                {
                    if (i >= 2)
                    {
                        String line = lines[i];

                        // supportedCommands holds this row's command types and is reused for each
                        // row. Clearing it keeps one row's commands from leaking into the next.
                        // ToArray below copies it, so the stored arrays are not affected.
                        supportedCommands.Clear();
                        // ^.??,|\[.*\]|(?<=^|,)\w+|\{.*\}
                        String tokenPattern = "^.??,|\\[.*\\]|(?<=^|,)\\w+|\\{.*\\}";
                        //获得匹配结果
                        MatchCollection mRes = Regex.Matches(line, tokenPattern);
                        // Example trace of the token pattern on the row 1,["a","b"],x,y,{v:true}:
                        // "^.??," takes "1,", the bracket alternative takes ["a","b"], the word
                        // alternative takes x and then y because each follows a comma, and the
                        // brace alternative takes {v:true}. That gives five tokens. A first field
                        // longer than one character fails the first alternative and is matched as
                        // a word instead.
                        List<String> tokens = new List<String>();


                        foreach (Match match in mRes)
                        {
                            tokens.Add(match.Value);
                        }


                        // In a 7-token row the names are token 2, the symbol token 4, the display
                        // name token 5 and the feature object token 6. A 5-token row holds the same
                        // fields as tokens 1, 2, 3 and 4.
                        if (tokens.Count == 7)
                        {
                            // Strips the brackets, backslashes and quotes, then splits on commas:
                            // ["a","b"] becomes a,b and gives the names a and b.
                            var supportedName = tokens[2].Replace("[", "").Replace("]", "").Replace(@"\", "").Replace(@"""", "").Split(',');

                            // The symbol token is stored untrimmed as the row's type, which the
                            // advertisement handler copies into ToyRecord.type.
                            String symbol = tokens[4];
                            String showName = tokens[5];
                            // Dropping spaces and quotes turns {"v": true, "s": false} into
                            // {v:true,s:false}, which the lookbehind patterns below expect.
                            String contentJson = tokens[6].Replace(" ", "").Replace("\"", "");

                            // Each flag test reads only the first match, and only the lowercase
                            // text true adds the command; a missing key adds nothing.
                            mRes = Regex.Matches(contentJson, "(?<=v:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.VIBRATE);
                            }


                            // The v1 key doesn't trip the plain v: test above, because that
                            // lookbehind needs v directly before the colon.
                            mRes = Regex.Matches(contentJson, "(?<=v1:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.VIBRATE1);
                            }


                            mRes = Regex.Matches(contentJson, "(?<=v2:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.VIBRATE2);
                            }


                            mRes = Regex.Matches(contentJson, "(?<=v3:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.VIBRATE3);
                            }


                            mRes = Regex.Matches(contentJson, "(?<=r:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.ROTATE);
                            }


                            mRes = Regex.Matches(contentJson, "(?<=p:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.PUMP);
                            }


                            mRes = Regex.Matches(contentJson, "(?<=t:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.THRUSTRING);
                            }


                            mRes = Regex.Matches(contentJson, "(?<=f:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.FINGERING);
                            }
                            

                            // The suction key needs a brace or comma before it, because a bare s:
                            // lookbehind would also match the tail of pos:. For example,
                            // {pos:true} would then add SUCTION as well.
                            mRes = Regex.Matches(contentJson, "(?<=[{,]s:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.SUCTION);
                            }
                            

                            // Adds DEPTH when the d key holds true.
                            mRes = Regex.Matches(contentJson, "(?<=d:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.DEPTH);
                            }


                            // The pos: key is tested as well as the s: and o: keys.
                            mRes = Regex.Matches(contentJson, "(?<=pos:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.POSITION);
                            }


                            // Adds OSCILLATE when the o key holds true.
                            mRes = Regex.Matches(contentJson, "(?<=o:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.OSCILLATE);
                            }


                            // Each name in the row gets its own entry. A name already in the
                            // dictionary makes Add throw, which reports FAILED.
                            foreach (var key in supportedName)
                            {
                                var toySupport = new ToySupport();

                                toySupport.type = symbol;
                                toySupport.showName = showName;
                                // ToArray gives each entry its own array, so clearing
                                // supportedCommands for the next row leaves this one intact.
                                toySupport.supported = supportedCommands.ToArray() ;
                                supportedCommandDic.Add(key.Trim(), toySupport);
                            }

                            
                        }
                        else if (tokens.Count == 5)
                        {
                            // In a 5-token row the fields sit one index lower: names at 1, symbol
                            // at 2, display name at 3 and the feature object at 4.
                            var supportedName = tokens[1].Replace("[", "").Replace("]", "").Replace(@"\", "").Replace(@"""", "").Split(',');

                            String symbol = tokens[2];
                            String showName = tokens[3];
                            // Same cleaning as in the 7-token branch, so the same lookbehind
                            // patterns apply.
                            String contentJson = tokens[4].Replace(" ", "").Replace("\"", "");

                            mRes = Regex.Matches(contentJson, "(?<=v:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.VIBRATE);
                            }


                            mRes = Regex.Matches(contentJson, "(?<=v1:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.VIBRATE1);
                            }


                            mRes = Regex.Matches(contentJson, "(?<=v2:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.VIBRATE2);
                            }


                            mRes = Regex.Matches(contentJson, "(?<=v3:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.VIBRATE3);
                            }


                            mRes = Regex.Matches(contentJson, "(?<=r:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.ROTATE);
                            }


                            mRes = Regex.Matches(contentJson, "(?<=p:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.PUMP);
                            }


                            mRes = Regex.Matches(contentJson, "(?<=t:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.THRUSTRING);
                            }


                            mRes = Regex.Matches(contentJson, "(?<=f:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.FINGERING);
                            }


                            // As in the 7-token branch, the brace or comma before s: keeps
                            // pos:true from counting as suction.
                            mRes = Regex.Matches(contentJson, "(?<=[{,]s:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.SUCTION);
                            }


                            mRes = Regex.Matches(contentJson, "(?<=d:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.DEPTH);
                            }


                            mRes = Regex.Matches(contentJson, "(?<=pos:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.POSITION);
                            }


                            mRes = Regex.Matches(contentJson, "(?<=o:)(false|true)");


                            if (mRes.Count > 0 && mRes[0].Value == "true")
                            {
                                supportedCommands.Add(BrilenorCommandType.OSCILLATE);
                            }


                            // Adds one entry per name, as in the 7-token branch; a duplicate name
                            // throws and ends the parse with FAILED.
                            foreach (var key in supportedName)
                            {
                                var toySupport = new ToySupport();

                                toySupport.type = symbol;
                                toySupport.showName = showName;
                                toySupport.supported = supportedCommands.ToArray();
                                supportedCommandDic.Add(key.Trim(), toySupport);
                            }

                            
                        }

                    }
                }

                // SUCCESS is also reported when some rows had a token count other than 7 or 5,
                // because those rows are skipped silently.
                if (completed != null)
                    completed(InitSupportCommandStatus.SUCCESS);
            }catch(Exception ex)
            {
                // The exception is dropped; the caller only learns that parsing stopped.
                if (completed != null)
                    completed(InitSupportCommandStatus.FAILED);
            }





        }

        /// <summary>
        /// Starts a device watcher that looks for all nearby Bluetooth devices (paired or unpaired). 
        /// Attaches event handlers to populate the device collection.
        /// </summary>
        public void StartBleDeviceWatcher()
        {

            // Each call creates a new watcher and subscribes to it. isScanning turns false only
            // through the Stopped event.
            watcher = new BluetoothLEAdvertisementWatcher();
            // Active scanning asks devices for scan responses as well as their plain
            // advertisements.
            watcher.ScanningMode = BluetoothLEScanningMode.Active;
            // With the signal filter, a device counts as in range at -80 dBm or stronger and as
            // out of range once weaker than -90 dBm.
            watcher.SignalStrengthFilter.InRangeThresholdInDBm = -80;
            watcher.SignalStrengthFilter.OutOfRangeThresholdInDBm = -90;
            // Register the event handlers.
            watcher.Received += OnAdvertisementReceived;

            // Stopped is the only place isScanning returns to false.
            watcher.Stopped += Watcher_Stopped;

            // Set before Start so that connect and send calls made right after are already
            // refused.
            isScanning = true;
            // Start the watcher.
            watcher.Start();
            
            // Scan notices carry an empty id because they concern no single toy.
            if (brilenorMessageEvent != null)
                brilenorMessageEvent(BrilenorNotifyType.SCAN_START,"");
        }

        /// <summary>
        /// Stops the watcher. SCAN_STOP and the end of scanning come through Watcher_Stopped.
        /// </summary>
        public void StopBleDeviceWatcher()
        {
            // The null-conditional call makes this a no-op when no watcher was ever started.
            watcher?.Stop();
        }

        /// <summary>
        /// Runs after StopBleDeviceWatcher and also when the watcher stops for other reasons, so
        /// isScanning and SCAN_STOP follow the watcher's real state.
        /// </summary>
        private void Watcher_Stopped(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
        {
            isScanning = false;
            if (brilenorMessageEvent != null)
                brilenorMessageEvent(BrilenorNotifyType.SCAN_STOP,"");
        }

        /// <summary>
        /// Resolves each advertisement to a device, checks the first service UUID against two fixed
        /// byte sequences, and adds a ToyRecord for a matching device whose id is new. The work
        /// runs in the lookup's Completed callback, so several advertisements can be handled at
        /// once.
        /// </summary>
        private void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs eventArgs)
        {
            // Completed fires when the address lookup ends; the lambda is async, but nothing is
            // awaited inside it.
            BluetoothLEDevice.FromBluetoothAddressAsync(eventArgs.BluetoothAddress).Completed = async (asyncInfo, asyncStatus) => {
                BluetoothLEDevice device;
                // A failed or canceled lookup is dropped without any notice.
                if (asyncStatus == AsyncStatus.Completed)
                {
                    device = asyncInfo.GetResults();
                    // A null device means no device could be opened for the advertised address,
                    // and the advertisement is ignored.
                    if (device != null)
                    {
                        string deviceId = device.DeviceId;


                        String Name = device.Name.Trim().ToLower();

                        // The service UUIDs come from this advertisement, not from the device, so
                        // they differ between advertisement and scan response packets.
                        IList<Guid> serviceUuidList = eventArgs.Advertisement.ServiceUuids;

                        bool isValidDevice = false;

                        try {

                            // An advertisement with no service UUID makes the index throw, and the
                            // catch below drops it.
                            var uuidBytes = serviceUuidList[0].ToByteArray();

                            // Guid.ToByteArray keeps bytes 8 to 15 in the same order as the last
                            // sixteen hex digits of the GUID text, so only that tail of the UUID
                            // is compared; either fixed sequence marks the device as valid.
                            if (uuidBytes[8] == 187 && uuidBytes[9] == 213 && uuidBytes[10] == 166 && uuidBytes[11] == 146 && uuidBytes[12] == 14 && uuidBytes[13] == 76 && uuidBytes[14] == 86 && uuidBytes[15] == 83)
                            {
                                isValidDevice = true;
                            }
                            else if (uuidBytes[8] == 224 && uuidBytes[9] == 169 && uuidBytes[10] == 229 && uuidBytes[11] == 14 && uuidBytes[12] == 36 && uuidBytes[13] == 220 && uuidBytes[14] == 202 && uuidBytes[15] == 158)
                            {
                                isValidDevice = true;
                            }
                        } catch (Exception ex) {
                            // Leaves the callback without adding anything.
                            return;
                        }


                        // Lookups of several advertisements can finish at once on different
                        // threads, so the check and the add below run under one lock.
                        lock (toyList)
                        if (isValidDevice)
                        {
                            // Scans toyList for the same device id so that repeated advertisements
                            // from one toy add only one record.
                            bool isExists = false;

                            for (int i = 0; i < toyList.Count; i++) {
                                if (toyList[i].id == device.DeviceId) {
                                    isExists = true;
                                    break;
                                }
                            }

                            if (!isExists)
                            {
                                // BitConverter gives the 64-bit address low byte first, and
                                // reversing puts the high byte first. For address 0xA1B2C3D4E5F6
                                // the reversed bytes are 00 00 A1 B2 C3 D4 E5 F6.
                                var bltAdd = BitConverter.GetBytes(device.BluetoothAddress);

                                Array.Reverse(bltAdd);

                                ToyRecord toy = new ToyRecord();

                                toy.id = device.DeviceId;
                                toy.name = device.Name;
                                // Skipping the two leading zero bytes leaves the six address
                                // bytes, so the example above becomes a1:b2:c3:d4:e5:f6.
                                toy.mac = BitConverter.ToString(bltAdd, 2,6).Replace('-',':').ToLower();

                                // Only the first service UUID is used; the break ends the loop
                                // after one pass.
                                foreach (var g in serviceUuidList)
                                {
                                    toy.uuid = g.ToString();
                                    // Takes the first four hex digits of the UUID text, for
                                    // example 5a31 from 5a310001-1111-2222-3333-444455556666.
                                    String prefix = g.ToString().Split('-')[0].Substring(0, 4);
                                    String symbol = GetSymbolFromHex(prefix);
                                    // Removes every 0 character and lowercases: the digits 4130
                                    // give A0 and then a, while 5a31 gives Z1 and then z1.
                                    toy.symbol = symbol.Replace("0","").ToLower();
                                    // Keeps the first four hex digits and swaps in 0003, so
                                    // 5a310001-1111-2222-3333-444455556666 gives
                                    // {5a310003-1111-2222-3333-444455556666}.
                                    toy.readId = "{"+prefix + "0003" + toy.uuid.Substring(8, toy.uuid.Length - 8) + "}";
                                    toy.writeId = "{" + prefix + "0002" + toy.uuid.Substring(8, toy.uuid.Length - 8) + "}";
                                    toy.guid = g;
                                    break;

                                }


                                // symbol stays null only if the loop above did not run; Contains
                                // compares ids through ToyRecord.Equals.
                                if (toy.symbol != null && !toyList.Contains(toy)) {
                                    // A symbol with no support row leaves the type as unknown. A
                                    // later InitSupport call does not update records that are
                                    // already in the list.
                                    string type = "unknown";
                                    if (supportedCommandDic.ContainsKey(toy.symbol))
                                        type = supportedCommandDic[toy.symbol].type;

                                    // type is stored on the record, and the send methods use it to
                                    // pick toy-specific command text.
                                    toy.type = type;
                                    toyList.Add(toy);


                                    if (addToyEvent != null)
                                    {
                                        // The event gets its own object with the four public
                                        // fields, so handlers never hold the internal record.
                                        BrilenorToy brilenorToy = new BrilenorToy()
                                        {
                                            id = toy.id,
                                            name = toy.name,
                                            mac = toy.mac,
                                            type = type
                                        };
                                        addToyEvent(brilenorToy);
                                    }
                                }
                            }

                            
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Reads hex as two byte pairs and turns each into a character. hex must hold
        /// at least 4 hex digits, or int.Parse and Substring throw.
        /// </summary>
        private string GetSymbolFromHex(string hex)
        {
            // Parses hex digits 1 and 2 as one byte value and digits 3 and 4 as another; non-hex
            // text throws FormatException.
            int temptype = int.Parse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            int tempID = int.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);

            // Each value of 0 to 255 becomes the char with that code, so the result is always two
            // characters.
            char cType = System.Convert.ToChar(temptype);
            char cID = System.Convert.ToChar(tempID);
            return cType.ToString() + cID.ToString();
        }


        /// <summary>
        /// Opens the toy's GATT service, or reuses the cached one, then finds the read
        /// characteristic and turns notifications on. Failed lookups raise connectChangeEvent with
        /// false, and other exceptions raise CONNECTION_ERROR. A toy that already has a read
        /// characteristic, or that isn't in toyList, gets no event at all.
        /// </summary>
        public async void ConnectToy(string id)
        {
            // Refused while scanning and reported to brilenorMessageEvent instead of
            // connectChangeEvent.
            if (isScanning)
            {
                if (brilenorMessageEvent != null)
                    brilenorMessageEvent(BrilenorNotifyType.FAILED_SCANNINGING_NOW,id);
                return;
            }

            // Find returns null for an unknown id, and the check below then skips all work.
            var toy = toyList.Find(t => t.id == id);
            try
            {
                // The read characteristic entry marks an existing connection, so a second
                // ConnectToy call for a connected toy does nothing.
                if (toy != null && !string.IsNullOrEmpty(toy.uuid) && !readCharacteristic.ContainsKey(toy.id))
                {
                    // A service kept from an earlier attempt is reused, so a retry after a failed
                    // characteristic lookup skips straight to that lookup.
                    if (!serviceCache.ContainsKey(toy.id))
                    {
                        // Opens the device by the stored DeviceId; a null result is reported as
                        // not connected.
                        BluetoothLEDevice device = await BluetoothLEDevice.FromIdAsync(toy.id);

                        if (device != null)
                        {
                            try
                            {
                                // Uncached forces the service list to be read from the device
                                // instead of from the system cache.
                                GattDeviceServicesResult deviceServiceResult = await device.GetGattServicesForUuidAsync(toy.guid, BluetoothCacheMode.Uncached);

                                if (deviceServiceResult.Status == GattCommunicationStatus.Success)
                                {
                                    // Reads the Session property once on a thread-pool thread and
                                    // discards it before it is read again below.
                                    await Task.Run(() =>
                                    {
                                        _ = deviceServiceResult.Services[0].Session;
                                    });

                                    var serviceSession = deviceServiceResult.Services[0].Session;
                                    // The handler is attached on every successful service lookup,
                                    // and it clears this toy's caches when the session closes.
                                    serviceSession.SessionStatusChanged += Session_SessionStatusChanged;

                                    // From here on the toy counts as having a service, which the
                                    // send methods require.
                                    serviceCache.Add(toy.id, deviceServiceResult.Services[0]);
                                    device = null;

                                }
                                else
                                {
                                    // The service lookup failed: report not connected and stop,
                                    // leaving the service cache unchanged.
                                    device = null;

                                    if (connectChangeEvent != null)
                                        connectChangeEvent(toy.id, false);


                                    return;
                                }

                            }
                            catch (Exception ex)
                            {
                                // An exception while getting the service is reported as a failed
                                // connection, not as CONNECTION_ERROR.
                                if (connectChangeEvent != null)
                                    connectChangeEvent(toy.id, false);
                                return;
                            }
                        }
                        else
                        {
                            // No device could be opened for this id.
                            if (connectChangeEvent != null)
                                connectChangeEvent(toy.id, false);


                            return;
                        }
                    }



                    // serviceCache must hold toy.id here. Every failed lookup above reports the
                    // failure and returns before this point.
                    GattCharacteristicsResult result = await serviceCache[toy.id].GetCharacteristicsForUuidAsync(
                                            new Guid(toy.readId),
                                            BluetoothCacheMode.Cached);

                    // The read characteristic comes from the cached service; on failure the
                    // service stays cached and the toy is reported as not connected.
                    if (result.Status == GattCommunicationStatus.Success)
                    {

                        // Notifications are enabled before the characteristic is stored, so an
                        // exception here leaves the toy unregistered and reports CONNECTION_ERROR.
                        await result.Characteristics[0].WriteClientCharacteristicConfigurationDescriptorAsync(
                                            GattClientCharacteristicConfigurationDescriptorValue.Notify);

                        // Storing the characteristic is what later calls check as the sign of a
                        // connection.
                        readCharacteristic.Add(toy.id, result.Characteristics[0]);

                        // ValueChanged routes every notification from this toy to
                        // Characteristic_ValueChanged.
                        result.Characteristics[0].ValueChanged += Characteristic_ValueChanged;

                        toy.connected = true;

                        // connectChangeEvent with true is raised only on this path.
                        if (connectChangeEvent != null)
                            connectChangeEvent(toy.id, true);
                    }
                    else
                    {
                        // The characteristic lookup failed, so the toy is marked and reported as
                        // not connected.
                        toy.connected = false;
                        if (connectChangeEvent != null)
                            connectChangeEvent(toy.id, false);
                    }
                }
            }catch(Exception ex)
            {
                // CONNECTION_ERROR covers exceptions outside the inner service lookup, such as a
                // failed notification write.
                if (brilenorMessageEvent != null)
                    brilenorMessageEvent(BrilenorNotifyType.CONNECTION_ERROR,id);
            }
        }

        /// <summary>
        /// Refused while scanning. A toy that isn't found or has no read characteristic is left
        /// alone, and no event is raised.
        /// </summary>
        public async void DisConnectToy(string id) {
            if (isScanning)
            {
                if (brilenorMessageEvent != null)
                    brilenorMessageEvent(BrilenorNotifyType.FAILED_SCANNINGING_NOW, id);
                return;
            }

            var toy = toyList.Find(t => t.id == id);

            // This turns notifications off and drops the read characteristic, so a later
            // ConnectToy call subscribes again. The service and write characteristic stay cached.
            if (toy != null && readCharacteristic.ContainsKey(toy.id))
            {
                // Detaching the handler first stops notifications from reaching
                // Characteristic_ValueChanged while the descriptor write is still pending.
                readCharacteristic[toy.id].ValueChanged -= Characteristic_ValueChanged;
                await readCharacteristic[toy.id].WriteClientCharacteristicConfigurationDescriptorAsync(
                                    GattClientCharacteristicConfigurationDescriptorValue.None);
                readCharacteristic.Remove(toy.id);
                toy.connected = false;
                if (connectChangeEvent != null)
                    connectChangeEvent(toy.id, false);
            }
        }
        /// <summary>
        /// Handles GATT session changes for every service opened by ConnectToy. On Closed it turns
        /// notifications off where a read characteristic exists, drops the toy's service, read and
        /// write entries, marks it disconnected and raises connectChangeEvent with false, so the
        /// next send finds no service and the toy needs ConnectToy again.
        /// </summary>
        private async void Session_SessionStatusChanged(GattSession sender, GattSessionStatusChangedEventArgs args)
        {
            // The session's device id is in the same form as ToyRecord.id, which holds the
            // device's DeviceId.
            var toy = toyList.Find(t => t.id == sender.DeviceId.Id);

            // Only Closed is handled; other session states change nothing.
            if (args.Status == GattSessionStatus.Closed)
            {
                // Notifications are turned off before the read characteristic is removed, because
                // the entry is needed for the write.
                if (readCharacteristic.ContainsKey(toy.id))
                    await readCharacteristic[toy.id].WriteClientCharacteristicConfigurationDescriptorAsync(
                                        GattClientCharacteristicConfigurationDescriptorValue.None);
                // Each removal is guarded, so a session that closes twice, or a toy never fully
                // connected, doesn't throw.
                if (serviceCache.ContainsKey(toy.id))
                    serviceCache.Remove(toy.id);

                if (writeCharacteristic.ContainsKey(toy.id))
                    writeCharacteristic.Remove(toy.id);

                if (readCharacteristic.ContainsKey(toy.id))
                    readCharacteristic.Remove(toy.id);

                toy.connected = false;

                // Raised even when the toy was already marked disconnected.
                if (connectChangeEvent != null)
                    connectChangeEvent(toy.id, false);

            }
        }

        /// <summary>
        /// Turns on event reporting: it writes Notify:On; and then a mode command, which is the
        /// mode text for a solacepro toy and Gser:3; for any other type. The write characteristic
        /// is looked up and cached when missing, which needs ConnectToy to have succeeded. Write
        /// failures and exceptions raise EXECUTE_FAILED.
        /// </summary>
        public async void StartEventsAPI(string id,int mode = -1)
        {
            var toy = toyList.Find(t => t.id == id);

            try
            {
                if (toy != null)
                {

                    string value = "";
                    
                    // mode 1 selects SGM; 0, the default -1 and any other value select BM.
                    switch (mode)
                    {
                        case 0:
                            value = "BM";
                            break;
                        case 1:
                            value = "SGM";
                            break;
                        default:
                            value = "BM";
                            break;

                    }

                    // toy is already known to be non-null here; the uuid check matches the one in
                    // the other send methods.
                    if (toy != null && !string.IsNullOrEmpty(toy.uuid))
                    {
                        // The first call looks up and caches the write characteristic, and later
                        // calls go straight to the else branch.
                        if (!writeCharacteristic.ContainsKey(toy.id))
                        {
                            // Without a cached service and read characteristic there is nothing to
                            // write to, so the method returns with no notice.
                            if (!serviceCache.ContainsKey(toy.id) || !readCharacteristic.ContainsKey(toy.id))
                                return;

                            // The write characteristic comes from the cached service using
                            // writeId, the UUID with 0002 in it.
                            GattCharacteristicsResult result = await serviceCache[toy.id].GetCharacteristicsForUuidAsync(
                                                    new Guid(toy.writeId),
                                                    BluetoothCacheMode.Cached);
                            if (result.Status == GattCommunicationStatus.Success)
                            {
                                // Reads the UserDescription property once on a thread-pool thread
                                // and discards the value.
                                await Task.Run(() =>
                                {
                                    _ = result.Characteristics[0].UserDescription;
                                });

                                // The indexer overwrites any existing entry instead of throwing,
                                // unlike Add.
                                writeCharacteristic[toy.id] = result.Characteristics[0];
                                var writer = new DataWriter();

                                // Notify:On; is sent as plain UTF-8 text, without any framing.
                                writer.WriteBytes(System.Text.Encoding.UTF8.GetBytes("Notify:On;"));

                                IBuffer buffer = writer.DetachBuffer();

                                // A failed first write is reported, but the mode command is still
                                // sent.
                                if (await result.Characteristics[0].WriteValueAsync(buffer) != GattCommunicationStatus.Success)
                                {
                                    if (brilenorMessageEvent != null)
                                        brilenorMessageEvent(BrilenorNotifyType.EXECUTE_FAILED,id);


                                }



                                writer = new DataWriter();

                                // type comes from the support row found when the toy was added, so
                                // an unknown toy gets Gser:3;.
                                if (toy.type.ToLower() == "solacepro")
                                {
                                    writer.WriteBytes(System.Text.Encoding.UTF8.GetBytes(value));
                                }
                                else
                                {
                                    writer.WriteBytes(System.Text.Encoding.UTF8.GetBytes("Gser:3;"));
                                }

                                buffer = writer.DetachBuffer();

                                if (await result.Characteristics[0].WriteValueAsync(buffer) != GattCommunicationStatus.Success)
                                {
                                    if (brilenorMessageEvent != null)
                                        brilenorMessageEvent(BrilenorNotifyType.EXECUTE_FAILED, id);


                                }
                            }
                            else
                            {
                                // The write characteristic lookup failed; nothing is cached or
                                // written.
                                if (brilenorMessageEvent != null)
                                    brilenorMessageEvent(BrilenorNotifyType.EXECUTE_FAILED, id);
                            }

                        }
                        else
                        {
                            // Same two writes as above, made through the cached write
                            // characteristic.
                            var writer = new DataWriter();

                            writer.WriteBytes(System.Text.Encoding.UTF8.GetBytes("Notify:On;"));

                            IBuffer buffer = writer.DetachBuffer();

                            if (await writeCharacteristic[toy.id].WriteValueAsync(buffer) != GattCommunicationStatus.Success)
                            {
                                if (brilenorMessageEvent != null)
                                    brilenorMessageEvent(BrilenorNotifyType.EXECUTE_FAILED, id);
                            }



                            writer = new DataWriter();

                            if (toy.type.ToLower() == "solacepro")
                            {
                                writer.WriteBytes(System.Text.Encoding.UTF8.GetBytes(value));
                            }
                            else
                            {
                                writer.WriteBytes(System.Text.Encoding.UTF8.GetBytes("Gser:3;"));
                            }

                            buffer = writer.DetachBuffer();

                            if (await writeCharacteristic[toy.id].WriteValueAsync(buffer) != GattCommunicationStatus.Success)
                            {
                                if (brilenorMessageEvent != null)
                                    brilenorMessageEvent(BrilenorNotifyType.EXECUTE_FAILED, id);


                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions, including a null toy type in the comparison, surface only as
                // EXECUTE_FAILED.
                if (brilenorMessageEvent != null)
                    brilenorMessageEvent(BrilenorNotifyType.EXECUTE_FAILED, id);
            }
        }

        /// <summary>
        /// Mirrors StartEventsAPI with Notify:Off; followed by EM for solacepro toys or Gser:0; for
        /// others. Write results are not checked, so only an exception raises EXECUTE_FAILED.
        /// </summary>
        public async void StopEventsAPI(string id)
        {
            var toy = toyList.Find(t => t.id == id);

            try
            {
                if (toy != null)
                {
                    if (toy != null && !string.IsNullOrEmpty(toy.uuid))
                    {
                        if (!writeCharacteristic.ContainsKey(toy.id))
                        {
                            // Returns with no notice when the toy was never connected.
                            if (!serviceCache.ContainsKey(toy.id) || !readCharacteristic.ContainsKey(toy.id))
                                return;

                            GattCharacteristicsResult result = await serviceCache[toy.id].GetCharacteristicsForUuidAsync(
                                                    new Guid(toy.writeId),
                                                    BluetoothCacheMode.Cached);
                            if (result.Status == GattCommunicationStatus.Success)
                            {
                                await Task.Run(() =>
                                {
                                    _ = result.Characteristics[0].UserDescription;
                                });

                                writeCharacteristic[toy.id] = result.Characteristics[0];
                                var writer = new DataWriter();

                                // The first of two writes; its status is discarded.
                                writer.WriteBytes(System.Text.Encoding.UTF8.GetBytes("Notify:Off;"));

                                IBuffer buffer = writer.DetachBuffer();

                                // Awaited so that the mode write below goes out only after this
                                // one has finished.
                                await result.Characteristics[0].WriteValueAsync(buffer);




                                writer = new DataWriter();

                                if (toy.type.ToLower() == "solacepro")
                                {
                                    // EM ends the mode that StartEventsAPI set on solacepro toys.
                                    writer.WriteBytes(System.Text.Encoding.UTF8.GetBytes("EM"));
                                }
                                else
                                {
                                    writer.WriteBytes(System.Text.Encoding.UTF8.GetBytes("Gser:0;"));
                                }

                                buffer = writer.DetachBuffer();

                                // Unlike the paths above, a failed characteristic lookup here
                                // writes nothing and raises no event.
                                await result.Characteristics[0].WriteValueAsync(buffer);
                            }

                        }
                        else
                        {
                            // Cached path with the same two writes and the same unchecked results.
                            var writer = new DataWriter();

                            writer.WriteBytes(System.Text.Encoding.UTF8.GetBytes("Notify:Off;"));

                            IBuffer buffer = writer.DetachBuffer();

                            await writeCharacteristic[toy.id].WriteValueAsync(buffer);



                            writer = new DataWriter();

                            if (toy.type.ToLower() == "solacepro")
                            {
                                writer.WriteBytes(System.Text.Encoding.UTF8.GetBytes("EM"));
                            }
                            else
                            {
                                writer.WriteBytes(System.Text.Encoding.UTF8.GetBytes("Gser:0;"));
                            }

                            buffer = writer.DetachBuffer();

                            await writeCharacteristic[toy.id].WriteValueAsync(buffer);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only exceptions reach this report.
                if (brilenorMessageEvent != null)
                    brilenorMessageEvent(BrilenorNotifyType.EXECUTE_FAILED, id);
            }
        }

        /// <summary>
        /// Decodes each notification as UTF-8 text and matches three shapes: text containing Evt,
        /// text containing Gser, and text starting with H:. Matched text is raised as
        /// eventsAPIevent with the sending device's id, and other text is ignored.
        /// </summary>
        private  void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // The reader wraps the notification buffer, and all of its bytes are copied into
            // input.
            var data = DataReader.FromBuffer(args.CharacteristicValue);
            byte[] input = new byte[args.CharacteristicValue.Length];
            data.ReadBytes(input);
            var receivedData = System.Text.Encoding.UTF8.GetString(input);

            // Example: Evt:2:1:15; splits into Evt, 2, 1 and 15;, giving event type 2, hardware
            // type 1 and value 15. Evt is tested first, so text holding both Evt and Gser goes
            // down this branch.
            if (receivedData.Contains("Evt"))
            {
                String[] subData = receivedData.Split(':');
                // Evt text with any other field count is ignored.
                if (subData.Length == 4)
                {
                    // The number is cast to the enum without a range check, so unknown numbers
                    // pass through as raw enum values.
                    var eventType = (BrilenorDataReportingEventType)Convert.ToInt32(subData[1]);

                    int hardwareType = Convert.ToInt32(subData[2]);
                    // The semicolon and anything after it are dropped before parsing the value.
                    int value = Convert.ToInt32(subData[3].Split(';')[0]);

                    // The id comes from the sending characteristic's session, the same form as
                    // ToyRecord.id.
                    if (eventsAPIevent != null)
                        eventsAPIevent(sender.Service.Session.DeviceId.Id, eventType, hardwareType, value);
                }

            }
            else if (receivedData.Contains("Gser"))
            {
                // Example: Gser:4:7; splits into Gser, 4 and 7;, and the reported value is 4 times
                // 5, which is 20.
                String[] sportarr = receivedData.Split(':');
                if (sportarr.Length == 3)
                {
                    // The first number is scaled by five before it is reported.
                    var sportValue = Convert.ToInt32(sportarr[1]) * 5;
                    // The third field is parsed and discarded; text that isn't a number still
                    // makes Convert throw.
                    Convert.ToInt32(sportarr[2].Split(';')[0]); // 未指定的字段
                    // Gser readings are always reported as SHAKE with hardware type -1.
                    var eventType = BrilenorDataReportingEventType.SHAKE;

                    if (eventsAPIevent != null)
                        eventsAPIevent(sender.Service.Session.DeviceId.Id, eventType, -1, sportValue);
                }

            }
            else if (receivedData.StartsWith("H:"))
            {
                // Example: H:30:45 gives speed 30 and depth 45.
                String[] values = receivedData.Split(':');

                int speed = Convert.ToInt32(values[1]);
                int depth = Convert.ToInt32(values[2]);

                // Speed travels in the hardwareType argument and depth in the value argument.
                if (eventsAPIevent != null)
                    eventsAPIevent(sender.Service.Session.DeviceId.Id, BrilenorDataReportingEventType.STROKE_SPEED_POSITION, speed, depth);
            }
        }


        /// <summary>
        /// Turns each command into one text write such as Vibrate:12; for VIBRATE with value 12,
        /// and writes them in array order, each awaited before the next. A failed write raises
        /// EXECUTE_FAILED and the loop goes on. The first call caches the write characteristic, and
        /// a toy without a cached service and read characteristic gets nothing.
        /// </summary>
        public async void SendCommands(string id, BrilenorCommand[] commands)
        {
            // Refused while scanning, before the toy is even looked up.
            if (isScanning)
            {
                if (brilenorMessageEvent != null)
                    brilenorMessageEvent(BrilenorNotifyType.FAILED_SCANNINGING_NOW,id);
                return;
            }

            try
            {
                // An unknown id skips everything, with no notice.
                var toy = toyList.Find(t => t.id == id);

                if (toy != null && !string.IsNullOrEmpty(toy.uuid))
                {


                    // Both branches build the same command text; this one also looks up the write
                    // characteristic and logs to the console.
                    if (!writeCharacteristic.ContainsKey(toy.id))
                    {
                        // Returns silently for a toy that never completed ConnectToy or whose
                        // session has closed.
                        if (!serviceCache.ContainsKey(toy.id) || !readCharacteristic.ContainsKey(toy.id))
                            return;

                        GattCharacteristicsResult result = await serviceCache[toy.id].GetCharacteristicsForUuidAsync(
                                                new Guid(toy.writeId),
                                                BluetoothCacheMode.Cached);
                        // A failed lookup sends none of the commands and reports EXECUTE_FAILED
                        // once.
                        if (result.Status == GattCommunicationStatus.Success)
                        {
                            await Task.Run(() =>
                            {
                                _ = result.Characteristics[0].UserDescription;
                            });

                            // Cached here, so later calls use the else branch.
                            writeCharacteristic[toy.id] = result.Characteristics[0];



                            // A null commands array throws here, and the catch reports
                            // EXECUTE_FAILED.
                            for (var i = 0; i < commands.Length; i++)
                            {
                                string command = "";

                                // A gush2 toy gets Slap for VIBRATE, the same text OSCILLATE maps
                                // to.
                                if (commands[i].commandType == BrilenorCommandType.VIBRATE)
                                {
                                    if (toy.type == "gush2")
                                    {
                                        command = "Slap:" + commands[i].value.ToString() + ";";
                                    }
                                    else
                                    {
                                        command = "Vibrate:" + commands[i].value.ToString() + ";";
                                    }
                                }
                                else if (commands[i].commandType == BrilenorCommandType.VIBRATE1)
                                {
                                    command = "Vibrate1:" + commands[i].value.ToString() + ";";
                                }
                                else if (commands[i].commandType == BrilenorCommandType.VIBRATE2)
                                {
                                    command = "Vibrate2:" + commands[i].value.ToString() + ";";
                                }
                                else if (commands[i].commandType == BrilenorCommandType.VIBRATE3)
                                {
                                    command = "Vibrate3:" + commands[i].value.ToString() + ";";
                                }
                                else if (commands[i].commandType == BrilenorCommandType.ROTATE)
                                {
                                    command = "Rotate:" + commands[i].value.ToString() + ";";
                                }
                                else if (commands[i].commandType == BrilenorCommandType.PUMP)
                                {
                                    // PUMP uses a two-part prefix, so value 3 becomes
                                    // Air:Level:3;.
                                    command = "Air:Level:" + commands[i].value.ToString() + ";";
                                }
                                else if (commands[i].commandType == BrilenorCommandType.THRUSTRING)
                                {
                                    command = "Thrusting:" + commands[i].value.ToString() + ";";
                                }
                                else if (commands[i].commandType == BrilenorCommandType.FINGERING)
                                {
                                    command = "Finger:" + commands[i].value.ToString() + ";";
                                }
                                else if (commands[i].commandType == BrilenorCommandType.SUCTION)
                                {
                                    command = "Suction:" + commands[i].value.ToString() + ";";
                                }
                                else if (commands[i].commandType == BrilenorCommandType.DEPTH)
                                {
                                    // DEPTH and POSITION produce the same Depth text.
                                    command = "Depth:" + commands[i].value.ToString() + ";";
                                }
                                else if (commands[i].commandType == BrilenorCommandType.POSITION)
                                {
                                    command = "Depth:" + commands[i].value.ToString() + ";";
                                }
                                else if (commands[i].commandType == BrilenorCommandType.OSCILLATE)
                                {
                                    // OSCILLATE is sent as Slap.
                                    command = "Slap:" + commands[i].value.ToString() + ";";
                                }


                                // A command type with no branch leaves command empty, and an empty
                                // buffer is written for it.
                                var writer = new DataWriter();

                                writer.WriteBytes(System.Text.Encoding.UTF8.GetBytes(command));

                                IBuffer buffer = writer.DetachBuffer();

                                // Only this branch logs each result to the console.
                                if (await result.Characteristics[0].WriteValueAsync(buffer) == GattCommunicationStatus.Success)
                                {
                                    Console.Out.WriteLine("execute success:" + commands[i]?.ToString());
                                }
                                else
                                {

                                    Console.Out.WriteLine("execute failed:" + commands[i]?.ToString());

                                    if (brilenorMessageEvent != null)
                                        brilenorMessageEvent(BrilenorNotifyType.EXECUTE_FAILED,id);
                                }
                            }


                        }
                        else
                        {

                            // Logged once for the whole batch, since no command was sent.
                            Console.Out.WriteLine("execute failed:");
                            if (brilenorMessageEvent != null)
                                brilenorMessageEvent(BrilenorNotifyType.EXECUTE_FAILED,id);
                        }

                    }
                    else
                    {

                        // Cached write characteristic: same text mapping, with failures reported
                        // per command but not logged.
                        for (var i = 0; i < commands.Length; i++)
                        {
                            string command = "";

                            if (commands[i].commandType == BrilenorCommandType.VIBRATE)
                            {
                                if (toy.type == "gush2")
                                {
                                    command = "Slap:" + commands[i].value.ToString() + ";";
                                }
                                else
                                {
                                    command = "Vibrate:" + commands[i].value.ToString() + ";";
                                }
                            }
                            else if (commands[i].commandType == BrilenorCommandType.VIBRATE1)
                            {
                                command = "Vibrate1:" + commands[i].value.ToString() + ";";
                            }
                            else if (commands[i].commandType == BrilenorCommandType.VIBRATE2)
                            {
                                command = "Vibrate2:" + commands[i].value.ToString() + ";";
                            }
                            else if (commands[i].commandType == BrilenorCommandType.VIBRATE3)
                            {
                                command = "Vibrate3:" + commands[i].value.ToString() + ";";
                            }
                            else if (commands[i].commandType == BrilenorCommandType.ROTATE)
                            {
                                command = "Rotate:" + commands[i].value.ToString() + ";";
                            }
                            else if (commands[i].commandType == BrilenorCommandType.PUMP)
                            {
                                command = "Air:Level:" + commands[i].value.ToString() + ";";
                            }
                            else if (commands[i].commandType == BrilenorCommandType.THRUSTRING)
                            {
                                command = "Thrusting:" + commands[i].value.ToString() + ";";
                            }
                            else if (commands[i].commandType == BrilenorCommandType.FINGERING)
                            {
                                command = "Finger:" + commands[i].value.ToString() + ";";
                            }
                            else if (commands[i].commandType == BrilenorCommandType.SUCTION)
                            {
                                command = "Suction:" + commands[i].value.ToString() + ";";
                            }
                            else if (commands[i].commandType == BrilenorCommandType.DEPTH)
                            {
                                command = "Depth:" + commands[i].value.ToString() + ";";
                            }
                            else if (commands[i].commandType == BrilenorCommandType.POSITION)
                            {
                                command = "Depth:" + commands[i].value.ToString() + ";";
                            }
                            else if (commands[i].commandType == BrilenorCommandType.OSCILLATE)
                            {
                                command = "Slap:" + commands[i].value.ToString() + ";";
                            }

                            var writer = new DataWriter();

                            writer.WriteBytes(System.Text.Encoding.UTF8.GetBytes(command));

                            IBuffer buffer = writer.DetachBuffer();

                            // A failed write reports EXECUTE_FAILED and the remaining commands are
                            // still sent.
                            if (await writeCharacteristic[toy.id].WriteValueAsync(buffer) != GattCommunicationStatus.Success)
                            {
                                if (brilenorMessageEvent != null)
                                    brilenorMessageEvent(BrilenorNotifyType.EXECUTE_FAILED,id);
                            }
                        }
                    }

                }
            } catch (Exception e)
            {
                // Any exception ends the batch, and commands after the failing one are not sent.
                if (brilenorMessageEvent != null)
                    brilenorMessageEvent(BrilenorNotifyType.EXECUTE_FAILED,id);
            }
        }

        /// <summary>
        /// Packs speedLevel, strokeLow and strokeHigh, each clamped to 0 to 100, into bytes 5, 6
        /// and 7 of a nine-byte frame and writes it once. It uses the same refusal during scans,
        /// write characteristic caching and EXECUTE_FAILED reports as SendCommands.
        /// </summary>
        public async void SendCommandsToSolacePro(string id, BrilenorSolaceProCommand commands)
        {
            if (isScanning)
            {
                if (brilenorMessageEvent != null)
                    brilenorMessageEvent(BrilenorNotifyType.FAILED_SCANNINGING_NOW,id);
                return;
            }

            try
            {
                var toy = toyList.Find(t => t.id == id);

                if (toy != null && !string.IsNullOrEmpty(toy.uuid))
                {


                    if (!writeCharacteristic.ContainsKey(toy.id))
                    {
                        if (!serviceCache.ContainsKey(toy.id) || !readCharacteristic.ContainsKey(toy.id))
                            return;

                        GattCharacteristicsResult result = await serviceCache[toy.id].GetCharacteristicsForUuidAsync(
                                                new Guid(toy.writeId),
                                                BluetoothCacheMode.Cached);
                        if (result.Status == GattCommunicationStatus.Success)
                        {
                            await Task.Run(() =>
                            {
                                _ = result.Characteristics[0].UserDescription;
                            });

                            writeCharacteristic[toy.id] = result.Characteristics[0];



                            string command = "";
                            // Nine fixed bytes; only positions 5, 6 and 7 are replaced below, and
                            // the others stay as listed.
                            byte[] frame = new byte[] { 0x46, 0x4C, 0x56, 0x53, 0x3A, 0x00, 0x00, 0x00, 0x3B };





                            // Clamping writes back into commands: speedLevel 150 becomes 100 and
                            // strokeLow -5 becomes 0, so the frame bytes are 100 and 0.
                            if (commands.speedLevel < 0)
                            {
                                commands.speedLevel = 0;
                            }
                            else if (commands.speedLevel > 100)
                            {
                                commands.speedLevel = 100;
                            }


                            if (commands.strokeLow < 0)
                            {
                                commands.strokeLow = 0;
                            }
                            else if (commands.strokeLow > 100)
                            {
                                commands.strokeLow = 100;
                            }
                            if (commands.strokeHigh < 0)
                            {
                                commands.strokeHigh = 0;
                            }
                            else if (commands.strokeHigh > 100)
                            {
                                commands.strokeHigh = 100;
                            }



                            // After clamping, each value fits in one byte, so the cast cannot
                            // wrap.
                            frame[5] = (byte)commands.speedLevel;
                            frame[6] = (byte)commands.strokeLow;
                            frame[7] = (byte)commands.strokeHigh;

                            // Every byte in the frame is below 0x80, the clamped values included,
                            // so the UTF-8 decode and the re-encode below give back the same nine
                            // bytes.
                            command = System.Text.Encoding.UTF8.GetString(frame);

                            var writer = new DataWriter();

                            writer.WriteBytes(System.Text.Encoding.UTF8.GetBytes(command));

                            IBuffer buffer = writer.DetachBuffer();

                            // The result is not logged; only a failed write is reported.
                            if (await result.Characteristics[0].WriteValueAsync(buffer) != GattCommunicationStatus.Success)
                            {
                                if (brilenorMessageEvent != null)
                                    brilenorMessageEvent(BrilenorNotifyType.EXECUTE_FAILED,id);
                            }


                        }
                        else
                        {
                            if (brilenorMessageEvent != null)
                                brilenorMessageEvent(BrilenorNotifyType.EXECUTE_FAILED,id);
                        }

                    }
                    else
                    {

                        // Cached path: the same frame, clamping and single write.
                        byte[] frame = new byte[] { 0x46, 0x4C, 0x56, 0x53, 0x3A, 0x00, 0x00, 0x00, 0x3B };





                        if (commands.speedLevel < 0)
                        {
                            commands.speedLevel = 0;
                        }
                        else if (commands.speedLevel > 100)
                        {
                            commands.speedLevel = 100;
                        }


                        if (commands.strokeLow < 0)
                        {
                            commands.strokeLow = 0;
                        }
                        else if (commands.strokeLow > 100)
                        {
                            commands.strokeLow = 100;
                        }
                        if (commands.strokeHigh < 0)
                        {
                            commands.strokeHigh = 0;
                        }
                        else if (commands.strokeHigh > 100)
                        {
                            commands.strokeHigh = 100;
                        }



                        frame[5] = (byte)commands.speedLevel;
                        frame[6] = (byte)commands.strokeLow;
                        frame[7] = (byte)commands.strokeHigh;

                        // The same UTF-8 round trip as above, safe for the same reason: every byte
                        // stays below 0x80.
                        string command = System.Text.Encoding.UTF8.GetString(frame);

                        var writer = new DataWriter();

                        writer.WriteBytes(System.Text.Encoding.UTF8.GetBytes(command));

                        IBuffer buffer = writer.DetachBuffer();

                        if (await writeCharacteristic[toy.id].WriteValueAsync(buffer) != GattCommunicationStatus.Success)
                        {
                            if (brilenorMessageEvent != null)
                                brilenorMessageEvent(BrilenorNotifyType.EXECUTE_FAILED,id);
                        }
                    }

                }
            }
            catch (Exception e)
            {
                // Exceptions, such as a null commands argument, are reported as EXECUTE_FAILED.
                if (brilenorMessageEvent != null)
                    brilenorMessageEvent(BrilenorNotifyType.EXECUTE_FAILED,id);
            }
        }

        /// <summary>
        /// Sends a zero-level command for every command type in the toy's support row, using the
        /// same text mapping as SendCommands, so VIBRATE and ROTATE give Vibrate:0; and then
        /// Rotate:0;. A toy whose symbol has no support row gets no writes at all.
        /// </summary>
        public async void Stop(string id)
        {
            if (isScanning)
            {
                if (brilenorMessageEvent != null)
                    brilenorMessageEvent(BrilenorNotifyType.FAILED_SCANNINGING_NOW, id);
                return;
            }

            try 
            {
                var toy = toyList.Find(t => t.id == id);

                if (toy != null && !string.IsNullOrEmpty(toy.uuid))
                {
                    if (!writeCharacteristic.ContainsKey(toy.id))
                    {
                        if (!serviceCache.ContainsKey(toy.id) || !readCharacteristic.ContainsKey(toy.id))
                            return;

                        GattCharacteristicsResult result = await serviceCache[toy.id].GetCharacteristicsForUuidAsync(
                                                new Guid(toy.writeId),
                                                BluetoothCacheMode.Cached);
                        if (result.Status == GattCommunicationStatus.Success)
                        {
                            await Task.Run(() =>
                            {
                                _ = result.Characteristics[0].UserDescription;
                            });

                            writeCharacteristic[toy.id] = result.Characteristics[0];



                            // The list comes from supportedCommandDic at call time, so it reflects
                            // the latest InitSupport even though toy.type does not.
                            var supportedCommands = GetSupportedCommandsById(id);

                            foreach (var command in supportedCommands)
                            {
                                string value = "";
                                // Every command is sent with level 0.
                                int vibrateValue = 0;
                                if (command == BrilenorCommandType.VIBRATE)
                                {

                                    // A gush2 toy is stopped with Slap:0; in place of Vibrate:0;.
                                    if (toy.type == "gush2")
                                    {
                                        value = "Slap:" + vibrateValue.ToString() + ";";
                                    }
                                    else
                                    {
                                        value = "Vibrate:" + vibrateValue.ToString() + ";";
                                    }
                                }
                                else if (command == BrilenorCommandType.VIBRATE1)
                                {
                                    value = "Vibrate1:" + vibrateValue.ToString() + ";";
                                }
                                else if (command == BrilenorCommandType.VIBRATE2)
                                {
                                    value = "Vibrate2:" + vibrateValue.ToString() + ";";
                                }
                                else if (command == BrilenorCommandType.VIBRATE3)
                                {
                                    value = "Vibrate3:" + vibrateValue.ToString() + ";";
                                }
                                else if (command == BrilenorCommandType.ROTATE)
                                {
                                    value = "Rotate:" + vibrateValue.ToString() + ";";
                                }
                                else if (command == BrilenorCommandType.PUMP)
                                {
                                    value = "Air:Level:" + vibrateValue.ToString() + ";";
                                }
                                else if (command == BrilenorCommandType.THRUSTRING)
                                {
                                    value = "Thrusting:" + vibrateValue.ToString() + ";";
                                }
                                else if (command == BrilenorCommandType.FINGERING)
                                {
                                    value = "Finger:" + vibrateValue.ToString() + ";";
                                }
                                else if (command == BrilenorCommandType.SUCTION)
                                {
                                    value = "Suction:" + vibrateValue.ToString() + ";";
                                }
                                else if (command == BrilenorCommandType.DEPTH)
                                {
                                    value = "Depth:" + vibrateValue.ToString() + ";";
                                }
                                else if (command == BrilenorCommandType.POSITION)
                                {
                                    value = "Depth:" + vibrateValue.ToString() + ";";
                                }
                                else if (command == BrilenorCommandType.OSCILLATE)
                                {
                                    value = "Slap:" + vibrateValue.ToString() + ";";
                                }

                                var writer = new DataWriter();

                                writer.WriteBytes(System.Text.Encoding.UTF8.GetBytes(value));

                                IBuffer buffer = writer.DetachBuffer();

                                // Each stop command is awaited in turn; a failure is logged and
                                // reported, and the loop goes on.
                                if (await result.Characteristics[0].WriteValueAsync(buffer) == GattCommunicationStatus.Success)
                                {
                                    Console.WriteLine("execute success:" + command.ToString());
                                }
                                else
                                {

                                    Console.WriteLine("execute failed:" + command.ToString());
                                    if (brilenorMessageEvent != null)
                                        brilenorMessageEvent(BrilenorNotifyType.EXECUTE_FAILED,id);
                                }
                            }
                        }

                    }
                    else
                    {

                        // Cached path with the same zero-level commands, reporting failures
                        // without logging.
                        var supportedCommands = GetSupportedCommandsById(id);
                        foreach (var command in supportedCommands)
                        {
                            string value = "";
                            int vibrateValue = 0;
                            if (command == BrilenorCommandType.VIBRATE)
                            {

                                if (toy.type == "gush2")
                                {
                                    value = "Slap:" + vibrateValue.ToString() + ";";
                                }
                                else
                                {
                                    value = "Vibrate:" + vibrateValue.ToString() + ";";
                                }
                            }
                            else if (command == BrilenorCommandType.VIBRATE1)
                            {
                                value = "Vibrate1:" + vibrateValue.ToString() + ";";
                            }
                            else if (command == BrilenorCommandType.VIBRATE2)
                            {
                                value = "Vibrate2:" + vibrateValue.ToString() + ";";
                            }
                            else if (command == BrilenorCommandType.VIBRATE3)
                            {
                                value = "Vibrate3:" + vibrateValue.ToString() + ";";
                            }
                            else if (command == BrilenorCommandType.ROTATE)
                            {
                                value = "Rotate:" + vibrateValue.ToString() + ";";
                            }
                            else if (command == BrilenorCommandType.PUMP)
                            {
                                value = "Air:Level:" + vibrateValue.ToString() + ";";
                            }
                            else if (command == BrilenorCommandType.THRUSTRING)
                            {
                                value = "Thrusting:" + vibrateValue.ToString() + ";";
                            }
                            else if (command == BrilenorCommandType.FINGERING)
                            {
                                value = "Finger:" + vibrateValue.ToString() + ";";
                            }
                            else if (command == BrilenorCommandType.SUCTION)
                            {
                                value = "Suction:" + vibrateValue.ToString() + ";";
                            }
                            else if (command == BrilenorCommandType.DEPTH)
                            {
                                value = "Depth:" + vibrateValue.ToString() + ";";
                            }
                            else if (command == BrilenorCommandType.POSITION)
                            {
                                value = "Depth:" + vibrateValue.ToString() + ";";
                            }
                            else if (command == BrilenorCommandType.OSCILLATE)
                            {
                                value = "Slap:" + vibrateValue.ToString() + ";";
                            }

                            var writer = new DataWriter();

                            writer.WriteBytes(System.Text.Encoding.UTF8.GetBytes(value));

                            IBuffer buffer = writer.DetachBuffer();

                            // A failed write reports EXECUTE_FAILED and does not stop the
                            // remaining commands.
                            if (await writeCharacteristic[toy.id].WriteValueAsync(buffer) != GattCommunicationStatus.Success)
                            {
                                if (brilenorMessageEvent != null)
                                    brilenorMessageEvent(BrilenorNotifyType.EXECUTE_FAILED,id);
                            }
                        }
                    }

                }
            } catch (Exception e)
            {
                // Any exception stops the remaining zero-level writes.
                if (brilenorMessageEvent != null)
                    brilenorMessageEvent(BrilenorNotifyType.EXECUTE_FAILED,id);
            }
        }


        /// <summary>
        /// Returns the command types of the support row whose name equals the toy's symbol, or an
        /// empty array when the id or the symbol is unknown.
        /// </summary>
        public BrilenorCommandType[] GetSupportedCommandsById(string id)
        {
            var currToy = toyList.Find(t => t.id == id);

            // Records in toyList always have a non-null symbol, so ContainsKey receives no null
            // key.
            if (currToy != null && supportedCommandDic.ContainsKey(currToy.symbol))
            {
                // Returns the array held by the dictionary entry, not a copy, so changing it
                // changes what Stop sends later.
                return supportedCommandDic[currToy.symbol].supported;
            }

            // A fresh empty array, so callers can iterate it without a null check.
            return new BrilenorCommandType[] { };


        }

        

    }
}
