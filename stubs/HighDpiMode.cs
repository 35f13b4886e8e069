// Stand-in for the per-process DPI mode of .NET 5+ Windows Forms, which Mono's Windows Forms lacks.
namespace System.Windows.Forms {
    internal enum HighDpiMode { SystemAware }
}

internal static class ApplicationExtensions {
    extension(System.Windows.Forms.Application) {
        /// <summary>
        /// Sets nothing and answers false: Mono has no per-process DPI mode.
        /// </summary>
        public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode highDpiMode) => false;
    }
}
