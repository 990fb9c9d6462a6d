/*
 * Console loop that waits for the receiver, decodes each incoming report, and answers every second
 * successful read with an edited copy of that report. Connection attempts repeat every 500 ms,
 * both at start and after a failed read when the device is no longer listed.
 */
using System;

namespace UrzadzenieHID
{
    class Program
    {
        private const int VID = 0x04d8, PID = 0x55ab;
        static void Main(string[] args)
        {
            HumanInterfaceDevice hid = new HumanInterfaceDevice(Program.VID, Program.PID, "Przywolywacz");

            while (!hid.Connect())
            {
                Console.WriteLine("Błąd przy połączeniu!");
                System.Threading.Thread.Sleep(500);
            }
            bool send = true;
            while (true)
            {
                byte[] buffer;
                if (hid.Read(out buffer))
                {
                    Console.WriteLine("Komenda USB: " + buffer[0]);
                    Console.WriteLine("Size: " + buffer[1]);
                    // The counter is little-endian in bytes 2 and 3: 0x34 then 0x12 prints 0x1234,
                    // which is 4660.
                    Console.WriteLine("Licznik: " + (buffer[2] | ((buffer[3] << 8) & 0xFF00)));
                    Console.WriteLine("ID (0 1 2 3): " + buffer[6] + " " + buffer[7] + " " + buffer[8] + " " + buffer[9]);
                    // Byte 10 packs battery state in bit 7 and the key in bits 0–6, so 0x85 prints
                    // battery 1 and key 5.
                    Console.WriteLine("Stan baterii: " + (buffer[10] >> 7));
                    Console.WriteLine("Klawisz: " + (buffer[10] & 0x7F));
                    Console.WriteLine("Kanal pilota: " + (buffer[9] & 0x03));
                    Console.WriteLine("Kanal odbiorczy: " + buffer[11]);

                    buffer[0] = 0x02; //ustawiam da wysyłania
                    buffer[1] = 0x01; //rozmiar bez numeru raportu
                    // Runs before any ID regeneration, so byte 11 keeps the channel bits of the
                    // received ID even if byte 9 is replaced below.
                    buffer[11] = (byte)(buffer[9] & 0x03);

                    if ((buffer[10] & 0x7F) == 0x7F) //sprawdzam czy nie po to by zmienić ID
                    {
                        //Generuje losowe ID - wszystko jedno ile bo ewentualne dodatkowe bajty ID są ignorowane 
                        //- ważne żeby nowe ID miało minimum 3 bajty

                        byte[] buff = new byte[4];
                        Random rand = new Random();
                        rand.NextBytes(buff);

                        buffer[6] = buff[0]; buffer[7] = buff[1];
                        buffer[8] = buff[2]; buffer[9] = buff[3];
                        // Byte 4 takes byte 9 after it was overwritten, so it holds the new random
                        // byte.
                        buffer[4] = buffer[9]; buffer[5] = buffer[10];  //numery kanałów
                    }
                    // The flag flips only on successful reads: the first report is answered, the
                    // second is not, and so on; a failed Write still clears it.
                    if (send)
                    {
                        send = false;
                        if (!hid.Write(buffer))
                            Console.WriteLine("Blad przy potwierdzeniu!");
                    }
                    else send = true;
                    
                    Console.WriteLine();
                    Console.WriteLine();
                }
                // A failed read with the receiver gone polls as at the start until it opens again.
                else if (!hid.IsConnected())
                {
                    while (!hid.ReConnect())
                    {
                        Console.WriteLine("Błąd przy połączeniu!");
                        System.Threading.Thread.Sleep(500);
                    }
                }
            }
        }
    }
}
