/*
 * Turns a grey byte buffer into a PNG on disk. SaveToFile checks the buffer against ImgWidth and
 * ImgHeight, builds the folder from RecipeName, Pass and the template flag, and names the file
 * from the current time, ProcessName, Rotation and Score. It then writes the bitmap that ToBitmap
 * expands from the bytes. CleanName is applied to the recipe folder and the file name, so neither
 * can carry path separators or other characters a file name cannot hold. Any exception is logged
 * and reported as a null path.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using TALTALOR.Common.Logging;

namespace TALTALOR.Common.Base
{
    /// <summary>
    /// Saves an 8-bit grey image (row by row, no padding) as a PNG under
    /// Images/&lt;RecipeName&gt;/&lt;Pass|Fail&gt;/ (templates in a Template subfolder) in the program folder.
    /// </summary>
    public class ImgSaveHandle
    {
        #region properties
        public double Rotation { get; set; }
        public bool Pass { get; set; }
        public string RecipeName { get; set; }
        public string ProcessName { get; set; }
        public byte[] ImgData { get; set; }
        public int ImgWidth { get; set; }
        public int ImgHeight { get; set; }
        public int MarkNo { get; set; }
        public double Score { get; set; }
        #endregion

        #region SaveToFile
        /// <summary>Writes the image; returns the file path, or null when it could not be saved.</summary>
        public string SaveToFile(bool isTemplate)
        {
            try
            {
                // ToBitmap reads ImgWidth * ImgHeight bytes row by row, so a shorter buffer is
                // refused here; a longer one is accepted and its extra bytes are ignored.
                if (ImgData == null || ImgWidth <= 0 || ImgHeight <= 0 || ImgData.Length < ImgWidth * ImgHeight)
                {
                    Log.WriteIfEnabled(LogCategory.WARN, "ImgSaveHandle", "Image not saved: {0} bytes for {1}x{2}.",
                        ImgData == null ? 0 : ImgData.Length, ImgWidth, ImgHeight);
                    return null;
                }

                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images",
                    CleanName(string.IsNullOrEmpty(RecipeName) ? "NoRcp" : RecipeName), Pass ? "Pass" : "Fail");
                if (isTemplate)
                    folder = Path.Combine(folder, "Template");
                Directory.CreateDirectory(folder);

                // Invariant culture keeps '.' as the decimal point, so Rotation 1.23456 and Score
                // 0.5 end the name with _R1.235_S0.5 after the timestamp and process name.
                string name = string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMdd_HHmmss_fff}_{1}_R{2:0.###}_S{3:0.###}",
                    DateTime.Now, ProcessName ?? string.Empty, Rotation, Score);
                name = CleanName(name);
                // The name is cut to 200 characters before .png is added, which keeps the
                // timestamp prefix.
                if (name.Length > 200)
                    name = name.Substring(0, 200);
                string path = Path.Combine(folder, name + ".png");

                using (Bitmap bitmap = ToBitmap())
                {
                    bitmap.Save(path, ImageFormat.Png);
                }
                Log.WriteIfEnabled(LogCategory.INFO, "ImgSaveHandle", "Image saved: {0}", path);
                return path;
            }
            catch (Exception ex)
            {
                Log.WriteExceptionCatch("ImgSaveHandle", ex);
                return null;
            }
        }
        #endregion

        #region helpers
        /// <summary>The grey bytes as a 24-bit bitmap (B = G = R), which every GDI+ build encodes.</summary>
        private Bitmap ToBitmap()
        {
            Bitmap bitmap = new Bitmap(ImgWidth, ImgHeight, PixelFormat.Format24bppRgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, ImgWidth, ImgHeight), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                // One buffer spans the full stride, which GDI+ pads to a multiple of four bytes; a
                // width of 3 gives 9 pixel bytes plus 3 padding bytes that stay zero and are
                // copied with each row.
                byte[] row = new byte[data.Stride];
                for (int y = 0; y < ImgHeight; y++)
                {
                    int src = y * ImgWidth;
                    for (int x = 0; x < ImgWidth; x++)
                    {
                        byte v = ImgData[src + x];
                        row[3 * x] = v;
                        row[3 * x + 1] = v;
                        row[3 * x + 2] = v;
                    }
                    Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), data.Stride);
                }
            }
            finally
            {
                // UnlockBits runs even if a copy throws, so the bitmap is not left locked when the
                // exception reaches SaveToFile.
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }

        private static string CleanName(string name)
        {
            char[] chars = name.ToCharArray();
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0 || chars[i] == '\\' || chars[i] == ':' || chars[i] == '*'
                    || chars[i] == '?' || chars[i] == '"' || chars[i] == '<' || chars[i] == '>' || chars[i] == '|')
                    chars[i] = '_';
            }
            return new string(chars);
        }
        #endregion
    }
}
