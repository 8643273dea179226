/*
 * Tests two console programs by running copies of their built exes in fresh temporary folders and
 * checking the files they write. The palette test reads back pixels of a generated PNG. The
 * packager tests build a small game folder, write a config beside the exe pointing at it, run the
 * exe, then compare the joined snx file byte by byte. Each test follows the same order: make a
 * folder with NewDir, lay out inputs, then call Run.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests
{
    // Each test runs a copy of a built exe in a temporary folder, so nothing is written in the repository.
    public class ProgramTests
    {
        /// <summary>
        /// The snapshot part of the snx is padded to this size, so the first bank always starts at
        /// offset 139264.
        /// </summary>
        const int SNAP_PADLEN = 139264;
        /// <summary>
        /// Each bank after the snapshot takes exactly this many bytes.
        /// </summary>
        const int BANK_PADLEN = 8192;
        /// <summary>
        /// These 25 bytes (the leading space included) are expected at the very end of the snx.
        /// </summary>
        static readonly byte[] MSG = Encoding.ASCII.GetBytes(" Oi, stay out of my code!");

        static string NewDir(params string[] parts)
        {
            // The path is temp/guid/parts..., so every call gets a folder of its own.
            // CreateDirectory also creates any missing intermediate folders.
            string dir = Path.Combine(new[] { Path.GetTempPath(), Guid.NewGuid().ToString() }.Concat(parts).ToArray());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Byte i is i*step+1 cut to 8 bits; step 3 gives 1, 4, 7, ... Different steps give each
        /// array its own pattern, so a byte in the wrong place shows up.
        /// </summary>
        static byte[] Bytes(int length, int step) => Enumerable.Range(0, length).Select(i => (byte)(i * step + 1)).ToArray();

        static byte[] Slice(byte[] bytes, int start, int length) => bytes.Skip(start).Take(length).ToArray();

        // Copies the exe built beside the tests into exeDir and runs it there, returning what it printed.
        static string Run(string exeName, string exeDir)
        {
            string exe = Path.Combine(exeDir, exeName);
            // File.Copy throws if the target already exists, so each exeDir can be used for only
            // one run.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName), exe);
            var start = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, so a full output pipe cannot stall
                // the child process.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void PaletteGeneratorDrawsTheGrid()
        {
            string root = NewDir();
            // The exe runs four folders below root, and the image is read from root/images.
            Run("PaletteGenerator.exe", NewDir(root, "a", "b", "c", "d"));
            using (var bmp = new Bitmap(Path.Combine(root, "images", "PaletteGenerator", "Palette333.png")))
            {
                // 16 columns of 16 pixels plus one closing grid line gives 257; 32 rows of 6
                // pixels plus one gives 193. That makes 512 tiles.
                Assert.Equal(new Size(257, 193), bmp.Size);
                // Tile n lies in row n / 16 and column n % 16; its middle is clear of the grid.
                Func<int, int> tile = n => bmp.GetPixel(n % 16 * 16 + 8, n / 16 * 6 + 3).ToArgb();
                Assert.Equal(Color.FromArgb(0, 0, 0).ToArgb(), tile(0));
                // The tile number splits into three 3-bit fields: red in the high bits and blue in
                // the low bits. For example, 40 is 5*8, so its green field is 5, which shows as
                // 182.
                Assert.Equal(Color.FromArgb(0, 0, 36).ToArgb(), tile(1));
                Assert.Equal(Color.FromArgb(0, 182, 0).ToArgb(), tile(40));
                Assert.Equal(Color.FromArgb(146, 0, 0).ToArgb(), tile(256));
                Assert.Equal(Color.FromArgb(255, 255, 255).ToArgb(), tile(511));
                int grey = Color.FromArgb(128, 128, 128).ToArgb();
                // These pixels lie on a column line, a row line and the right edge.
                Assert.Equal(grey, bmp.GetPixel(16, 3).ToArgb());
                Assert.Equal(grey, bmp.GetPixel(8, 6).ToArgb());
                Assert.Equal(grey, bmp.GetPixel(256, 100).ToArgb());
            }
        }

        // Lays out a game folder with bin/game.sna, build/BankList.bin and banks/bankNNN.bin for the
        // first entries of the list, then runs a packager whose config points at that folder.
        static string Package(string game, byte[] snapshot, byte[] bankList, params byte[][] banks)
        {
            foreach (string dir in new[] { "bin", "build", "banks" }) Directory.CreateDirectory(Path.Combine(game, dir));
            File.WriteAllBytes(Path.Combine(game, "bin", "game.sna"), snapshot);
            File.WriteAllBytes(Path.Combine(game, "build", "BankList.bin"), bankList);
            for (int i = 0; i < banks.Length; i++)
                File.WriteAllBytes(Path.Combine(game, "banks", $"bank{bankList[2 * i + 1]:000}.bin"), banks[i]);
            string exeDir = NewDir("exe");
            // The doubled braces are written out as {0}, the slot for the padded bank number.
            File.WriteAllText(Path.Combine(exeDir, "SpectronPackager.exe.config"), $@"<configuration><appSettings>
                <add key=""SnapshotName"" value=""game.sna"" /><add key=""ProjectDir"" value=""{game}"" />
                <add key=""BankFileName"" value=""bank{{0}}.bin"" /><add key=""BankFileNumberPadding"" value=""3"" />
                </appSettings></configuration>");
            return Run("SpectronPackager.exe", exeDir);
        }

        [Fact]
        public void PackagerJoinsSnapshotAndBanksInListOrder()
        {
            string game = NewDir();
            byte[] snapshot = Bytes(131103, 3), first = Bytes(100, 5), second = Bytes(200, 7);
            Package(game, snapshot, new byte[] { 16, 12, 17, 7 }, first, second);

            byte[] snx = File.ReadAllBytes(Path.Combine(game, "bin", "game.snx"));
            // Two list entries give 139264 + 2*8192 bytes.
            Assert.Equal(SNAP_PADLEN + 2 * BANK_PADLEN, snx.Length);
            Assert.Equal(snapshot, Slice(snx, 0, snapshot.Length));
            Assert.Equal(first, Slice(snx, SNAP_PADLEN, first.Length));
            Assert.Equal(second, Slice(snx, SNAP_PADLEN + BANK_PADLEN, second.Length));
            // The message is not placed after the first bank; it appears only at the end of the
            // file.
            Assert.NotEqual(MSG, Slice(snx, SNAP_PADLEN + BANK_PADLEN - MSG.Length, MSG.Length));
            Assert.Equal(MSG, Slice(snx, snx.Length - MSG.Length, MSG.Length));
            // game.sna ends up holding the same bytes as the snx.
            Assert.Equal(snx, File.ReadAllBytes(Path.Combine(game, "bin", "game.sna")));
        }

        // The message goes in only where the last bank's own length plus its 25 bytes fits in 8192;
        // a longer bank is cut to its first 8192 bytes.
        [Theory]
        [InlineData(8167, true)]
        [InlineData(9000, false)]
        public void PackagerEndsTheLastBankWithTheMessageOnlyWhereItFits(int length, bool message)
        {
            string game = NewDir();
            byte[] bank = Bytes(length, 11);
            Package(game, Bytes(10, 1), new byte[] { 16, 1 }, bank);

            byte[] snx = File.ReadAllBytes(Path.Combine(game, "bin", "game.snx"));
            Assert.Equal(SNAP_PADLEN + BANK_PADLEN, snx.Length);
            // 8167+25 is exactly 8192, so the message fills the slot. A 9000-byte bank is cut to
            // 8192 bytes and gets no message.
            byte[] expected = message ? bank.Concat(MSG).ToArray() : Slice(bank, 0, BANK_PADLEN);
            Assert.Equal(expected, Slice(snx, SNAP_PADLEN, BANK_PADLEN));
        }

        [Fact]
        public void PackagerReportsAMissingBankAndWritesNoSnx()
        {
            string game = NewDir();
            // The list names bank001 and bank002, but only the first file is written.
            string output = Package(game, Bytes(10, 1), new byte[] { 16, 1, 17, 2 }, Bytes(10, 1));

            Assert.Contains("bank002.bin", output);
            Assert.False(File.Exists(Path.Combine(game, "bin", "game.snx")));
        }
    }
}
