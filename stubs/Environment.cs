// Stand-in for .NET's Environment.ProcessPath: under Mono, Polyfill's names the mono runtime, not the program.
namespace SydaRen.Player;

internal static class EnvironmentExtensions {
    extension(System.Environment) {
        /// <summary>
        /// The program's executable; under Mono the first command-line argument is its full path.
        /// </summary>
        public static string? ProcessPath => System.Environment.GetCommandLineArgs()[0];
    }
}
