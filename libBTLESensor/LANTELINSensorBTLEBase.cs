/*
 * Sits between a platform-specific Bluetooth Low Energy sensor implementation and the host's
 * IMFTSensorBTLEDelegate, turning raw characteristic bytes, state codes and log text into delegate
 * calls. Subclasses implement Open and Close and then call the protected helpers as data arrives.
 * Accelerometer packets are decoded into three signed axes and battery packets into one byte. The
 * advertised name is parsed into vendor, device and protocol version. The volatile mCloseRequested
 * flag is shared with the subclass and silences data, battery and state callbacks once a close has
 * begun, while log calls always go through.
 */
using System;

namespace libBTLESensor
{
    /// <summary>
    /// Base class for LANTELINSensor BTLE access
    /// </summary>
    public abstract class LANTELINSensorBTLEBase : IDisposable
    {
        /// <summary>
        /// Integer codes passed unchanged to BTLESetState, so the host must interpret the same
        /// numbering.
        /// </summary>
        protected const int SENSOR_STATE_CLOSED = 0;
        protected const int SENSOR_STATE_ERROR = 1;
        protected const int SENSOR_STATE_NOT_SUPPORTED = 2;
        protected const int SENSOR_STATE_SCANNING = 3;
        protected const int SENSOR_STATE_FOUND = 4;
        protected const int SENSOR_STATE_NOT_FOUND = 5;
        protected const int SENSOR_STATE_CONNECTED = 6;
        protected const int SENSOR_STATE_DISCONNECTED = 7;

        // ------------------------------------------------------------------ 
        // Members

        IMFTSensorBTLEDelegate mDelegate;

        /// <summary>
        /// Volatile because the subclass's open task and the caller of Close may run on different
        /// threads.
        /// </summary>
        protected volatile bool mOpenTaskRunning;
        /// <summary>
        /// Once set, SetBTLEData, SetBatteryLevel and SetState stop forwarding to the delegate.
        /// </summary>
        protected volatile bool mCloseRequested;
        protected string mIdentifier;

        // data characteristic of the device.
        protected static readonly Guid LANTELIN_DATA_SERVICE = new Guid("a86b7954-7829-11e4-b116-123b93f75cba");
        protected static readonly Guid LANTELIN_DATA_CHAR = new Guid("a86b7954-7829-11e4-b116-223b93f75cba");
        protected static readonly Guid LANTELIN_DATA_CHAR_V2 = new Guid("a86b7955-7829-11e4-b116-123b93f75cba");

        // battery level characteristic of the device
        protected static readonly Guid BATTERY_SERVICE = new Guid("0000180F-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// The battery pair is the standard Bluetooth SIG Battery Service (0x180F) and Battery
        /// Level characteristic (0x2A19), written in full 128-bit base-UUID form.
        /// </summary>
        protected static readonly Guid BATTERY_LEVEL_CHAR = new Guid("00002a19-0000-1000-8000-00805f9b34fb");

        /// <summary>
        /// Initializes a new instance of the <see cref="libBTLESensor.LANTELINSensorBTLEBase"/> class.
        /// </summary>
        /// <param name="bleDelegate">Delegate for API callbacks.</param>
        public LANTELINSensorBTLEBase(IMFTSensorBTLEDelegate bleDelegate)
        {
            // Stored without a null check, yet every helper calls through it, so a non-null
            // delegate is a precondition.
            mDelegate = bleDelegate;
        }

        /// <summary>
        /// Gets the identifier.
        /// </summary>
        /// <returns>The unique identifier. Usually a MAC address, but might differ on some platforms.</returns>
        public string GetIdentifier()
        {
            return mIdentifier;
        }


        // ------------------------------------------------------------------ 
        // IDisposable Members
        #region IDisposable members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Calls Close whatever the value of disposing, so an explicit Dispose and a close request
        /// end the same way.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Close();
        }

        #endregion IDisposable members

        #region Open/close members

        /// <summary>
        /// Open the device.
        /// </summary>
        /// <remarks>
        /// This method is non-blocking.
        /// </remarks>
        public abstract bool Open();

        /// <summary>
        /// Close the device and clear any resources.
        /// </summary>
        /// <remarks>
        /// This method if non-blocking.
        /// </remarks>
        public abstract void Close();

        #endregion Open/close members

        #region Delegate Helpers
        // Convenience methods to abstract the delegate calls, including some error
        // checking.

        /// <summary>
        /// Call delegate to see if we should connect to a found device.
        /// </summary>
        /// <returns><c>true</c>, if we should connect, <c>false</c> otherwise.</returns>
        protected bool ShouldConnect()
        {
            return mDelegate.BTLEShouldConnect();
        }

        /// <summary>
        /// Sets the accel data.
        /// </summary>
        /// <param name="buffer">Bluetooth data buffer.</param>
        protected void SetBTLEData(byte[] buffer)
        {
            // At least six bytes are required; shorter packets are dropped silently and bytes
            // after index 5 are ignored.
            if (!mCloseRequested && buffer != null && buffer.Length > 5)
            {
                // Each axis is little-endian signed 16-bit, for example bytes 0x34,0x12 give
                // 0x1234 = 4660, and 0xFF,0xFF give 65535, which the Int16 cast turns into -1.
                Int16 x = (Int16)((buffer[1] << 8) | buffer[0]);
                Int16 y = (Int16)((buffer[3] << 8) | buffer[2]);
                Int16 z = (Int16)((buffer[5] << 8) | buffer[4]);
                // The Int16 values widen to int for the delegate, so the sign is kept.
                mDelegate.BTLEData(x, y, z);
            }
        }

        protected void SetBatteryLevel(byte[] buffer)
        {
            if (!mCloseRequested && buffer != null && buffer.Length > 0)
            {
                // Only the first byte is used, and as a byte it is always 0 to 255.
                mDelegate.BTLEBatteryLevel(buffer[0]);
            }
        }

        /// <summary>
        /// Sets the state.
        /// </summary>
        /// <param name="state">State value.</param>
        /// <param name="msg">Optional additional message.</param>
        protected void SetState(int state, string msg = null)
        {
            if (!mCloseRequested)
            {
                mDelegate.BTLESetState(state, msg);
            }
        }

        protected bool ReadTypeFromDeviceName(string deviceName)
        {
            // -1 marks an id that was not recognised; version stays 1 unless the second name
            // pattern matches.
            int vendorId = -1;
            int deviceId = -1;
            int version = 1;

            // The exact plain name maps to vendor 0, device 1, protocol version 1.
            if (deviceName == "LANTELIN Sensor")
            {
                vendorId = 0;  // default vendor 0
                deviceId = 1;  // default device 1
            }
            else if (deviceName.StartsWith("LANTELIN S") && (deviceName.Length == 12))
            {
                vendorId = CharToId(deviceName, 10);
                deviceId = CharToId(deviceName, 11);
                version = 2;
            }

            // The delegate is told only when both ids resolved, and false means BTLESetDeviceInfo
            // was never called.
            if ((vendorId >= 0) && (deviceId >= 0))
            {
                mDelegate.BTLESetDeviceInfo(vendorId, deviceId, version);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Turns the character at pos into a base-36 digit: '0'-'9' give 0-9 and 'A'-'Z' or 'a'-'z'
        /// give 10-35; anything else, or a pos past the end, gives -1.
        /// </summary>
        private int CharToId(string name, int pos)
        {
            if (name == null || name.Length <= pos)
            {
                return -1;
            }

            char c = name[pos];

            int id = c - '0';
            if (id < 0)
            {
                return -1;
            }
            // A character above '9' is tried as an uppercase letter first, for example 'B' gives
            // 10+66-65 = 11.
            if (id > 9)
            {
                id = 10 + c - 'A';
                if (id > 35)
                {
                    // A lowercase letter overshoots the uppercase range, for example 'b' gives 43,
                    // so it is rebased on 'a' to get 11.
                    id = 10 + c - 'a';
                }
                // Catches characters between '9' and 'A', for example ':' gives 10+58-65 = 3,
                // below 10, and anything past 'z', for example '~' gives 39.
                if ((id < 10) || (id > 35))
                {
                    return -1;
                }
            }
            return id;
        }

        /// <summary>
        /// Logs an error message.
        /// </summary>
        /// <param name="msg">Message.</param>
        protected void LogE(string msg)
        {
            // Log levels run from 0 (error) to 4 (trace), and unlike data and state these are sent
            // even after a close is requested.
            mDelegate.BTLELog(0, msg);
        }

        /// <summary>
        /// Logs a warning message.
        /// </summary>
        /// <param name="msg">Msg.</param>
        protected void LogW(string msg)
        {
            mDelegate.BTLELog(1, msg);
        }

        /// <summary>
        /// Logs an informational message.
        /// </summary>
        /// <param name="msg">Message.</param>
        protected void LogI(string msg)
        {
            mDelegate.BTLELog(2, msg);
        }

        /// <summary>
        /// Logs a debug message.
        /// </summary>
        /// <param name="msg">Message.</param>
        protected void LogD(string msg)
        {
            mDelegate.BTLELog(3, msg);
        }

        /// <summary>
        /// Logs a trace message.
        /// </summary>
        /// <param name="msg">Message.</param>
        protected void LogT(string msg)
        {
            mDelegate.BTLELog(4, msg);
        }
        #endregion // Delegate Helpers
    }
}
