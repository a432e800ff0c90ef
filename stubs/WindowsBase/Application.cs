// Stand-in for WPF's System.Windows.Application (PresentationFramework). No WPF application runs here,
// so there is never a current one.
namespace System.Windows
{
    public class Application
    {
        public static Application Current => null;
    }
}
