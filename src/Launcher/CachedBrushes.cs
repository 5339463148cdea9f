using System.Windows.Media;

namespace Launcher
{
    /// <summary>
    /// Frozen brushes shared by the Main window's hover handlers. A name's suffix is the ARGB
    /// alpha in hex: WhiteA0A is white at alpha 0x0A.
    /// </summary>
    public static class CachedBrushes
    {
        /// <summary>
        /// Each brush is built once, on first use of the class, and the same instance is handed to
        /// every element that takes it.
        /// </summary>
        public static SolidColorBrush DarkBg { get; } = Make(0xFF, 34, 36, 40);
        public static SolidColorBrush DarkBgHover { get; } = Make(0xFF, 42, 44, 49);
        public static SolidColorBrush DarkerBg { get; } = Make(0xFF, 26, 27, 30);
        public static SolidColorBrush TextMain { get; } = Make(0xFF, 221, 221, 221);
        public static SolidColorBrush TextGray { get; } = Make(0xFF, 136, 136, 136);
        public static SolidColorBrush TextMuted { get; } = Make(0xFF, 85, 85, 85);
        public static SolidColorBrush RedTint { get; } = Make(0x38, 255, 59, 92);

        public static SolidColorBrush Orange { get; } = Make(0xFF, 252, 166, 63);
        /// <summary>
        /// OrangeA0F and OrangeA80 are the fill and border of the chosen scale step in PaintPreset.
        /// </summary>
        public static SolidColorBrush OrangeA0F { get; } = Make(0x0F, 252, 166, 63);
        public static SolidColorBrush OrangeA40 { get; } = Make(0x40, 252, 166, 63);
        public static SolidColorBrush OrangeA4D { get; } = Make(0x4D, 252, 166, 63);
        public static SolidColorBrush OrangeA80 { get; } = Make(0x80, 252, 166, 63);

        public static SolidColorBrush GreenA0F { get; } = Make(0x0F, 62, 176, 93);
        public static SolidColorBrush GreenA1A { get; } = Make(0x1A, 62, 176, 93);
        public static SolidColorBrush GreenA1F { get; } = Make(0x1F, 62, 176, 93);
        public static SolidColorBrush GreenA40 { get; } = Make(0x40, 62, 176, 93);

        public static SolidColorBrush WhiteA05 { get; } = Make(0x05, 255, 255, 255);
        public static SolidColorBrush WhiteA06 { get; } = Make(0x06, 255, 255, 255);
        public static SolidColorBrush WhiteA08 { get; } = Make(0x08, 255, 255, 255);
        public static SolidColorBrush WhiteA0A { get; } = Make(0x0A, 255, 255, 255);
        public static SolidColorBrush WhiteA0D { get; } = Make(0x0D, 255, 255, 255);
        public static SolidColorBrush WhiteA0F { get; } = Make(0x0F, 255, 255, 255);
        public static SolidColorBrush WhiteA14 { get; } = Make(0x14, 255, 255, 255);
        public static SolidColorBrush WhiteA1F { get; } = Make(0x1F, 255, 255, 255);

        private static SolidColorBrush Make(byte a, byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            // A frozen brush can be shared by any number of elements and threads, but changing or
            // animating it throws, so code that animates a colour must make its own brush first,
            // as ChangeForeground does.
            brush.Freeze();
            return brush;
        }
    }
}
