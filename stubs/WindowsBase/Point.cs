// Stand-in for WPF's System.Windows.Point (WindowsBase): the members the common library calls.
namespace System.Windows
{
    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }
}
