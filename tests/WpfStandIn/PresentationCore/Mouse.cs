// Test helper, not WPF: Mono has no PresentationCore, so the tests copy this assembly of the same
// name beside the programs. It holds only the wait cursor that the registry tree sets, and the
// colour types in Media.cs.
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Input
{
    public class Cursor { }

    public static class Cursors
    {
        public static Cursor Wait { get; } = new Cursor();
    }

    public static class Mouse
    {
        public static Cursor OverrideCursor { get; set; }
    }
}
