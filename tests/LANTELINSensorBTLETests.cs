using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using libBTLESensor.Windows81;
using Windows.Devices.Bluetooth;
using Xunit;

// The stand-in's radio is shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace libBTLESensor.Tests
{
    /// <summary>
    /// Records each callback as a line, for example "state 6 " or "data 1 2 3".
    /// </summary>
    internal sealed class RecordingDelegate : IMFTSensorBTLEDelegate
    {
        /// <summary>
        /// Calls and Add both lock this list, so a snapshot taken by the test never sees it while a
        /// callback is adding.
        /// </summary>
        private readonly List<string> mCalls = new List<string>();

        /// <summary>
        /// BTLEShouldConnect answers with Connect unless ConnectError is set, in which case it
        /// throws that error instead.
        /// </summary>
        public bool Connect = true;
        public Exception ConnectError;

        public string[] Calls
        {
            get { lock (mCalls) { return mCalls.ToArray(); } }
        }

        public void BTLESetDeviceInfo(int vendorId, int deviceId, int version) => Add($"info {vendorId} {deviceId} {version}");
        public bool BTLEShouldConnect() => ConnectError == null ? Connect : throw ConnectError;
        public void BTLEData(int x, int y, int z) => Add($"data {x} {y} {z}");
        public void BTLEBatteryLevel(int level) => Add($"battery {level}");
        /// <summary>
        /// With an empty message the line keeps a trailing space, as in "state 4 ".
        /// </summary>
        public void BTLESetState(int state, string msg) => Add($"state {state} {msg}");
        /// <summary>
        /// The level is dropped, so tests match on the message alone.
        /// </summary>
        public void BTLELog(int level, string msg) => Add($"log {msg}");

        public void WaitFor(string prefix)
        {
            // Polls the snapshot for up to ten seconds and fails with "no " plus the prefix.
            Assert.True(SpinWait.SpinUntil(() => Calls.Any(c => c.StartsWith(prefix)), 10000), "no " + prefix);
        }

        public string[] Starting(string prefix) => Calls.Where(c => c.StartsWith(prefix)).ToArray();

        private void Add(string call)
        {
            lock (mCalls) { mCalls.Add(call); }
        }
    }

    public sealed class LANTELINSensorBTLETests : IDisposable
    {
        private static readonly Guid DataService = new Guid("a86b7954-7829-11e4-b116-123b93f75cba");
        private static readonly Guid DataCharV1 = new Guid("a86b7954-7829-11e4-b116-223b93f75cba");
        private static readonly Guid DataCharV2 = new Guid("a86b7955-7829-11e4-b116-123b93f75cba");
        private static readonly Guid BatteryService = new Guid("0000180F-0000-1000-8000-00805f9b34fb");
        private static readonly Guid BatteryLevel = new Guid("00002a19-0000-1000-8000-00805f9b34fb");

        private readonly RecordingDelegate mDelegate = new RecordingDelegate();
        private readonly List<SimulatedSensor> mSensors = new List<SimulatedSensor>();
        private LANTELINSensorBTLE mSensor;

        public void Dispose()
        {
            mSensor?.Close();
            // The list of sensors in range is static, so sensors left in range would be found by
            // the next test.
            mSensors.ForEach(s => s.TakeOutOfRange());
        }

        /// <summary>
        /// The battery level starts at 80, the value Connect waits for.
        /// </summary>
        private SimulatedSensor PutInRange(string name, bool battery = true, Guid? dataChar = null)
        {
            var sensor = new SimulatedSensor(name).AddCharacteristic(DataService, dataChar ?? DataCharV2);
            if (battery)
            {
                sensor.AddCharacteristic(BatteryService, BatteryLevel, 80);
            }
            sensor.PutInRange();
            mSensors.Add(sensor);
            return sensor;
        }

        private void Open(bool expected)
        {
            mSensor = new LANTELINSensorBTLE(mDelegate);
            Assert.Equal(expected, mSensor.Open());
        }

        private SimulatedSensor Connect(string name = "LANTELIN Sensor", Guid? dataChar = null)
        {
            var sensor = PutInRange(name, dataChar: dataChar);
            Open(true);
            mDelegate.WaitFor("battery 80");
            return sensor;
        }

        [Theory]
        [InlineData("LANTELIN Sensor", "info 0 1 1")]
        [InlineData("LANTELIN S3b", "info 3 11 2")]
        public void OpenConnectsToASensorByItsName(string name, string deviceInfo)
        {
            Connect(name);
            Assert.Equal(deviceInfo, mDelegate.Starting("info ")[0]);
            // A successful connection reports state 4, then state 6, both with empty messages.
            Assert.Equal(new[] { "state 4 ", "state 6 " }, mDelegate.Starting("state "));
            Assert.NotNull(mSensor.GetIdentifier());
        }

        /// <summary>
        /// The first three names are not accepted, and the last is one the delegate declines;
        /// either way Open returns false after a single state 5.
        /// </summary>
        [Theory]
        [InlineData("Other Sensor", true)]
        [InlineData("LANTELIN S:1", true)]
        [InlineData("LANTELIN S123", true)]
        [InlineData("LANTELIN Sensor", false)]
        public void OpenFailsWithoutASensorToConnect(string name, bool shouldConnect)
        {
            PutInRange(name);
            mDelegate.Connect = shouldConnect;
            Open(false);
            Assert.Equal(new[] { "state 5 " }, mDelegate.Starting("state "));
        }

        [Fact]
        public void OpenLogsWhyFindingTheSensorFailed()
        {
            PutInRange("LANTELIN Sensor");
            mDelegate.ConnectError = new InvalidOperationException("host not ready");
            Open(false);
            Assert.Contains("log host not ready", mDelegate.Calls);
            Assert.Equal(new[] { "state 5 " }, mDelegate.Starting("state "));
        }

        [Fact]
        public void NotifiedPacketsReachBTLEDataAsSignedAxes()
        {
            var sensor = Connect();
            // Axes are little-endian 16-bit signed values: 0x34, 0x12 gives 4660; 0xCD, 0xAB gives
            // 0xABCD, or -21555; and 0xFF, 0xFF gives -1. The seventh byte is ignored, while the
            // second, five-byte packet gives no data line.
            sensor.Notify(DataCharV2, 0x34, 0x12, 0xCD, 0xAB, 0xFF, 0xFF, 0x99);
            sensor.Notify(DataCharV2, 1, 0, 2, 0, 3);
            Assert.Equal(new[] { "data 4660 -21555 -1" }, mDelegate.Starting("data "));
        }

        [Fact]
        public void NotifiedBatteryLevelReachesBTLEBatteryLevel()
        {
            var sensor = Connect();
            sensor.Notify(BatteryLevel, 42);
            Assert.Equal(new[] { "battery 80", "battery 42" }, mDelegate.Starting("battery "));
        }

        [Fact]
        public void DisposeClosesTheServicesAndSilencesTheSensor()
        {
            var sensor = Connect();
            // After Dispose, neither kind of notification may add a callback, so the count taken
            // before them must not change.
            mSensor.Dispose();
            mDelegate.WaitFor("log closing sensor");
            // IsConnected turns false once every opened service of the sensor has been disposed.
            Assert.True(SpinWait.SpinUntil(() => !sensor.IsConnected, 5000));
            int calls = mDelegate.Calls.Length;
            sensor.Notify(DataCharV2, 1, 0, 2, 0, 3, 0);
            sensor.Notify(BatteryLevel, 42);
            Assert.Equal(calls, mDelegate.Calls.Length);
        }

        [Fact]
        public void OpenRetriesWhileTheBatteryServiceIsMissing()
        {
            // Without a battery service the library reports state 1 and keeps trying; adding the
            // characteristic to the sensor while it is in range lets a later try reach state 4 and
            // then 6.
            var sensor = PutInRange("LANTELIN Sensor", battery: false);
            Open(true);
            mDelegate.WaitFor("state 1 the device is not ready!");
            sensor.AddCharacteristic(BatteryService, BatteryLevel, 80);
            mDelegate.WaitFor("battery 80");
            Assert.Equal(new[] { "state 4 ", "state 1 the device is not ready!", "state 4 ", "state 6 " },
                mDelegate.Starting("state "));
        }

        [Fact]
        public void CloseWhileRetryingEndsTheOpenTaskThenCloses()
        {
            var sensor = PutInRange("LANTELIN Sensor", battery: false);
            Open(true);
            mDelegate.WaitFor("state 1 ");
            mSensor.Close();
            mDelegate.WaitFor("log closing sensor");
            Assert.True(SpinWait.SpinUntil(() => !sensor.IsConnected, 5000));
            var logs = mDelegate.Starting("log ").ToList();
            // The open task's exit must be logged before the sensor's closing log.
            Assert.True(logs.FindIndex(l => l.StartsWith("log exit open thread")) < logs.IndexOf("log closing sensor"));
            // No state 6 appears, because the connection never completed.
            Assert.Equal(new[] { "state 4 ", "state 1 the device is not ready!" }, mDelegate.Starting("state "));
        }

        [Fact]
        public void OpenUsesTheV1DataCharacteristicWithoutV2()
        {
            // The sensor offers only the V1 data characteristic, and its six-byte packet 1, 0, 2,
            // 0, 3, 0 gives axes 1, 2 and 3.
            var sensor = Connect(dataChar: DataCharV1);
            sensor.Notify(DataCharV1, 1, 0, 2, 0, 3, 0);
            Assert.Equal(new[] { "data 1 2 3" }, mDelegate.Starting("data "));
        }
    }
}
