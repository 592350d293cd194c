using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using GarvaTor;
using Windows.Devices.Bluetooth;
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
        const string Table = "name,models,type\n\"header\"\n"
            + "1,x,\"[\"\"ab\"\",\"\"ac\"\"]\",y,plain,Plain,\"{\"\"v\"\":true,\"\"p\"\":true,\"\"r\"\":false}\"\n"
            + "x,[\"cd\"],solacepro,Solace,{\"t\":true}\n";

        readonly RalbeVel lib = new RalbeVel();
        readonly ConcurrentQueue<BrilenorToy> added = new ConcurrentQueue<BrilenorToy>();
        readonly ConcurrentQueue<string> log = new ConcurrentQueue<string>();

        public RalbeVelTests()
        {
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
            return new Guid(string.Concat(symbol.Select(c => ((int)c).ToString("x2"))) + part + "-0000-0000-bbd5-a6920e4c5653");
        }

        static void Until(Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, 5000), "timed out");
        }

        InitSupportCommandStatus InitSupport(string table)
        {
            var status = new ConcurrentQueue<InitSupportCommandStatus>();
            lib.InitSupport(table, status.Enqueue);
            return status.Single();
        }

        [Fact]
        public void ScanFindsToyWithCommandsFromTable()
        {
            Assert.Equal(InitSupportCommandStatus.SUCCESS, InitSupport(Table));
            var toy = Toy(0xA1B2C3D4E5F6, "ac");
            BluetoothLEDevice.InRange.Add(toy);

            lib.StartBleDeviceWatcher();
            Until(() => added.Count == 1);

            Assert.Equal("plain", added.Single().type);
            Assert.Equal(new[] { BrilenorCommandType.VIBRATE, BrilenorCommandType.PUMP }, lib.GetSupportedCommandsById(toy.DeviceId));
        }
    }
}
