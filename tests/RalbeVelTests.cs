using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using GarvaTor;
using Windows.Devices.Bluetooth;
using Windows.Devices.Radios;
using Xunit;

namespace GarvaTor.Tests
{
    /// <summary>
    /// Drives RalbeVel as a caller does, on the stand-in for Windows' Bluetooth LE API, with the
    /// toys of each test put in range. The stand-in's host state is shared, so the tests of this
    /// one class run one after the other.
    /// </summary>
    public class RalbeVelTests
    {
        // Two header lines, then rows in the 7-field form (the first one CSV-quoted) and the 5-field
        // form, and a row with too few fields, which is skipped.
        const string Table = "name,models,type\n\"header\"\n"
            + "1,x,\"[\"\"ab\"\",\"\"ac\"\"]\",y,plain,Plain,\"{\"\"v\"\":true,\"\"p\"\":true,\"\"r\"\":false}\"\n"
            + "x,[\"cd\"],solacepro,Solace,{\"t\":true}\n"
            + "2,x,[\"gu\"],y,gush2,Gush,{\"v\":true,\"o\":true}\n"
            + "x,[\"po\"],pos,Pos,{\"v\":true,\"pos\":true}\n"
            + "3,x,[\"su\"],y,suck,Suck,{\"s\":true,\"pos\":true}\n"
            + "4,x,[\"zz\"],y\n";

        readonly RalbeVel lib = new RalbeVel();
        readonly ConcurrentQueue<BrilenorToy> added = new ConcurrentQueue<BrilenorToy>();
        /// <summary>
        /// Each event becomes one string here: "connect &lt;id&gt; &lt;bool&gt;", "report
        /// &lt;id&gt; &lt;type&gt; &lt;hardwareType&gt; &lt;value&gt;", or "&lt;notifyType&gt;
        /// &lt;id&gt;"; the tests count and match these strings.
        /// </summary>
        readonly ConcurrentQueue<string> log = new ConcurrentQueue<string>();

        public RalbeVelTests()
        {
            // InRange is static, so toys from an earlier test are cleared; xUnit builds a new
            // instance, and so a new RalbeVel, for every test.
            BluetoothLEDevice.InRange.Clear();
            lib.addToyEvent += toy => added.Enqueue(toy);
            lib.connectChangeEvent += (id, connected) => log.Enqueue($"connect {id} {connected}");
            lib.eventsAPIevent += (id, type, hardwareType, value) => log.Enqueue($"report {id} {type} {hardwareType} {value}");
            lib.brilenorMessageEvent += (type, id) => log.Enqueue($"{type} {id}");
        }

        /// <summary>
        /// A toy of the given model symbol: it advertises a service uuid whose first four hex
        /// digits spell the symbol, and has that service with its read (…0003) and write (…0002)
        /// characteristics.
        /// </summary>
        static BluetoothLEDevice Toy(ulong address, string symbol)
        {
            var service = Uuid(symbol, "0001");
            return new BluetoothLEDevice(address, "Toy " + symbol, new[] { service }, service, Uuid(symbol, "0003"), Uuid(symbol, "0002"));
        }

        static Guid Uuid(string symbol, string part)
        {
            // For "ab", 'a' and 'b' give 61 and 62, so Uuid("ab", "0001") is
            // 61620001-0000-0000-bbd5-a6920e4c5653.
            return new Guid(string.Concat(symbol.Select(c => ((int)c).ToString("x2"))) + part + "-0000-0000-bbd5-a6920e4c5653");
        }

        static void Until(Func<bool> condition)
        {
            // Polls the condition for up to 5000 ms and fails the test with "timed out" if it
            // never holds.
            Assert.True(SpinWait.SpinUntil(condition, 5000), "timed out");
        }

        InitSupportCommandStatus InitSupport(string table)
        {
            var status = new ConcurrentQueue<InitSupportCommandStatus>();
            lib.InitSupport(table, status.Enqueue);
            // There is no wait before Single: the status must already be queued when InitSupport
            // returns, and Single throws if there is none or more than one.
            return status.Single();
        }

        /// <summary>
        /// Reads the table, scans the given toys, all valid, and stops the scan.
        /// </summary>
        void Scan(params BluetoothLEDevice[] toys)
        {
            Assert.Equal(InitSupportCommandStatus.SUCCESS, InitSupport(Table));
            BluetoothLEDevice.InRange.AddRange(toys);
            lib.StartBleDeviceWatcher();
            // added counts every toy listed since the test began, so this helper suits one scan
            // per test of toys the library will list.
            Until(() => added.Count == toys.Length);
            lib.StopBleDeviceWatcher();
        }

        void ScanAndConnect(params BluetoothLEDevice[] toys)
        {
            Scan(toys);
            foreach (var toy in toys)
                Connect(toy);
        }

        void Connect(BluetoothLEDevice toy)
        {
            // Counts the earlier True lines first, so a reconnect waits for a new line rather than
            // matching the one left by the first connect.
            int before = log.Count(l => l == $"connect {toy.DeviceId} True");
            lib.ConnectToy(toy.DeviceId);
            Until(() => log.Count(l => l == $"connect {toy.DeviceId} True") == before + 1);
        }

        [Fact]
        public void InitSupportGivesEachModelItsCommands()
        {
            BluetoothLEDevice ab = Toy(1, "ab"), ac = Toy(2, "ac"), cd = Toy(3, "cd"), po = Toy(4, "po"), su = Toy(5, "su"), zz = Toy(6, "zz");
            // Six toys, one for each table row: ab and ac share the first row, and zz's row has
            // only four fields.
            Scan(ab, ac, cd, po, su, zz);

            // The first row's flags v and p are true and r is false, so the expected list is
            // VIBRATE then PUMP.
            Assert.Equal(new[] { BrilenorCommandType.VIBRATE, BrilenorCommandType.PUMP }, lib.GetSupportedCommandsById(ab.DeviceId));
            Assert.Equal(lib.GetSupportedCommandsById(ab.DeviceId), lib.GetSupportedCommandsById(ac.DeviceId));
            Assert.Equal(new[] { BrilenorCommandType.THRUSTRING }, lib.GetSupportedCommandsById(cd.DeviceId));
            Assert.Equal(new[] { BrilenorCommandType.VIBRATE, BrilenorCommandType.POSITION }, lib.GetSupportedCommandsById(po.DeviceId));
            Assert.Equal(new[] { BrilenorCommandType.SUCTION, BrilenorCommandType.POSITION }, lib.GetSupportedCommandsById(su.DeviceId));
            // zz's row is skipped for too few fields, so its toy is still listed by the scan but
            // has no commands.
            Assert.Empty(lib.GetSupportedCommandsById(zz.DeviceId));

            // Reading the table again with a second row for model ab gives FAILED.
            Assert.Equal(InitSupportCommandStatus.FAILED, InitSupport(Table + "x,[\"ab\"],again,Again,{\"v\":true}\n"));
        }

        [Fact]
        public void ScanListsEachValidToyOnceUntilStopped()
        {
            Assert.Equal(InitSupportCommandStatus.SUCCESS, InitSupport(Table));
            var foreign = new BluetoothLEDevice(7, "Foreign", new[] { Guid.NewGuid() }, Guid.NewGuid());
            var silent = new BluetoothLEDevice(8, "Silent", new Guid[0], Guid.NewGuid());
            var other = new Guid("78790001-0000-0000-e0a9-e50e24dcca9e");
            // foreign advertises a random uuid and silent advertises none; the test expects
            // neither to be listed, while Toy cd and Other are.
            BluetoothLEDevice.InRange.AddRange(new[] { foreign, silent, Toy(0xA1B2C3D4E5F6, "cd"), new BluetoothLEDevice(9, "Other", new[] { other }, other) });

            lib.StartBleDeviceWatcher();
            Until(() => added.Count == 2);
            lib.StopBleDeviceWatcher();
            // Added while the watcher is stopped, so only the second scan can hear it.
            BluetoothLEDevice.InRange.Add(Toy(10, "ab"));
            lib.StartBleDeviceWatcher();
            // Count 3, not 5: the second scan hears cd and Other again, but the test expects only
            // ab to be added.
            Until(() => added.Count == 3);
            lib.StopBleDeviceWatcher();

            // Scan events carry no id, and interpolation leaves that part empty, so each line ends
            // in a space.
            Assert.Equal(new[] { "SCAN_START ", "SCAN_STOP ", "SCAN_START ", "SCAN_STOP " }, log.Where(l => l.StartsWith("SCAN")));
            var toys = added.ToArray();
            Assert.Equal(new[] { "Toy cd", "Other", "Toy ab" }, toys.Select(t => t.name));
            Assert.Equal(("BluetoothLE#a1b2c3d4e5f6", "Toy cd", "a1:b2:c3:d4:e5:f6", "solacepro"), (toys[0].id, toys[0].name, toys[0].mac, toys[0].type));
            // Other's service uuid has another tail than the toys' uuids; the test expects it to
            // be listed with the type "unknown".
            Assert.Equal("unknown", toys[1].type);
        }

        [Fact]
        public void ConnectToyTurnsNotificationsOn()
        {
            BluetoothLEDevice ab = Toy(1, "ab"), sameModel = Toy(3, "ab");
            // Advertises the ac model's service uuid, so the scan lists it, but its only real
            // service has a random uuid, and the test expects connecting to fail.
            var serviceless = new BluetoothLEDevice(2, "Serviceless", new[] { Uuid("ac", "0001") }, Guid.NewGuid());
            Scan(ab, serviceless, sameModel);
            lib.StartBleDeviceWatcher();
            lib.ConnectToy(ab.DeviceId);
            // ConnectToy during a scan is expected to raise FAILED_SCANNINGING_NOW with the toy's
            // id instead of connecting.
            Until(() => log.Contains($"FAILED_SCANNINGING_NOW {ab.DeviceId}"));
            lib.StopBleDeviceWatcher();

            Connect(ab);
            // Two toys of the same model are connected one after the other, and both must have
            // notifications on.
            Connect(sameModel);
            Assert.True(ab.NotificationsOn && sameModel.NotificationsOn);

            lib.ConnectToy(serviceless.DeviceId);
            // connect False is the expected answer for a toy whose service is missing.
            Until(() => log.Contains($"connect {serviceless.DeviceId} False"));
        }

        [Fact]
        public void CheckBLEEnableReportsAdapterAndRadio()
        {
            CheckBLEResultStatus Check()
            {
                var status = new ConcurrentQueue<CheckBLEResultStatus>();
                lib.CheckBLEEnable(status.Enqueue);
                Until(() => status.Count == 1);
                return status.Single();
            }

            try
            {
                Assert.Equal(CheckBLEResultStatus.BLE_ENABLE_OPEN, Check());
                // With the radio off and the adapter still supporting LE, the expected answer is
                // BLE_ENABLE_CLOSE.
                Radio.Radios[0].State = RadioState.Off;
                Assert.Equal(CheckBLEResultStatus.BLE_ENABLE_CLOSE, Check());
                BluetoothAdapter.Default = new BluetoothAdapter(false);
                Assert.Equal(CheckBLEResultStatus.BLE_DISABLE, Check());
                // A host with no adapter at all answers the same as one without LE support.
                BluetoothAdapter.Default = null;
                Assert.Equal(CheckBLEResultStatus.BLE_DISABLE, Check());
            }
            finally
            {
                // Radio.Radios and BluetoothAdapter.Default are static host state, so they are
                // restored even when an assertion fails.
                Radio.Radios[0].State = RadioState.On;
                BluetoothAdapter.Default = new BluetoothAdapter(true);
            }
        }

        [Fact]
        public void SendCommandsWritesEachCommandInOrder()
        {
            BluetoothLEDevice ab = Toy(1, "ab"), gu = Toy(2, "gu"), never = Toy(3, "cd"), sameModel = Toy(4, "ab");
            Scan(ab, gu, never, sameModel);
            Connect(ab);
            Connect(gu);
            Connect(sameModel);

            // Each command is one write, in order: VIBRATE 5 gives Vibrate:5; and PUMP 3 gives
            // Air:Level:3;.
            lib.SendCommands(ab.DeviceId, new[] { Command(BrilenorCommandType.VIBRATE, 5), Command(BrilenorCommandType.PUMP, 3) });
            Until(() => ab.Received.Length == 2);
            // POSITION and OSCILLATE are not in ab's supported list, yet the test expects them to
            // be written, as Depth:4; and Slap:1;.
            lib.SendCommands(ab.DeviceId, new[] { Command(BrilenorCommandType.POSITION, 4), Command(BrilenorCommandType.OSCILLATE, 1) });
            Until(() => ab.Received.Length == 4);
            // The same VIBRATE command is written as Slap:6; for the gush2 model, so the text
            // depends on the toy's type.
            lib.SendCommands(gu.DeviceId, new[] { Command(BrilenorCommandType.VIBRATE, 6) });
            Until(() => gu.Received.Length == 1);
            lib.SendCommands(sameModel.DeviceId, new[] { Command(BrilenorCommandType.ROTATE, 7) });
            Until(() => sameModel.Received.Length == 1);
            // never was scanned but not connected; no Until follows, and the final check expects
            // it to have received nothing.
            lib.SendCommands(never.DeviceId, new[] { Command(BrilenorCommandType.THRUSTRING, 2) });

            Assert.Equal(new[] { "Vibrate:5;", "Air:Level:3;", "Depth:4;", "Slap:1;" }, ab.ReceivedText);
            Assert.Equal(new[] { "Slap:6;" }, gu.ReceivedText);
            Assert.Equal(new[] { "Rotate:7;" }, sameModel.ReceivedText);
            Assert.Empty(never.Received);
        }

        static BrilenorCommand Command(BrilenorCommandType type, int value)
        {
            return new BrilenorCommand { commandType = type, value = value };
        }

        [Fact]
        public void SendCommandsToSolaceProClampsTheFrame()
        {
            var cd = Toy(1, "cd");
            ScanAndConnect(cd);

            // speedLevel above 100 and strokeLow below 0 are out of range; the asserts below show
            // both clamped.
            var command = new BrilenorSolaceProCommand { speedLevel = 150, strokeLow = -5, strokeHigh = 40 };
            lib.SendCommandsToSolacePro(cd.DeviceId, command);
            Until(() => cd.Received.Length == 1);
            lib.SendCommandsToSolacePro(cd.DeviceId, new BrilenorSolaceProCommand { speedLevel = 101, strokeLow = 20, strokeHigh = -1 });
            Until(() => cd.Received.Length == 2);

            // The frame is a fixed five-byte prefix, then speed, low and high as raw byte values,
            // then a closing byte: 150, -5, 40 is sent as 100, 0, 40, and 101, 20, -1 as 100, 20,
            // 0.
            Assert.Equal(new byte[] { 0x46, 0x4C, 0x56, 0x53, 0x3A, 100, 0, 40, 0x3B }, cd.Received[0]);
            Assert.Equal(new byte[] { 0x46, 0x4C, 0x56, 0x53, 0x3A, 100, 20, 0, 0x3B }, cd.Received[1]);
            // The clamped values are written back into the caller's command object.
            Assert.Equal((100, 0, 40), (command.speedLevel, command.strokeLow, command.strokeHigh));
        }

        [Fact]
        public void StopSendsZeroForEachSupportedCommand()
        {
            BluetoothLEDevice ab = Toy(1, "ab"), unknown = Toy(2, "xy");
            ScanAndConnect(ab, unknown);

            // ab's model supports VIBRATE and PUMP, so each Stop sends two zero-value writes, and
            // a second Stop sends them again.
            lib.Stop(ab.DeviceId);
            Until(() => ab.Received.Length == 2);
            lib.Stop(ab.DeviceId);
            Until(() => ab.Received.Length == 4);
            lib.SendCommands(unknown.DeviceId, new[] { Command(BrilenorCommandType.VIBRATE, 1) });
            Until(() => unknown.Received.Length == 1);
            // xy matches no table row: SendCommands still writes to it, but Stop is expected to
            // write nothing, so it keeps one write.
            lib.Stop(unknown.DeviceId);

            Assert.Equal(new[] { "Vibrate:0;", "Air:Level:0;", "Vibrate:0;", "Air:Level:0;" }, ab.ReceivedText);
            Assert.Single(unknown.Received);
        }

        [Fact]
        public void EventsAPISwitchesReportingOnAndOff()
        {
            BluetoothLEDevice ab = Toy(1, "ab"), cd = Toy(2, "cd");
            ScanAndConnect(ab, cd);

            lib.StartEventsAPI(ab.DeviceId);
            Until(() => ab.Received.Length == 2);
            lib.StopEventsAPI(ab.DeviceId);
            Until(() => ab.Received.Length == 4);
            // StopEventsAPI is accepted with no earlier start and still makes two writes.
            lib.StopEventsAPI(cd.DeviceId);
            Until(() => cd.Received.Length == 2);
            // On solacepro the second write depends on the mode: mode 1 gives SGM, the default
            // gives BM, and StopEventsAPI gives EM.
            lib.StartEventsAPI(cd.DeviceId, 1);
            lib.StartEventsAPI(cd.DeviceId);
            Until(() => cd.Received.Length == 6);

            Assert.Equal(new[] { "Notify:On;", "Gser:3;", "Notify:Off;", "Gser:0;" }, ab.ReceivedText);
            Assert.Equal(new[] { "Notify:Off;", "EM", "Notify:On;", "SGM", "Notify:On;", "BM" }, cd.ReceivedText);
        }

        [Fact]
        public void ReportsBecomeEvents()
        {
            var ab = Toy(1, "ab");
            ScanAndConnect(ab);

            // Type 2 has no name in BrilenorDataReportingEventType, so the logged type prints as
            // the number 2.
            ab.SendReport("Evt:2:1:37;");
            // Expected as SHAKE with hardwareType -1 and value 20; H:10:50 is expected as
            // STROKE_SPEED_POSITION 10 50.
            ab.SendReport("Gser:4:0;");
            ab.SendReport("H:10:50");

            var id = ab.DeviceId;
            Until(() => log.Count(l => l.StartsWith("report")) == 3);
            Assert.Equal(new[] { $"report {id} 2 1 37", $"report {id} SHAKE -1 20", $"report {id} STROKE_SPEED_POSITION 10 50" }, log.Where(l => l.StartsWith("report")));
        }

        [Fact]
        public void DisConnectToyStopsReports()
        {
            var ab = Toy(1, "ab");
            ScanAndConnect(ab);

            lib.DisConnectToy(ab.DeviceId);
            Until(() => log.Contains($"connect {ab.DeviceId} False"));
            // Disconnecting turns the toy's notifications off, so the report below reaches no
            // handler.
            Assert.False(ab.NotificationsOn);
            ab.SendReport("H:10:50");
            Assert.DoesNotContain(log, l => l.StartsWith("report"));

            Connect(ab);
            ab.SendReport("H:10:50");
            // No Until here: the report must be in the log by the time SendReport returns.
            Assert.Single(log, l => l.StartsWith("report"));
        }

        [Fact]
        public void DroppedLinkDisconnectsUntilConnectedAgain()
        {
            var ab = Toy(1, "ab");
            ScanAndConnect(ab);
            lib.SendCommands(ab.DeviceId, new[] { Command(BrilenorCommandType.VIBRATE, 1) });
            Until(() => ab.Received.Length == 1);

            ab.DropLink();
            Until(() => log.Contains($"connect {ab.DeviceId} False"));
            // The library is disconnected here, and the check right after expects no new write.
            lib.SendCommands(ab.DeviceId, new[] { Command(BrilenorCommandType.VIBRATE, 2) });
            Assert.Single(ab.Received);

            Connect(ab);
            lib.SendCommands(ab.DeviceId, new[] { Command(BrilenorCommandType.VIBRATE, 3) });
            Until(() => ab.Received.Length == 2);
            Assert.Equal("Vibrate:3;", ab.ReceivedText[1]);
        }
    }
}
