// Stand-in for the Windows Runtime Bluetooth LE API (Windows.Devices.Bluetooth.Advertisement), so
// that GarvaTor builds and runs where there is no Windows. The Windows SDK replaces it on Windows.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode { Passive, Active }

    public class BluetoothLEAdvertisement
    {
        internal BluetoothLEAdvertisement(IList<Guid> serviceUuids)
        {
            ServiceUuids = serviceUuids;
        }

        public IList<Guid> ServiceUuids { get; }
    }

    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(BluetoothLEDevice device)
        {
            BluetoothAddress = device.BluetoothAddress;
            Advertisement = new BluetoothLEAdvertisement(device.AdvertisedUuids);
        }

        public ulong BluetoothAddress { get; }

        public BluetoothLEAdvertisement Advertisement { get; }
    }

    public class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
    }

    /// <summary>
    /// Once started, hears one advertisement from each toy in range, on a worker thread and a
    /// moment after Start has returned, as a radio does; nothing more after Stop.
    /// </summary>
    public class BluetoothLEAdvertisementWatcher
    {
        volatile bool started;

        public BluetoothLEScanningMode ScanningMode { get; set; }

        public BluetoothSignalStrengthFilter SignalStrengthFilter { get; } = new BluetoothSignalStrengthFilter();

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> Stopped;

        public void Start()
        {
            started = true;
            var toys = BluetoothLEDevice.InRange.ToArray();
            Task.Run(async () =>
            {
                await Task.Delay(10);
                foreach (var toy in toys)
                {
                    if (started && Received != null)
                        Received(this, new BluetoothLEAdvertisementReceivedEventArgs(toy));
                }
            });
        }

        public void Stop()
        {
            started = false;
            if (Stopped != null)
                Stopped(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs());
        }
    }
}
