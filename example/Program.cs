/*
 * Example program: plays the library's caller, printing each IMFTSensorBTLEDelegate callback on a line,
 * and the sensor, which it puts in range through the stand-in under stubs/:
 *   dotnet run --project example -- NAME BATTERY_LEVEL [PACKET_HEX ...]
 */
using System;
using System.Linq;
using System.Threading;
using libBTLESensor;
using libBTLESensor.Windows81;
using Windows.Devices.Bluetooth;

namespace example
{
    /// <summary>
    /// Acts as the library's delegate: each callback prints one line, and two of the callbacks
    /// release the events Main waits on.
    /// </summary>
    internal sealed class Program : IMFTSensorBTLEDelegate
    {
        private static readonly Guid DataService = new Guid("a86b7954-7829-11e4-b116-123b93f75cba");
        private static readonly Guid DataCharV2 = new Guid("a86b7955-7829-11e4-b116-123b93f75cba");
        /// <summary>
        /// The standard Bluetooth Battery Service and Battery Level characteristic, written in the
        /// Bluetooth base UUID.
        /// </summary>
        private static readonly Guid BatteryService = new Guid("0000180F-0000-1000-8000-00805f9b34fb");
        private static readonly Guid BatteryLevel = new Guid("00002a19-0000-1000-8000-00805f9b34fb");

        /// <summary>
        /// Set by the first battery report, which Main takes as the sign that the connection is up;
        /// mClosed is set by the closing log.
        /// </summary>
        private readonly ManualResetEventSlim mConnected = new ManualResetEventSlim();
        private readonly ManualResetEventSlim mClosed = new ManualResetEventSlim();

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: NAME BATTERY_LEVEL [PACKET_HEX ...]");
                return 2;
            }
            // The data characteristic starts with an empty value, and the battery level is one
            // byte, so byte.Parse throws for anything outside 0 to 255.
            var sensor = new SimulatedSensor(args[0])
                .AddCharacteristic(DataService, DataCharV2)
                .AddCharacteristic(BatteryService, BatteryLevel, byte.Parse(args[1]));
            sensor.PutInRange();

            var program = new Program();
            var library = new LANTELINSensorBTLE(program);
            if (!library.Open())
            {
                Console.WriteLine("open failed: no sensor to connect");
                return 1;
            }
            // Waits with no timeout, so the program hangs if no battery level is ever reported.
            program.mConnected.Wait();
            foreach (string packet in args.Skip(2))
            {
                // Each argument is the hex of one notified packet, such as "0100020003" for the
                // bytes 1, 0, 2, 0, 3; an odd number of digits throws.
                sensor.Notify(DataCharV2, Convert.FromHexString(packet));
            }
            library.Close();
            program.mClosed.Wait();
            return 0;
        }

        public void BTLESetDeviceInfo(int vendorId, int deviceId, int version)
        {
            Console.WriteLine($"device info: vendor {vendorId}, device {deviceId}, version {version}");
        }

        public bool BTLEShouldConnect()
        {
            Console.WriteLine("should connect: yes");
            return true;
        }

        public void BTLEData(int x, int y, int z)
        {
            Console.WriteLine($"data: x {x}, y {y}, z {z}");
        }

        public void BTLEBatteryLevel(int level)
        {
            Console.WriteLine($"battery: {level}%");
            mConnected.Set();
        }

        public void BTLESetState(int state, string msg)
        {
            Console.WriteLine($"state: {state} {msg}");
        }

        public void BTLELog(int level, string msg)
        {
            Console.WriteLine($"log {level}: {msg}");
            // Matches the exact message, so a reworded closing log would leave Main blocked on
            // mClosed.
            if (msg == "closing sensor")
            {
                mClosed.Set();
            }
        }
    }
}
