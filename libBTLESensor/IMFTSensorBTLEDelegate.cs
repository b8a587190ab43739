namespace libBTLESensor
{
    /// <summary>
    /// Delegate interface for a LANTELINSensorBTLE low-energy Bluetooth device.
    /// It is used for returning events such as errors, sample data, and
    /// status messages.
    /// </summary>
    public interface IMFTSensorBTLEDelegate
    {
        /// <summary>
        /// Sets the device info.
        /// </summary>
        /// <param name="vendorId">Vendor Id.</param>
        /// <param name="deviceId">Device Id.</param>
        /// <param name="version">Protocol version.</param>
        void BTLESetDeviceInfo(int vendorId, int deviceId, int version);

        /// <summary>
        /// Used by the library to determine if it should automatically connect
        /// to a device that is currently scanning.
        /// </summary>
        /// <returns><c>true</c>, if device should be connected, <c>false</c> ignored.</returns>
        bool BTLEShouldConnect();

        /// <summary>
        /// Receives accelerometer data from the device.
        /// </summary>
        /// <param name="x">X axis raw value.</param>
        /// <param name="y">Y axis raw value.</param>
        /// <param name="z">Z axis raw value.</param>
        void BTLEData(int x, int y, int z);

        /// <summary>
        /// Battery level in %
        /// </summary>
        /// <param name="level">Level in %</param>
        void BTLEBatteryLevel(int level);

        /// <summary>
        /// Receives status messages
        /// </summary>
        /// <param name="state">Updated status.</param>
        /// <param name="msg">Optional additional message.</param>
        void BTLESetState(int state, string msg);

        /// <summary>
        /// Receives log messages.
        /// </summary>
        /// <param name="level">Severity of log.</param>
        /// <param name="msg">Log message.</param>
        void BTLELog(int level, string msg);
    }
}
