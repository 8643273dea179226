/*
 * Builds a packaged snapshot image by padding the configured snapshot to a fixed size and then
 * appending one 8192-byte block for each bank-list entry. Each block is a bank file, picked by
 * number through the configured name settings and padded with pseudo-random bytes. The last block
 * may also carry a text message in its tail. Main only prints errors, and output is written at the
 * very end, so any failure leaves no files written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Configuration;

namespace SpectronPackager
{
    class Program
    {
        /// <summary>
        /// The seed is fixed, so the same inputs always give the same padding bytes.
        /// </summary>
        public static Random RNG = new Random(SNAP_LEN);
        const int ENTRY_LEN = 2;
        const int SNAP_LEN = 0x2001f; // 131103
        const int SNAP_PADLEN = 0x22000; // 139264
        const int BANK_PADLEN = 0x2000; // 8192
        const string MSG = " Oi, stay out of my code!"; // 25 bytes
        static void Main(string[] args)
        {
            try
            {
                string sn = ConfigurationManager.AppSettings["SnapshotName"] ?? "";
                Package(sn);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }

        }
        public static void Package(string SnapName)
        {
            List<Bank> banks = new List<Bank>();

            // Paths start from the executable's folder plus the configured project subfolder.
            string exeDir = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            string appDir = ConfigurationManager.AppSettings["ProjectDir"] ?? "";
            exeDir = Path.Combine(exeDir, appDir);
            string snapFile = Path.Combine(exeDir, "bin", SnapName);
            string snxFile = Path.ChangeExtension(snapFile, "snx");

            byte[] snap = File.ReadAllBytes(snapFile);
            Pad(ref snap, SNAP_PADLEN);
            List<byte> sp = snap.ToList();

            string bankList = Path.Combine(exeDir, "build", "BankList.bin");
            List<byte> bl = File.ReadAllBytes(bankList).ToList();

            // Each entry is two bytes and only the second picks the bank file; a trailing odd byte
            // is ignored.
            int bankCount = bl.Count / ENTRY_LEN;

            for (int i = 0, j = 0; i < bankCount; i++)
            {

                byte[] bank = bl.GetRange(j, ENTRY_LEN).ToArray();

                string padding = ConfigurationManager.AppSettings["BankFileNumberPadding"] ?? "";
                // A missing or non-numeric setting leaves padNum at 0, so no zeros are added; with
                // 2, bank 5 becomes "05".
                Int32.TryParse(padding, out int padNum);
                string n = bank[1].ToString().PadLeft(padNum, '0');
                string fileSpec = ConfigurationManager.AppSettings["BankFileName"] ?? "";
                string fileName = String.Format(fileSpec, n) ;
                fileName = Path.Combine(exeDir, "banks", fileName);
                byte[] ba = File.ReadAllBytes(fileName);
                int baLength = ba.Length;

                Pad(ref ba, BANK_PADLEN);

                // Only the last bank gets the message, and only if it fits after the file's own
                // bytes, e.g. an 8000-byte bank leaves 192 spare.
                if (i == (bankCount-1) && ! ((baLength + MSG.Length) > BANK_PADLEN))
                {
                    for (int k = 0; k < MSG.Length; k++)
                    {
                        // Copies from the end backwards so the message's last character lands in
                        // the block's final byte.
                        ba[BANK_PADLEN - k - 1] = (byte)MSG[MSG.Length-k-1];
                    }
                }

                sp.AddRange(ba);

                j += ENTRY_LEN;
            }
            // This overwrites the input snapshot, and an identical copy goes to the snx file.
            File.WriteAllBytes(snapFile, sp.ToArray());
            File.WriteAllBytes(snxFile, sp.ToArray());
        }
        public static void Pad(ref byte[] Bytes, int Length)
        {
            int l = Bytes.Length;
            // A shorter Length truncates the data and the loop fills nothing; otherwise only the
            // new tail gets random bytes.
            Array.Resize(ref Bytes, Length);
            for (int i = l; i < Bytes.Length; i++) Bytes[i] = Convert.ToByte(RNG.Next(0x100));
        }


    }
}
