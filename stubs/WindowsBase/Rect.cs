// Stand-in for WPF's System.Windows.Rect (WindowsBase): a location and a size, and the edges derived from them.
namespace System.Windows
{
    public struct Rect
    {
        public Point Location
        {
            get { return new Point(X, Y); }
            set
            {
                X = value.X;
                Y = value.Y;
            }
        }

        public Size Size
        {
            get { return new Size(Width, Height); }
            set
            {
                Width = value.Width;
                Height = value.Height;
            }
        }

        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>
        /// Width and Height accept negative values here, whereas WPF's Rect throws
        /// ArgumentException for them.
        /// </summary>
        public double Width { get; set; }
        public double Height { get; set; }
        public double Left => X;
        public double Top => Y;
        public double Right => X + Width;
        public double Bottom => Y + Height;
    }
}
