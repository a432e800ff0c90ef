// Stand-in for WPF's System.Windows.Size (WindowsBase): the members the common library calls.
namespace System.Windows
{
    public struct Size
    {
        public Size(double width, double height)
        {
            if (width < 0 || height < 0)
            {
                throw new ArgumentException("Width and Height cannot be negative.");
            }
            Width = width;
            Height = height;
        }

        public double Width { get; set; }
        public double Height { get; set; }
    }
}
