/*
 * Stand-in for the Windows Runtime's Windows.Devices.Enumeration, which can't be had here: finds the
 * simulated sensors in range that expose the GATT service named in a selector.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        internal DeviceInformation(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }

        /// <summary>
        /// The selector is the one GattDeviceService.GetDeviceSelectorFromUuid makes.
        /// </summary>
        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string selector)
        {
            Guid service = Guid.Parse(selector.Substring(selector.IndexOf(':') + 1));
            return Task.FromResult(SimulatedSensor.FindAll(service));
        }
    }
}
