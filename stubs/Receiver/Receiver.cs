// Stand-in for the "Przywolywacz" USB radio receiver (Brirazo s. j., VID 0x04d8, PID 0x55ab), which
// this machine lacks. It plugs in by making a list that holds it HidSharp's DeviceList.Local, so the
// program's own HumanInterfaceDevice finds and opens it unchanged. Each line on standard input is a
// report that a remote sent: hex bytes separated by spaces, zero-padded to 64 bytes; the lines
// "odlacz" and "podlacz" unplug the receiver and plug it in again.
using HidSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace UrzadzenieHID.Stubs
{
    public class Receiver : HidDevice
    {
        public volatile bool PluggedIn = true;
        public readonly BlockingCollection<byte[]> Heard = new BlockingCollection<byte[]>();

        public override int VendorID { get { return 0x04d8; } }
        public override int ProductID { get { return 0x55ab; } }
        public override int ReleaseNumberBcd { get { return 0x0100; } }
        public override string DevicePath { get { return "stub:przywolywacz"; } }

        public override string GetManufacturer(GetStringFlags flags) { return "Brirazo s. j."; }
        public override string GetProductName(GetStringFlags flags) { return "Przywolywacz"; }
        public override string GetSerialNumber(GetStringFlags flags) { return "0001"; }
        public override string GetFileSystemName() { return DevicePath; }
        public override int GetMaxInputReportLength() { return 65; }
        public override int GetMaxOutputReportLength() { return 65; }
        public override int GetMaxFeatureReportLength() { return 0; }

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
        {
            return new ReceiverStream(this);
        }

        public static void Main(string[] args)
        {
            Receiver receiver = new Receiver();
            ReceiverList.MakeLocal(receiver);
            new Thread(receiver.Listen) { IsBackground = true }.Start();
            typeof(HumanInterfaceDevice).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        private void Listen()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string trimmed = line.Trim();
                if (trimmed.Length == 0)
                    continue;
                if (trimmed == "odlacz" || trimmed == "podlacz")
                {
                    PluggedIn = trimmed == "podlacz";
                    continue;
                }
                try
                {
                    byte[] report = new byte[64];
                    string[] bytes = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < bytes.Length; i++)
                        report[i] = byte.Parse(bytes[i], NumberStyles.AllowHexSpecifier);
                    Heard.Add(report);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine("Odbiornik: pominięto wiersz, który nie jest raportem: " + line);
                }
            }
        }
    }

    public class ReceiverStream : HidStream
    {
        private readonly Receiver receiver;
        private bool disposed, lost;

        public ReceiverStream(Receiver receiver) : base(receiver)
        {
            this.receiver = receiver;
        }

        public override int ReadTimeout { get; set; }
        public override int WriteTimeout { get; set; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            CheckPlugged();
            byte[] report;
            if (!receiver.Heard.TryTake(out report, ReadTimeout))
                throw new TimeoutException();
            buffer[offset] = 0;
            // Unlike Stream.Read, which fills at most count bytes, this read ignores count. It
            // always writes a 0 report ID and all 64 queued bytes, returning 65.
            Array.Copy(report, 0, buffer, offset + 1, report.Length);
            return report.Length + 1;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckPlugged();
            // Nothing reaches a device. The bytes after the report ID are printed as spaced hex,
            // and the tests read that line back as the receiver's acknowledgement.
            Console.WriteLine("Odbiornik <- " + BitConverter.ToString(buffer, offset + 1, count - 1).Replace('-', ' '));
        }

        public override void GetFeature(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        public override void SetFeature(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

        protected override void Dispose(bool disposing)
        {
            disposed = true;
            base.Dispose(disposing);
        }

        private void CheckPlugged()
        {
            // A stream that once found the receiver unplugged stays dead, as a real handle does.
            if (!receiver.PluggedIn)
                lost = true;
            if (disposed)
                throw new ObjectDisposedException(GetType().Name);
            if (lost)
                throw new IOException("Odbiornik odłączony.");
        }
    }

    public class ReceiverList : DeviceList
    {
        private readonly Receiver receiver;

        public ReceiverList(Receiver receiver)
        {
            this.receiver = receiver;
        }

        public override bool AreDriversBeingInstalled { get { return false; } }

        public override IEnumerable<Device> GetAllDevices()
        {
            return receiver.PluggedIn ? new Device[] { receiver } : new Device[0];
        }

        // DeviceList.Local has a private setter; HidDeviceLoader reads the devices from it.
        public static void MakeLocal(Receiver receiver)
        {
            typeof(DeviceList).GetProperty("Local").SetValue(null, new ReceiverList(receiver));
        }
    }
}
