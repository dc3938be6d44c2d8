/*
 * Turns raw scan responses from the Bluegiga worker into BleAdvertisement objects and passes them
 * to the shared BLE detection logic. Initialize must run first: it subscribes GapScanResponseEvent
 * to the worker's scan events and reads the connection limit. After that, InternalStart and
 * InternalStop switch active discovery on and off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bluegiga.BLE.Responses.Connection;
using Bluegiga.BLE.Responses.GAP;
using NLog;
using TlcConnector;

namespace TlcConnector
{
    public class DeviceDetectorBleBluegiga : DeviceDetectorBle
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        protected override IEnumerable<Device> SpecificDevices => TlcConnector.Devices.Where(d => d is DeviceBleBluegiga);

        public override int MaxConnectionsCount { get; protected set; }

        public override void Initialize()
        {
            BluegigaWorker.Instance.BleEventGapScanResponse += GapScanResponseEvent;
            MaxConnectionsCount = BluegigaWorker.Instance.GetMaxConnection();
        }

        /// <summary>
        /// The payload is a run of length-prefixed fields. For each field, the length byte is
        /// followed by a type byte and then the value bytes. The manufacturer field, type 0xff,
        /// supplies the id and the data. Only packets of type 4 with a non-empty payload are
        /// handled.
        /// </summary>
        public void GapScanResponseEvent(object sender, Bluegiga.BLE.Events.GAP.ScanResponseEventArgs e)
        {
            if (e.packet_type == 4 && e.data.Length > 0)
            {
                List<byte[]> serviceUuids = new List<byte[]>();
                byte[] deviceNameTemp = new byte[0];
                byte[] manufacturerId = new byte[0];
                byte[] manufacturerData = new byte[0];
                // p counts the bytes still to read in the current field; when it is zero, the next
                // byte is read as a new length.
                int p = 0;
                int startIndex = 0;
                for (int i = 0; i < e.data.Length; i++)
                {

                    if (p == 0)
                    {
                        p = e.data[i];
                        manufacturerData = new byte[e.data[i]];
                        startIndex = i+1;

                    }
                    else
                    {
                        // i-startIndex runs from 0 up to the field's length minus one.
                        // manufacturerData[0] ends up holding the field's type byte.
                        manufacturerData[i-startIndex] = e.data[i];
                        p--;
                        if (p == 0)
                        {
                            // Example: data {3, 0x03, 0x0A, 0x18} gives p = 3 and type 3. The UUID
                            // bytes 0A 18 are stored reversed, as 18 0A. Types 4/5 and 6/7 take 4
                            // and 16 bytes the same way.
                            if (manufacturerData[0] == 2 || manufacturerData[0] == 3)
                            {
                                serviceUuids.Add(((new List<byte>((manufacturerData.Skip(1).Take(2)))).ToArray()).Reverse().ToArray());

                            }
                            else if (manufacturerData[0] == 4 || manufacturerData[0] == 5)
                            {
                                serviceUuids.Add(((new List<byte>((manufacturerData.Skip(1).Take(4)))).ToArray()).Reverse().ToArray());
                            }
                            else if (manufacturerData[0] == 6 || manufacturerData[0] == 7)
                            {
                                serviceUuids.Add(((new List<byte>((manufacturerData.Skip(1).Take(16)))).ToArray()).Reverse().ToArray());
                            }
                            else if (manufacturerData[0] == 0xff)
                            {
                                // The first two value bytes are the manufacturer id. Everything
                                // after them is kept as the advertisement's data.
                                manufacturerId = ((new List<byte>((manufacturerData.Skip(1).Take(2)))).ToArray());
                                deviceNameTemp = (new List<byte>((manufacturerData.Skip(3)))).ToArray();
                            }
                        }

                    }
                }

                // These values are detected by Bluegiga as explained at http://www.silabs.com/Support%20Documents/TechnicalDocs/Bluetooth_address_types.pdf
                byte[] tmpTab = new byte[8];
                // The 6 address bytes go into an 8-byte buffer so that ToUInt64 can read them. The
                // top two bytes stay zero.
                Buffer.BlockCopy(e.sender, 0, tmpTab, 0, 6);

                var ble = new BleAdvertisement
                {
                    Address = BitConverter.ToUInt64(tmpTab,0),
                    AddressType = (byte)e.address_type,
                    ManufacturerId =(manufacturerId.Length >0 ? BitConverter.ToUInt16(manufacturerId,0) : (ushort)0),
                    ManufacturerData = deviceNameTemp,
                    Rssi = e.rssi,
                    DeviceName = ""
                };

                // If no 0xff field was seen, ManufacturerId is 0 and the data is empty.
                HandleAdvertisement(ble, new DeviceBleBluegigaFactory());
            }
        }

        protected override void InternalStart()
        {
            Logger.Info($"{LogPrefix} {LogPrefix} Start scan");

            BluegigaWorker.Instance.StartDiscovery(BluegigaDiscoveryMode.Active);
            IsRunning = true;

        }

        protected override void InternalStop()
        {
            Logger.Info($"{LogPrefix} {LogPrefix} Stop scan");
            // IsRunning is cleared before discovery is stopped.
            IsRunning = false;



            BluegigaWorker.Instance.StopDiscovery();

        }
    }
}
