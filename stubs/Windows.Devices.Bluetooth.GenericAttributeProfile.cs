// Stand-in for the Windows Runtime Bluetooth LE API (Windows.Devices.Bluetooth.GenericAttributeProfile),
// so that GarvaTor builds and runs where there is no Windows. The Windows SDK replaces it on Windows.
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable }

    public enum GattSessionStatus { Closed, Active }

    public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify }

    public class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services)
        {
            Services = services;
        }

        /// <summary>
        /// Status is fixed at Success in this stub, while Windows can report Unreachable and other
        /// failures when the services cannot be read.
        /// </summary>
        public GattCommunicationStatus Status { get; } = GattCommunicationStatus.Success;

        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status { get; }

        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public class GattSessionStatusChangedEventArgs
    {
        internal GattSessionStatusChangedEventArgs(GattSessionStatus status)
        {
            Status = status;
        }

        public GattSessionStatus Status { get; }
    }

    public class GattSession
    {
        internal GattSession(string deviceId)
        {
            DeviceId = new BluetoothDeviceId(deviceId);
        }

        public BluetoothDeviceId DeviceId { get; }

        internal bool Closed { get; private set; }

        public event TypedEventHandler<GattSession, GattSessionStatusChangedEventArgs> SessionStatusChanged;

        internal void Close()
        {
            Closed = true;
            if (SessionStatusChanged != null)
                SessionStatusChanged(this, new GattSessionStatusChangedEventArgs(GattSessionStatus.Closed));
        }
    }

    public class GattDeviceService
    {
        internal readonly BluetoothLEDevice Device;
        internal readonly GattCharacteristic[] Characteristics;

        internal GattDeviceService(BluetoothLEDevice device, Guid[] characteristicUuids)
        {
            Device = device;
            Session = new GattSession(device.DeviceId);
            Characteristics = characteristicUuids.Select(uuid => new GattCharacteristic(this, uuid)).ToArray();
        }

        public GattSession Session { get; }

        /// <summary>
        /// The cache mode is ignored here; in Windows, Cached may answer from the system's cache
        /// while Uncached asks the device.
        /// </summary>
        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode)
        {
            if (Session.Closed)
                return new AsyncOperation<GattCharacteristicsResult>(new GattCharacteristicsResult(GattCommunicationStatus.Unreachable, new GattCharacteristic[0]));
            return new AsyncOperation<GattCharacteristicsResult>(new GattCharacteristicsResult(GattCommunicationStatus.Success, Characteristics.Where(c => c.Uuid == characteristicUuid).ToArray()));
        }
    }

    public class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer characteristicValue)
        {
            CharacteristicValue = characteristicValue;
        }

        public IBuffer CharacteristicValue { get; }
    }

    public class GattCharacteristic
    {
        internal readonly Guid Uuid;

        internal GattCharacteristic(GattDeviceService service, Guid uuid)
        {
            Service = service;
            Uuid = uuid;
        }

        public GattDeviceService Service { get; }

        public string UserDescription
        {
            // Always empty in this stub; Windows reads it from the characteristic's user
            // description descriptor.
            get { return ""; }
        }

        internal bool Notifying { get; private set; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            if (Service.Session.Closed)
                return new AsyncOperation<GattCommunicationStatus>(GattCommunicationStatus.Unreachable);
            Service.Device.Record(((Storage.Streams.Buffer)value).Bytes);
            return new AsyncOperation<GattCommunicationStatus>(GattCommunicationStatus.Success);
        }

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            if (Service.Session.Closed)
                return new AsyncOperation<GattCommunicationStatus>(GattCommunicationStatus.Unreachable);
            Notifying = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify;
            return new AsyncOperation<GattCommunicationStatus>(GattCommunicationStatus.Success);
        }

        internal void Notify(IBuffer value)
        {
            if (ValueChanged != null)
                ValueChanged(this, new GattValueChangedEventArgs(value));
        }
    }
}
