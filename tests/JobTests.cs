/*
 * Tests the HumanInterfaceDevice wrapper and the program against the stub receiver in two ways. In
 * process, a test builds a Receiver, installs it with ReceiverList.MakeLocal and flips PluggedIn
 * to act out unplugging. Out of process, Run starts a dll with redirected console streams, writes
 * report lines and inspects the printed decoded fields and acknowledgements. Receiver.dll installs
 * the stub before starting the program, while UrzadzenieHID.dll starts the program with no stub.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UrzadzenieHID.Stubs;
using Xunit;

namespace UrzadzenieHID.Tests
{
    // One class, so that the tests that replace HidSharp's DeviceList.Local never run at once.
    public class JobTests
    {
        private const int VID = 0x04d8, PID = 0x55ab;

        // Runs "dotnet <dll>" from the output folder, writes the input lines, and the later lines
        // once the output read so far meets when, and reads its output until done says so or 20 s
        // pass; the process is then killed.
        private static List<string> Run(string dll, string input, Func<List<string>, bool> done, string later = null, Func<List<string>, bool> when = null)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", dll)
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            List<string> lines = new List<string>();
            using (Process process = Process.Start(info))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Flush();
                Stopwatch clock = Stopwatch.StartNew();
                while (!done(lines))
                {
                    Task<string> line = process.StandardOutput.ReadLineAsync();
                    // The wait is what is left of 20 s, clamped at 0: after 19.5 s a read waits at
                    // most 500 ms. A timed-out read or null, meaning output ended, stops the loop
                    // with the lines gathered so far.
                    if (!line.Wait(Math.Max(0, 20000 - (int)clock.ElapsedMilliseconds)) || line.Result == null)
                        break;
                    lines.Add(line.Result);
                    // later is sent at most once, after the first line for which when holds, and
                    // is then cleared. when is only called while later is non-null, so it may be
                    // left null whenever later is.
                    if (later != null && when(lines))
                    {
                        process.StandardInput.Write(later);
                        process.StandardInput.Flush();
                        later = null;
                    }
                }
                process.Kill();
            }
            return lines;
        }

        /// <summary>
        /// Zero-pads the given leading bytes to the 64-byte shape that the stub makes from an input
        /// line.
        /// </summary>
        private static byte[] Report(params byte[] start)
        {
            byte[] report = new byte[64];
            start.CopyTo(report, 0);
            return report;
        }

        [Fact]
        public void WaitingForTheReceiver()
        {
            // With no stub installed, the expected output is three connection-error lines and
            // nothing else.
            List<string> lines = Run("UrzadzenieHID.dll", "", l => l.Count == 3);
            Assert.Equal(new[] { "Błąd przy połączeniu!", "Błąd przy połączeniu!", "Błąd przy połączeniu!" }, lines);
        }

        [Fact]
        public void ReportsAcknowledgementsAndPairing()
        {
            // Bytes 2 and 3 are a little-endian counter: 34 12 is 0x1234, or 4660, then 4661 and
            // 4662. The expected lines show 0A 0B 0C 0D printed as ID 10 11 12 13 and byte 0x85
            // read as battery 1 and key 5.
            string input = "01 0C 34 12 00 00 0A 0B 0C 0D 85 01\n01 0C 35 12 00 00 0A 0B 0C 0E FF 01\n01 0C 36 12 00 00 0A 0B 0C 0E 7F 01\n";
            List<string> lines = Run("Receiver.dll", input, l => l.Count(s => s.StartsWith("Odbiornik <- ")) == 2);
            string[] first = { "Licznik: 4660", "ID (0 1 2 3): 10 11 12 13", "Stan baterii: 1", "Klawisz: 5", "Kanal pilota: 1", "Kanal odbiorczy: 1" };
            // The first two output lines are not checked.
            Assert.Equal(first, lines.Skip(2).Take(6));
            // The acknowledgement echoes the report with its first two bytes 01 0C replaced by 02
            // 01. The 52 zeros pad the 12 given bytes to 64.
            Assert.Equal("Odbiornik <- 02 01 34 12 00 00 0A 0B 0C 0D 85 01" + string.Concat(Enumerable.Repeat(" 00", 52)), lines[8]);
            // The second report is not acknowledged: the next one goes to the pairing press.
            int pairing = lines.IndexOf("Licznik: 4662");
            Assert.True(pairing > lines.IndexOf("Licznik: 4661"));
            Assert.Equal("Klawisz: 127", lines[pairing + 3]);
            // Turns the printed hex back into bytes. The stub prints the report without its report
            // ID byte.
            byte[] ack = lines[pairing + 6].Substring("Odbiornik <- ".Length).Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
            Assert.Equal(new byte[] { 0x02, 0x01, 0x36, 0x12 }, ack.Take(4));
            // The pairing reply is checked by relations rather than fixed bytes. The ID it gives
            // must differ from the remote's, byte 4 must repeat byte 9, byte 5 must be 0x7F and
            // byte 11 must be 0x02.
            Assert.NotEqual(new byte[] { 0x0A, 0x0B, 0x0C, 0x0E }, ack.Skip(6).Take(4));
            Assert.Equal(ack[9], ack[4]);
            Assert.Equal(0x7F, ack[5]);
            Assert.Equal(0x02, ack[11]);
        }

        [Fact]
        public void ConnectingOnlyToTheMatchingReceiver()
        {
            Receiver receiver = new Receiver { PluggedIn = false };
            ReceiverList.MakeLocal(receiver);
            // Both wrappers share VID and PID, but only hid is given the product name.
            using (HumanInterfaceDevice hid = new HumanInterfaceDevice(VID, PID, "Przywolywacz"))
            using (HumanInterfaceDevice other = new HumanInterfaceDevice(VID, PID))
            {
                // While unplugged the stub list is empty, so the connection fails.
                Assert.False(hid.Connect());
                receiver.PluggedIn = true;
                // other does not connect even though the receiver is now listed with a matching
                // VID and PID.
                Assert.False(other.Connect());
                Assert.False(other.IsConnected());
                Assert.True(hid.Connect());
                Assert.Equal("Przywolywacz", hid.ProductName);
                // 65 is the stub's 64 data bytes plus the report ID byte.
                Assert.Equal(65, hid.MaxInputReportLength);
            }
        }

        [Fact]
        public void LosingAndFindingTheReceiver()
        {
            Receiver receiver = new Receiver();
            ReceiverList.MakeLocal(receiver);
            using (HumanInterfaceDevice hid = new HumanInterfaceDevice(VID, PID, "Przywolywacz"))
            {
                Assert.True(hid.Connect());
                receiver.PluggedIn = false;
                byte[] buffer;
                // IsConnected follows PluggedIn both ways. The failed Read marks the open stub
                // stream as lost for good, so ReConnect is needed before reading again.
                Assert.False(hid.IsConnected());
                Assert.False(hid.Read(out buffer));
                Assert.False(hid.Write(new byte[64]));
                receiver.PluggedIn = true;
                Assert.True(hid.IsConnected());
                Assert.True(hid.ReConnect());
                receiver.Heard.Add(Report(0x01, 0x0C, 0x34));
                Assert.True(hid.Read(out buffer));
                // The buffer equals the bare 64-byte report, so Read drops the report ID byte that
                // the stub puts first.
                Assert.Equal(Report(0x01, 0x0C, 0x34), buffer);
            }
            // The program waits for a receiver that was unplugged and reads from it once it is back.
            List<string> lines = Run("Receiver.dll", "01 0C 34 12\nodlacz\n", l => l.Contains("Licznik: 4661"), "podlacz\n01 0C 35 12\n", l => l.Contains("Błąd przy połączeniu!"));
            Assert.Contains("Licznik: 4661", lines);
        }

        [Fact]
        public void UseWithoutAConnection()
        {
            Receiver receiver = new Receiver();
            ReceiverList.MakeLocal(receiver);
            HumanInterfaceDevice hid = new HumanInterfaceDevice(VID, PID, "Przywolywacz");
            byte[] buffer;
            // Before Connect, Read fails and leaves the buffer null, and Write fails too.
            Assert.False(hid.Read(out buffer));
            Assert.Null(buffer);
            Assert.False(hid.Write(new byte[64]));
            Assert.True(hid.Connect());
            hid.Dispose();
            receiver.Heard.Add(Report(0x01));
            // After Dispose, a queued report is not read.
            Assert.False(hid.Read(out buffer));
        }
    }
}
