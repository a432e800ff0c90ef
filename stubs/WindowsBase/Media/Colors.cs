// Stand-in for WPF's System.Windows.Media.Colors (PresentationCore): the named colours the common library uses,
// with WPF's values.
namespace System.Windows.Media
{
    public static class Colors
    {
        public static Color Black => Color.FromArgb(0xFF, 0x00, 0x00, 0x00);
        public static Color Blue => Color.FromArgb(0xFF, 0x00, 0x00, 0xFF);
        public static Color Green => Color.FromArgb(0xFF, 0x00, 0x80, 0x00);
        public static Color Orange => Color.FromArgb(0xFF, 0xFF, 0xA5, 0x00);
        public static Color Purple => Color.FromArgb(0xFF, 0x80, 0x00, 0x80);
        public static Color Red => Color.FromArgb(0xFF, 0xFF, 0x00, 0x00);
    }
}
