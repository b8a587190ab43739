/*
 * Stand-in for the Windows Runtime's Bluetooth GATT API (Windows.Devices.Bluetooth.GenericAttributeProfile),
 * which can't be had here: services and characteristics of the simulated sensors in SimulatedSensor.cs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable,
    }

    /// <summary>
    /// Only Notify exists here and its value is 0, unlike the Windows Runtime enum, which also has
    /// None and Indicate, with Notify as 1.
    /// </summary>
    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        Notify,
    }

    public sealed class GattDeviceService : IDisposable
    {
        private readonly List<GattCharacteristic> mCharacteristics;

        internal GattDeviceService(SimulatedSensor sensor, Guid uuid, IEnumerable<Guid> characteristics)
        {
            Sensor = sensor;
            Uuid = uuid;
            mCharacteristics = characteristics.Select(c => new GattCharacteristic(this, c)).ToList();
        }

        internal SimulatedSensor Sensor { get; }

        internal Guid Uuid { get; }

        public static string GetDeviceSelectorFromUuid(Guid serviceUuid)
        {
            // The selector here is a plain prefix followed by the service Guid, unlike the Windows
            // Runtime, which returns an Advanced Query Syntax string.
            return "GattService:" + serviceUuid;
        }

        /// <summary>
        /// Opens the service that the id names, or answers null when its sensor is out of range.
        /// </summary>
        public static Task<GattDeviceService> FromIdAsync(string deviceId)
        {
            return Task.FromResult(SimulatedSensor.Open(deviceId));
        }

        public IReadOnlyList<GattCharacteristic> GetCharacteristics(Guid characteristicUuid)
        {
            return mCharacteristics.Where(c => c.Uuid == characteristicUuid).ToList();
        }

        public void Dispose()
        {
            Sensor.Closed(this);
        }
    }

    public sealed class GattCharacteristic
    {
        private readonly GattDeviceService mService;
        private volatile bool mNotifying;

        internal GattCharacteristic(GattDeviceService service, Guid uuid)
        {
            mService = service;
            Uuid = uuid;
        }

        internal Guid Uuid { get; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue value)
        {
            if (!mService.Sensor.InRange)
            {
                return Task.FromResult(GattCommunicationStatus.Unreachable);
            }
            mNotifying = value == GattClientCharacteristicConfigurationDescriptorValue.Notify;
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        /// <summary>
        /// The result holds no value when the sensor is out of range.
        /// </summary>
        public Task<GattReadResult> ReadValueAsync()
        {
            IBuffer value = mService.Sensor.InRange ? new ByteBuffer(mService.Sensor.Read(mService.Uuid, Uuid)) : null;
            return Task.FromResult(new GattReadResult(value));
        }

        internal void RaiseValueChanged(byte[] value)
        {
            if (mNotifying && mService.Sensor.InRange)
            {
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(value)));
            }
        }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value)
        {
            CharacteristicValue = value;
        }

        public IBuffer CharacteristicValue { get; }
    }

    public sealed class GattReadResult
    {
        internal GattReadResult(IBuffer value)
        {
            Value = value;
        }

        public IBuffer Value { get; }
    }
}
