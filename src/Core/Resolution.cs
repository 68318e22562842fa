using System;

namespace BrideNex.Core
{
    /// <summary>
    /// Разрешение экрана; в подписи к известным пропорциям добавляется
    /// соотношение сторон.
    /// </summary>
    public struct Resolution : IEquatable<Resolution>
    {
        public int Width;
        public int Height;

        public Resolution(int w, int h) { Width = w; Height = h; }

        public bool Equals(Resolution o) => o.Width == Width && o.Height == Height;
        public override bool Equals(object? o) => o is Resolution r && Equals(r);
        /// <summary>
        /// Width is multiplied before the XOR, so 800x600 and 600x800 usually hash differently.
        /// </summary>
        public override int GetHashCode() => Width * 397 ^ Height;

        public override string ToString()
        {
            var ratio = Ratio(Width, Height);
            return ratio is null
                ? $"{Width} x {Height}"
                : $"{Width} x {Height}  ({ratio})";
        }

        private static string? Ratio(int w, int h)
        {
            if (w <= 0 || h <= 0) return null;
            double r = (double)w / h;
            // A ratio within 0.01 of a known one is labelled; 21:9 gets 0.04 because sizes like
            // 2560x1080 (2.37) are near, not exactly 21:9.
            return Math.Abs(r - 4.0 / 3) < 0.01 ? "4:3"
                 : Math.Abs(r - 16.0 / 9) < 0.01 ? "16:9"
                 : Math.Abs(r - 16.0 / 10) < 0.01 ? "16:10"
                 : Math.Abs(r - 21.0 / 9) < 0.04 ? "21:9"
                 : null;
        }
    }
}
