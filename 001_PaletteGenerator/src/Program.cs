/*
 * Renders every 9-bit colour, with 3 bits each of red, green and blue, as a 16-by-32 grid of 16x6
 * swatches, outlines the cells in grey and saves the image as a PNG four folders above the
 * executable's folder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace PaletteGenerator
{
    class Program
    {
        static void Main(string[] args)
        {
            string binDir = Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath);

            // target output path in repo images folder
            string outPath = Path.Combine(binDir, "..", "..", "..", "..", "images", "PaletteGenerator", "Palette333.png");
            string outDir = Path.GetDirectoryName(outPath);
            if (!Directory.Exists(outDir)) Directory.CreateDirectory(outDir);

            // The extra pixel in each dimension leaves room for the closing grid lines at x=256
            // and y=192.
            using (Bitmap bmp = new Bitmap(16 * 16 + 1, 6 * 32 + 1))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    int count = 0;
                    for (int r = 0; r < 32; r++)
                    {
                        for (int c = 0; c < 16; c++)
                        {
                            // The count runs 0 to 511 row by row; for example, 300 is 100 101 100
                            // in binary, which gives R=4, G=5, B=4.
                            int R = (count & 0b_1_1100_0000) >> 6;
                            int G = (count & 0b_0_0011_1000) >> 3;
                            int B = (count & 0b_0_0000_0111) >> 0;
                            // This repeats the 3-bit value across 8 bits, so 0 maps to 0 and 7 to
                            // 255; for example, R=4 gives 128+16+2=146.
                            int red = (R << 5) + (R << 2) + ((R >> 1) & 0b_11);
                            int green = (G << 5) + (G << 2) + ((G >> 1) & 0b_11);
                            int blue = (B << 5) + (B << 2) + ((B >> 1) & 0b_11);
                            var color = Color.FromArgb(red, green, blue);

                            using (SolidBrush sb = new SolidBrush(color))
                            {
                                g.FillRectangle(sb, c * 16, r * 6, 16, 6);
                            }
                            count++;
                        }
                    }

                    // The lines are drawn after all the fills so they lie on top of the swatch
                    // edges.
                    using (Pen p = new Pen(Color.FromArgb(128, 128, 128)))
                    {
                        for (int i = 0; i <= 16; i++)
                            g.DrawLine(p, i * 16, 0, i * 16, 32 * 6);
                        for (int i = 0; i <= 32; i++)
                            g.DrawLine(p, 0, i * 6, 16 * 16 - 1, i * 6);
                    }
                }

                bmp.Save(outPath, ImageFormat.Png);
            }
        }
    }
}
