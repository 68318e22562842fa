/*
 * Reads and writes float values at fixed offsets in the game executable: a camera distance, a set
 * of eight clipping values and a roof value. Detect recognises the file only when the camera value
 * lies in range and all eight clipping values match either the fixed or the original set;
 * otherwise Known stays false and Problem says why. Apply runs Detect first, refuses an
 * unrecognised file, and then writes only the groups that differ from what Detect found.
 */
using System;
using System.IO;
using System.Linq;

namespace BrideNex.Core
{
    /// <summary>
    /// Три правки WE9LEK.exe: дальность камеры, восемь полей отсечения стадиона
    /// и значение крыши. Прежде чем писать, текущие значения проверяются на
    /// совпадение с известными.
    /// </summary>
    public static class ExePatch
    {
        public const long ZoomOffset = 0x4E5342;
        /// <summary>
        /// Camera range used both to clamp requested values and to judge whether the value read
        /// looks plausible.
        /// </summary>
        public const int ZoomDefault = 1430, ZoomMin = 600, ZoomMax = 2400;

        /// <summary>Восемь адресов float: исправленное значение и исходное.</summary>
        private static readonly (long Off, float Fixed, float Broken)[] Clipping =
        {
            (0x6E72EC, -6144, 3000),
            (0x6E7320, 5632, -2000),
            (0x6E7334, -13337, 8600),
            (0x6E7338, -12288, 11000),
            (0x6E733C, 13433, -8600),
            (0x6E7340, 13337, -11000),
            (0x6E736C, 13433, -7000),
            (0x6E737C, 5632, 2500),
        };

        private const long RoofOffset = 0x6E72F4;
        private const float RoofOn = -1f, RoofOff = -0.10471976f;

        public class State
        {
            public bool Known { get; set; }
            public string? Problem { get; set; }
            public int Zoom { get; set; }
            public bool ClippingFixed { get; set; }
            public bool RoofAdded { get; set; }
        }

        public static State Detect(string exePath)
        {
            var s = new State();
            try
            {
                using var fs = File.OpenRead(exePath);
                // The clipping offset furthest into the file plus its 4 bytes; the camera and roof
                // offsets are smaller, so this one check covers every read.
                long need = Clipping.Max(c => c.Off) + 4;
                if (fs.Length < need) { s.Problem = "файл короче, чем ожидалось"; return s; }

                float z = ReadFloat(fs, ZoomOffset);
                // Written as a negated range test so NaN, which fails every comparison, also
                // counts as out of range.
                if (!(z >= ZoomMin && z <= ZoomMax)) { s.Problem = $"по адресу камеры лежит {z:0.###}, а не похожее на дальность значение"; return s; }
                s.Zoom = (int)Math.Round(z);

                int fixedN = 0, brokenN = 0;
                foreach (var (off, f, b) in Clipping)
                {
                    float v = ReadFloat(fs, off);
                    if (Near(v, f)) fixedN++;
                    else if (Near(v, b)) brokenN++;
                }
                // A mixed set, e.g. 5 fixed and 3 original values, makes the file unrecognised.
                if (fixedN != Clipping.Length && brokenN != Clipping.Length)
                { s.Problem = "значения отсечения стадиона не совпали ни с одним известным набором"; return s; }
                s.ClippingFixed = fixedN == Clipping.Length;

                float r = ReadFloat(fs, RoofOffset);
                // Any value other than RoofOn, including unknown ones, reads as not added.
                s.RoofAdded = Near(r, RoofOn);
                s.Known = true;
                return s;
            }
            catch (Exception ex)
            {
                s.Problem = ex.Message;
                return s;
            }
        }

        /// <summary>Записывает только то, что отличается от текущего состояния.</summary>
        public static bool Apply(string exePath, int zoom, bool clippingFixed, bool roofAdded)
        {
            var st = Detect(exePath);
            if (!st.Known) throw new InvalidOperationException("Не удалось опознать WE9LEK.exe: " + st.Problem);

            // Out-of-range requests are clamped, e.g. 3000 becomes 2400.
            zoom = Math.Clamp(zoom, ZoomMin, ZoomMax);
            bool touched = false;
            // Opened exclusively only after Detect has closed its own handle.
            using var fs = new FileStream(exePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

            // Compared with the rounded value Detect read, so a stored 1430.3 with a request of
            // 1430 is left alone.
            if (st.Zoom != zoom)
            {
                WriteFloat(fs, ZoomOffset, zoom);
                touched = true;
            }
            if (st.ClippingFixed != clippingFixed)
            {
                // All eight values are written together so the next Detect sees one complete set.
                foreach (var (off, f, b) in Clipping)
                    WriteFloat(fs, off, clippingFixed ? f : b);
                touched = true;
            }
            if (st.RoofAdded != roofAdded)
            {
                WriteFloat(fs, RoofOffset, roofAdded ? RoofOn : RoofOff);
                touched = true;
            }
            return touched;
        }

        private static bool Near(float a, float b) => Math.Abs(a - b) < 0.01f;

        private static float ReadFloat(FileStream fs, long offset)
        {
            var b = new byte[4];
            fs.Position = offset;
            // A short read throws, which Detect turns into Problem.
            if (fs.Read(b, 0, 4) != 4) throw new IOException("не удалось прочитать 4 байта");
            return BitConverter.ToSingle(b, 0);
        }

        private static void WriteFloat(FileStream fs, long offset, float value)
        {
            fs.Position = offset;
            fs.Write(BitConverter.GetBytes(value), 0, 4);
        }
    }
}
