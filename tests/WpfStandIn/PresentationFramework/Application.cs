// Test helper, not WPF: Mono has no PresentationFramework, so the tests copy this assembly of the
// same name beside the programs. It holds only what the tested code reaches outside windows:
// Application.Current and its resource lookups, which find nothing here, the Page type and the
// system's text size.
using System.Collections.Generic;
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows
{
    public class ResourceDictionary
    {
        private readonly Dictionary<object, object> values = new Dictionary<object, object>();
        public object this[object key]
        {
            get => values.TryGetValue(key, out object value) ? value : null;
            set => values[key] = value;
        }
    }

    namespace Controls
    {
        /// <summary>Base type of the pages whose static members the tests call.</summary>
        public class Page { }
    }

    /// <summary>The system's text size, which Utils.SetFontSize takes for the default size.</summary>
    public static class SystemFonts
    {
        public static double MessageFontSize => 12;
    }

    public class Application
    {
        public Application() => Current = this;
        public static Application Current { get; set; } = new Application();
        public ResourceDictionary Resources { get; } = new ResourceDictionary();
    }
}
