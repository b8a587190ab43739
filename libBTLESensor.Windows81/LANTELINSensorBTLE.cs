/*
 * Connects to a Bluetooth LE sensor over GATT. Open blocks until the data service is looked up. If
 * it is found, Open starts a background loop that finds the data and battery characteristics,
 * turns on notifications and reads the first battery level, retrying every 5 seconds until it
 * succeeds or a close is requested. Notification buffers are copied into byte arrays and passed to
 * SetBTLEData or SetBatteryLevel. Close and the loop share mOpenTaskRunning and mCloseRequested: a
 * Close during the loop only sets the request flag, and the loop calls Close again on exit so the
 * services are disposed then.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace libBTLESensor.Windows81
{
    public sealed class LANTELINSensorBTLE : LANTELINSensorBTLEBase
    {
        /// <summary>
        /// A non-null mDataService makes Open return true at once, and Close treats both services
        /// being null as nothing to dispose.
        /// </summary>
        private GattDeviceService mDataService = null;
        private GattDeviceService mBatteryService = null;
        /// <summary>
        /// Both characteristics are cleared at the start of each open loop and in Close, and the
        /// loop fetches only those still null on each retry.
        /// </summary>
        private GattCharacteristic mDataChar = null;
        private GattCharacteristic mBatteryChar = null;

		public LANTELINSensorBTLE(IMFTSensorBTLEDelegate bleDelegate)
            : base(bleDelegate)
        {
		}

		/// <summary>
		/// True means only that the data service was found; notifications are set up later and
		/// their progress is reported through SetState.
		/// </summary>
		public override bool Open()
        {
            if (mDataService != null) {
                return true;
            }

            LogD("opening sensor (V8.1)");
			// Running discovery through Task.Run means its awaits resume on the thread pool rather
			// than on the caller's context, which the blocking Wait would otherwise hold.
			Task.Run(() => DiscoverDataService()).Wait();
            bool ret = this.mDataService != null;
            SetState(ret ? SENSOR_STATE_FOUND : SENSOR_STATE_NOT_FOUND);

            if (ret) {
                // Not awaited, so Open returns while the loop runs; the loop catches its own
                // exceptions.
                Task.Run(() => OpenSensorAsync());
            }
            return ret;
        }


        /// <summary>
        /// Failures are logged and leave mDataService null, so Open reports SENSOR_STATE_NOT_FOUND.
        /// </summary>
        private async Task DiscoverDataService()
        {
		    try {
				this.mDataService = await this.GetServiceAsync(LANTELIN_DATA_SERVICE);
            } catch (Exception excp) {
                LogE(excp.Message);
            }
        }

        private async Task OpenSensorAsync()
        {
            if ((this.mDataService == null) || (this.mOpenTaskRunning == true)) {
                return;
            }
            this.mOpenTaskRunning = true;
            LogD("enter open thread");
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            bool isOpenSuccess = false;

            LogD("discovered LANTELIN_DATA_SERVICE");

            this.mDataChar = null;
            this.mBatteryChar = null;
			bool batteryNotifySet = false;
			bool dataNotifySet = false;

			while ((!isOpenSuccess) && (!this.mCloseRequested)) {
                try {
                    if (this.mDataChar == null) {
                        // The V2 characteristic is tried first, then the older one.
                        this.mDataChar = GetCharacteristic(this.mDataService, LANTELIN_DATA_CHAR_V2);
                        if (this.mDataChar == null) {
                            this.mDataChar = GetCharacteristic(this.mDataService, LANTELIN_DATA_CHAR);
                        }

                        if (this.mDataChar != null) {
                            LogD("discovered LANTELIN_DATA_CHAR");
                        } else {
                            throw new Exception("failed to discover LANTELIN_DATA_CHAR");
                        }
                    }

                    // The battery service is not cleared by the loop, so once found it is reused
                    // on retries and later opens until Close disposes it.
                    if (this.mBatteryService == null) {
                        this.mBatteryService = await this.GetServiceAsync(BATTERY_SERVICE);
                        if (this.mBatteryService != null) {
                            LogD("discovered BATTERY_SERVICE");
                        } else {
                            throw new Exception("failed to discover BATTERY_SERVICE");
                        }
                    }

                    if (this.mBatteryChar == null) {
                        this.mBatteryChar = GetCharacteristic(this.mBatteryService, BATTERY_LEVEL_CHAR);
                        if (this.mBatteryChar != null) {
                            LogD("discovered BATTERY_LEVEL_CHAR");
                        } else {
                            throw new Exception("failed to discover BATTERY_LEVEL_CHAR");
                        }
                    }

                    // The flag keeps the handler from being attached twice when the loop repeats,
                    // while the descriptor write below is retried on every pass.
                    if (batteryNotifySet == false) {
                        LogD("notify on BATTERY_LEVEL_CHAR");
                        mBatteryChar.ValueChanged += OnBatteryLevelChanged;
                        batteryNotifySet = true;
					}

					GattCommunicationStatus status = await mBatteryChar.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                    if (status != GattCommunicationStatus.Success) {
                        // The "NOT_FOUND" prefix is what the catch block checks to report
                        // SENSOR_STATE_NOT_FOUND instead of an error.
                        throw new Exception("NOT_FOUND: " + status);
                    }

                    // Connected is reported before data notifications are enabled; if a later step
                    // fails, the state becomes ERROR and then FOUND after the delay.
                    SetState(SENSOR_STATE_CONNECTED);

					if (dataNotifySet == false) {
						LogD("notify on LANTELIN_DATA_CHAR");
						mDataChar.ValueChanged += OnDataChanged;
						dataNotifySet = true;
                    }

					status = await mDataChar.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                    if (status != GattCommunicationStatus.Success) {
                        throw new Exception("failed to enable notifications for LANTELIN_DATA_CHAR");
                    }

					// Reading once gives a battery level before any notification arrives.
					var readValue = await mBatteryChar.ReadValueAsync();
                    if (readValue != null) {
                        ReadBatteryLevel(readValue.Value);
                    }
                    isOpenSuccess = true;
                } catch (Exception excp) {
                    LogE(excp.Message);
                    // Any other failure, such as a missing service or characteristic or a failed
                    // data descriptor write, is reported as an error.
                    if (excp.Message.StartsWith("NOT_FOUND")) {
                        SetState(SENSOR_STATE_NOT_FOUND);
                    } else {
                        SetState(SENSOR_STATE_ERROR, "the device is not ready!");
                    }
                }

                // If the open is successful, or the close is requested, we needn't spend 5 seconds before the next iteration.
                if ((isOpenSuccess == false) && (this.mCloseRequested == false)) {
					await Task.Delay(5000);

					// After the wait, the state goes back to FOUND before the next attempt.
					SetState(SENSOR_STATE_FOUND);
                }
            }

            LogD("exit open thread (" + stopwatch.ElapsedMilliseconds + " ms)");
            this.mOpenTaskRunning = false;

            // A Close that came in while the loop ran only set mCloseRequested, so this call
            // performs the deferred disposal.
            if (this.mCloseRequested == true) {
                Close();
            }
        }

        public override void Close()
        {
            // The work runs on the thread pool, so Close returns without waiting for disposal.
            Task.Run(() =>
            {
				this.mDataChar = null;
				this.mBatteryChar = null;

                if ((this.mDataService == null) && (this.mBatteryService == null))
                    return;

				// Disposal is put off while the open loop may still be using the services; the
				// loop calls Close again when it ends.
				if (this.mOpenTaskRunning == true) {
                    this.mCloseRequested = true;
                    return;
                }
                this.mCloseRequested = false;

                LogD("closing sensor");
                try {
                    if (this.mDataService != null) {
                        this.mDataService.Dispose();
                    }
                    this.mDataService = null;

                    if (this.mBatteryService != null) {
                        this.mBatteryService.Dispose();
                    }
                    this.mBatteryService = null;
                } catch (Exception) { /* ignore */ }
            });
        }

        /// <summary>
        /// Returns the service of the first device whose name ReadTypeFromDeviceName accepts and
        /// ShouldConnect approves, otherwise null. mIdentifier is overwritten for each accepted
        /// name, so after a null return it holds the last one checked.
        /// </summary>
        private async Task<GattDeviceService> GetServiceAsync(Guid serviceGuid)
        {
            var deviceList = await DeviceInformation.FindAllAsync(GattDeviceService.GetDeviceSelectorFromUuid(serviceGuid));
            if (deviceList != null)
            {
                foreach (var device in deviceList)
                {
					if (ReadTypeFromDeviceName(device.Name) == false) {
						continue;
					}

                    this.mIdentifier = device.Id;
                    LogD("found device " + device.Name + ": " + mIdentifier);
                    if (ShouldConnect() == false) {
                        continue;
					}
                    return await GattDeviceService.FromIdAsync(mIdentifier);
                }
            }
            return null;
        }

        private GattCharacteristic GetCharacteristic(GattDeviceService service, Guid charGuid)
        {
            // A null service or no match gives null, and with several matches the first is used.
            var characteristicList = service?.GetCharacteristics(charGuid);
            if ((characteristicList == null) || (characteristicList.Count == 0))
                return null;

            return characteristicList[0];
        }

        private void OnDataChanged(GattCharacteristic sender, GattValueChangedEventArgs eventArgs)
        {
            IBuffer buffer = eventArgs?.CharacteristicValue;
            if (buffer != null) {
                try {
                    var reader = DataReader.FromBuffer(buffer);
					// The buffer is copied into an array of its exact length; any exception here
					// or in SetBTLEData is ignored.
					byte[] data = new byte[buffer.Length];
                    reader.ReadBytes(data);
                    SetBTLEData(data);
                } catch (Exception) { /* ignore */ }
            }
        }

        private void OnBatteryLevelChanged(GattCharacteristic sender, GattValueChangedEventArgs eventArgs)
        {
            // A null eventArgs passes a null buffer, which ReadBatteryLevel skips.
            ReadBatteryLevel(eventArgs?.CharacteristicValue);
        }

        /// <summary>
        /// Used both by the notification handler and by the first read in the open loop.
        /// </summary>
        private void ReadBatteryLevel(IBuffer buffer)
        {
            if (buffer != null) {
                try {
                    var reader = DataReader.FromBuffer(buffer);
					byte[] data = new byte[buffer.Length];
                    reader.ReadBytes(data);
                    SetBatteryLevel(data);
                } catch (Exception) { /* ignore */ }
            }
        }
    }
}
