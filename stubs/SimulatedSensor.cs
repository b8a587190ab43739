/*
 * Stand-in for a Bluetooth Low Energy sensor in range of Windows' Bluetooth radio, which can't be had
 * here. A caller puts a simulated sensor in range with its advertised name and its GATT services, each
 * with its characteristics and their values, has it notify new values, and takes it out of range.
 * The stand-in's Windows.* types find, open and read these sensors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;

namespace Windows.Devices.Bluetooth
{
    public sealed class SimulatedSensor
    {
        // The radio is shared: every sensor in range, guarded by this list's lock.
        private static readonly List<SimulatedSensor> sInRange = new List<SimulatedSensor>();
        private static int sCount;

        private readonly string mAddress;
        private readonly Dictionary<Guid, Dictionary<Guid, byte[]>> mServices = new Dictionary<Guid, Dictionary<Guid, byte[]>>();
        private readonly List<GattDeviceService> mOpenServices = new List<GattDeviceService>();

        public SimulatedSensor(string name)
        {
            Name = name;
            mAddress = "LE" + Interlocked.Increment(ref sCount);
        }

        public string Name { get; }

        internal bool InRange
        {
            get { lock (sInRange) { return sInRange.Contains(this); } }
        }

        /// <summary>
        /// True while a service opened from this sensor is not disposed.
        /// </summary>
        public bool IsConnected
        {
            get { lock (sInRange) { return mOpenServices.Count > 0; } }
        }

        /// <summary>
        /// Adds a characteristic with its value to a service of this sensor, adding the service if it is new.
        /// </summary>
        public SimulatedSensor AddCharacteristic(Guid service, Guid characteristic, params byte[] value)
        {
            lock (sInRange)
            {
                if (!mServices.TryGetValue(service, out var characteristics))
                {
                    mServices[service] = characteristics = new Dictionary<Guid, byte[]>();
                }
                characteristics[characteristic] = value;
            }
            return this;
        }

        public void PutInRange()
        {
            lock (sInRange)
            {
                if (!sInRange.Contains(this))
                {
                    sInRange.Add(this);
                }
            }
        }

        public void TakeOutOfRange()
        {
            lock (sInRange)
            {
                sInRange.Remove(this);
            }
        }

        /// <summary>
        /// Sets the characteristic's new value and sends it to every open service's characteristic
        /// whose notifications were enabled.
        /// </summary>
        public void Notify(Guid characteristic, params byte[] value)
        {
            List<GattCharacteristic> notified;
            lock (sInRange)
            {
                foreach (var characteristics in mServices.Values.Where(c => c.ContainsKey(characteristic)))
                {
                    characteristics[characteristic] = value;
                }
                notified = mOpenServices.SelectMany(s => s.GetCharacteristics(characteristic)).ToList();
            }
            foreach (var gattCharacteristic in notified)
            {
                gattCharacteristic.RaiseValueChanged(value);
            }
        }

        internal static IReadOnlyList<DeviceInformation> FindAll(Guid service)
        {
            lock (sInRange)
            {
                return sInRange.Where(s => s.mServices.ContainsKey(service))
                    .Select(s => new DeviceInformation(s.mAddress + "#" + service, s.Name)).ToList();
            }
        }

        /// <summary>
        /// Opens the service named by an id that FindAll made, while its sensor is in range.
        /// </summary>
        internal static GattDeviceService Open(string id)
        {
            string[] parts = id.Split('#');
            lock (sInRange)
            {
                SimulatedSensor sensor = sInRange.FirstOrDefault(s => s.mAddress == parts[0]);
                Guid uuid = Guid.Parse(parts[1]);
                if (sensor == null || !sensor.mServices.TryGetValue(uuid, out var characteristics))
                {
                    return null;
                }
                var service = new GattDeviceService(sensor, uuid, characteristics.Keys);
                sensor.mOpenServices.Add(service);
                return service;
            }
        }

        internal byte[] Read(Guid service, Guid characteristic)
        {
            lock (sInRange)
            {
                return mServices[service][characteristic];
            }
        }

        internal void Closed(GattDeviceService service)
        {
            lock (sInRange)
            {
                mOpenServices.Remove(service);
            }
        }
    }
}
