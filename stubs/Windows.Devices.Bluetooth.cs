// Stand-in for the Windows Runtime Bluetooth LE API (Windows.Devices.Bluetooth), so that GarvaTor
// builds and runs where there is no Windows. The Windows SDK replaces it on Windows. Beside the
// API's own members, a caller playing the host sets the adapter and puts toys in range
// (BluetoothLEDevice.InRange), reads what a toy received, sends its reports and drops its link.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode { Cached, Uncached }

    public class BluetoothDeviceId
    {
        internal BluetoothDeviceId(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public class BluetoothSignalStrengthFilter
    {
        public short? InRangeThresholdInDBm { get; set; }

        public short? OutOfRangeThresholdInDBm { get; set; }
    }

    public class BluetoothAdapter
    {
        /// <summary>
        /// The PC's adapter, which GetDefaultAsync answers: one with LE support until a caller
        /// playing the host sets another, or null for none.
        /// </summary>
        public static BluetoothAdapter Default = new BluetoothAdapter(true);

        public BluetoothAdapter(bool isLowEnergySupported)
        {
            IsLowEnergySupported = isLowEnergySupported;
        }

        public bool IsLowEnergySupported { get; }

        public static IAsyncOperation<BluetoothAdapter> GetDefaultAsync()
        {
            return new AsyncOperation<BluetoothAdapter>(Default);
        }
    }

    /// <summary>
    /// A toy in range: its address and name, the service uuids it advertises, and the one GATT
    /// service it really has with that service's characteristics.
    /// </summary>
    public class BluetoothLEDevice
    {
        /// <summary>
        /// The toys in range. The watcher advertises these, and every lookup answers from them.
        /// </summary>
        public static readonly List<BluetoothLEDevice> InRange = new List<BluetoothLEDevice>();

        readonly Guid serviceUuid;
        readonly Guid[] characteristicUuids;
        readonly List<byte[]> received = new List<byte[]>();
        GattDeviceService service;

        public BluetoothLEDevice(ulong bluetoothAddress, string name, Guid[] advertisedUuids, Guid serviceUuid, params Guid[] characteristicUuids)
        {
            BluetoothAddress = bluetoothAddress;
            Name = name;
            AdvertisedUuids = advertisedUuids;
            this.serviceUuid = serviceUuid;
            this.characteristicUuids = characteristicUuids;
        }

        public ulong BluetoothAddress { get; }

        public string Name { get; }

        public string DeviceId
        {
            get { return "BluetoothLE#" + BluetoothAddress.ToString("x12"); }
        }

        public IList<Guid> AdvertisedUuids { get; }

        /// <summary>
        /// Every write the toy received, as bytes, in order.
        /// </summary>
        public byte[][] Received
        {
            get { lock (received) return received.ToArray(); }
        }

        /// <summary>
        /// Every write the toy received, each read as UTF-8 text.
        /// </summary>
        public string[] ReceivedText
        {
            get { return Received.Select(b => Encoding.UTF8.GetString(b)).ToArray(); }
        }

        public bool NotificationsOn
        {
            get { return NotifyingCharacteristic() != null; }
        }

        /// <summary>
        /// The toy sends a report, which arrives only while its notifications are on.
        /// </summary>
        public void SendReport(string text)
        {
            var characteristic = NotifyingCharacteristic();
            if (characteristic != null)
                characteristic.Notify(new Storage.Streams.Buffer(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// The link drops: the session closes, the old characteristics answer a failure status, and
        /// asking for the services again opens a new session.
        /// </summary>
        public void DropLink()
        {
            var closed = service;
            service = null;
            if (closed != null)
                closed.Session.Close();
        }

        internal void Record(byte[] bytes)
        {
            lock (received) received.Add(bytes);
        }

        GattCharacteristic NotifyingCharacteristic()
        {
            var current = service;
            return current == null ? null : current.Characteristics.FirstOrDefault(c => c.Notifying);
        }

        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            return new AsyncOperation<BluetoothLEDevice>(InRange.Find(d => d.BluetoothAddress == bluetoothAddress));
        }

        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            return new AsyncOperation<BluetoothLEDevice>(InRange.Find(d => d.DeviceId == deviceId));
        }

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode)
        {
            var services = new List<GattDeviceService>();
            if (serviceUuid == this.serviceUuid)
            {
                if (service == null)
                    service = new GattDeviceService(this, characteristicUuids);
                services.Add(service);
            }
            return new AsyncOperation<GattDeviceServicesResult>(new GattDeviceServicesResult(services));
        }
    }
}
