/*
 * Wraps one HidSharp device chosen by vendor and product ID plus manufacturer and product name,
 * and copies its descriptor values into private fields that read-only properties expose.
 * FindDevice fills those fields and is called by both constructors and by Connect, which then
 * opens the HidStream that Write and Read share. Write adds a leading report-ID byte and Read
 * removes it, so callers see only the payload. IsConnected reuses the loader created in FindDevice
 * to check presence without touching the cached device.
 */
using HidSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace UrzadzenieHID
{
    public class HumanInterfaceDevice : IDisposable
    {
        private int maxFeatureReportLength { get; set; }
        private int maxInputReportLength { get; set; }
        private int maxOutputReportLength { get; set; }
        private int productVersion { get; set; }
        private string devicePath { get; set; }
        private string manufacturer { get; set; }
        private string productName { get; set; }
        private string serialNumber { get; set; }
        private int vendorID;
        private int productID;

        public int VendorID { get { return vendorID; } }
        public int ProductID { get { return productID; } }
        public int MaxFeatureReportLength { get { return maxFeatureReportLength; } }
        public int MaxInputReportLength { get { return maxInputReportLength; } }
        public int MaxOutputReportLength { get { return maxOutputReportLength; } }
        public int ProductVersion { get { return productVersion; } }
        public string DevicePath { get { return devicePath; } }
        public string Manufacturer { get { return manufacturer; } }
        public string ProductName { get { return productName;} }
        public string SerialNumber { get { return serialNumber;} }

        /// <summary>
        /// Default name that ProductName must match; the three-argument constructor replaces it.
        /// </summary>
        private string productNameToCheck = "Uniwersalny Konfigurator Radiowy";
        private HidDeviceLoader hidDeviceLoader;
        private List<HidDevice> allDevices;
        /// <summary>
        /// Set by FindDevice and cleared by ReConnect or a failed open; while it is non-null,
        /// FindDevice does not enumerate again.
        /// </summary>
        private HidDevice myDevice;
        /// <summary>
        /// Opened only by Connect; Write or Read on an instance that never connected throws inside
        /// its try and returns false.
        /// </summary>
        private HidStream myDeviceStream;

        public HumanInterfaceDevice(int VendorID, int ProductID)
        {
            vendorID = VendorID;
            productID = ProductID;
            FindDevice();
        }

        public HumanInterfaceDevice(int VendorID, int ProductID, string productName)
        {
            vendorID = VendorID;
            productID = ProductID;
            productNameToCheck = productName;
            FindDevice();
        }

        /// <summary>
        /// Connect searches again only while myDevice is null, so a failed open clears it and the
        /// next call rescans.
        /// </summary>
        public bool Connect()  //Zwraca true -- jesli udalo sie polaczyc; false -- jesli nie udalo sie polaczyc
        {
            FindDevice();
            if (myDevice == null)
                return false;
            // Compares the values FindDevice cached, not a fresh read from the device.
            if (!Manufacturer.Equals("Brirazo s. j."))
                return false;
            if (!ProductName.Equals(productNameToCheck))
                return false;
            // Releases the stream of an earlier connection before it is replaced.
            Dispose();
            if (!myDevice.TryOpen(out myDeviceStream))
            {
                myDevice = null;
                return false;
            }
            return true;
        }

        public void Dispose()
        {
            if (myDeviceStream != null)
                myDeviceStream.Dispose();
        }

        //zwraca true, jesli udalo sie połączyć ponownie
        public bool ReConnect()
        {
            // Forces FindDevice to enumerate again, so a replugged receiver is found and its
            // properties are refreshed.
            myDevice = null;
            return Connect();
        }

        public bool Write(byte[] buffer)
        {
            try
            {
                // Byte 0 is report ID 0, which HidSharp expects first; a payload {a,b,c} is sent
                // as {0,a,b,c}.
                byte[] buffer2 = new byte[buffer.Length + 1];
                buffer.CopyTo(buffer2, 1);
                buffer2[0] = 0;
                myDeviceStream.Write(buffer2);
            }
            catch
            {
                // Any exception, such as a null stream or a device removed mid-write, becomes
                // false.
                return false;
            }
            return true;
        }

        public bool Read(out byte[] buffer)
        {
            try
            {
                // The report begins with its report ID, and copying from index 1 drops it, so a
                // 65-byte report yields 64 bytes; an empty report gives length -1, which throws
                // and returns false.
                buffer = myDeviceStream.Read();
                byte[] buffer2 = new byte[buffer.Length - 1];
                Array.Copy(buffer, 1, buffer2, 0, buffer2.Length);
                buffer = buffer2;
            }
            catch
            {
                buffer = null;
                return false;
            }
            return true;
        }

        public bool IsConnected()
        {
            // Uses the loader created in FindDevice and leaves myDevice and the cached properties
            // unchanged.
            allDevices = hidDeviceLoader.GetDevices(vendorID, productID).ToList();
            HidDevice myDeviceTemp = allDevices.FirstOrDefault(dev => dev.Manufacturer.Equals("Brirazo s. j.") && dev.ProductName.Equals(productNameToCheck));
            if (myDeviceTemp != null)
                return true;
            return false;
        }

        //"szuka" urządzenia (tzn. pobiera jego właściwości), a jeżeli spełnia ono warunki, to zapisuje
        //urządzenie w polu myDevice.
        private void FindDevice()
        {
            if (myDevice == null)
            {
                try
                {
                    hidDeviceLoader = new HidDeviceLoader();
                    allDevices = hidDeviceLoader.GetDevices(vendorID, productID).ToList();
                    // If nothing matches, FirstOrDefault gives null and the next line throws; the
                    // empty catch leaves myDevice null and keeps the properties at their earlier
                    // values.
                    myDevice = allDevices.FirstOrDefault(dev => dev.Manufacturer.Equals("Brirazo s. j.") && dev.ProductName.Equals(productNameToCheck));
                    devicePath = myDevice.DevicePath;
                    manufacturer = myDevice.Manufacturer;
                    maxFeatureReportLength = myDevice.MaxFeatureReportLength;
                    maxInputReportLength = myDevice.MaxInputReportLength;
                    maxOutputReportLength = myDevice.MaxOutputReportLength;
                    productName = myDevice.ProductName;
                    productVersion = myDevice.ProductVersion;
                    serialNumber = myDevice.SerialNumber;
                }
                catch { }
            }
        }
    }
}
