// Test helper, not WPF: the two colour types that the program's default colours are made of
// (Utils.DefaultColors), so the tests read those colours with the types the code casts them to.
namespace System.Windows.Media
{
    public struct Color
    {
        public static Color FromRgb(byte r, byte g, byte b) => new Color();
    }

    public class SolidColorBrush
    {
        public SolidColorBrush(Color color) { }
    }
}
