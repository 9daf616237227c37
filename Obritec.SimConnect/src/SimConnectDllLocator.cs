using System.Reflection;
using System.Runtime.InteropServices;

namespace Obritec.SimConnect;

/// <summary>
/// Resolves <c>SimConnect.dll</c> at runtime, trying known locations before letting the
/// process loader look at the exe folder / system paths, so that the copy shipped with the
/// MSFS 2024 SDK is preferred over a possibly stale bundled copy.
///
/// Register once at process start. Code that runs without calling Register is unaffected — it
/// just uses the default loader order.
/// </summary>
public static class SimConnectDllLocator {
    public const string DefaultSdkDllPath = @"C:\MSFS 2024 SDK\SimConnect SDK\lib\SimConnect.dll";

    private static string? _configuredPath;
    private static int _registered;

    /// <summary>
    /// Install the assembly-level resolver. Safe to call more than once (only registers once).
    /// Pass an explicit <paramref name="configuredPath"/> to steer it, or rely on the probe order:
    ///   1. the configured path, then
    ///   2. the MSFS 2024 SDK default (<see cref="DefaultSdkDllPath"/>), then
    ///   3. let the loader do its usual thing (path, app base, references, …).
    /// </summary>
    public static void Register(string? configuredPath = null) {
        // The path is stored before the once-only check, so a later Register call with a path still
        // changes which path future resolutions probe; null, as SimConnection.Start passes, keeps it.
        _configuredPath = configuredPath ?? _configuredPath;
        // Interlocked.Exchange lets exactly one caller install the resolver. SetDllImportResolver
        // throws if it is set twice for the same assembly.
        if (Interlocked.Exchange(ref _registered, 1) == 1) {
            return;
        }

        NativeLibrary.SetDllImportResolver(typeof(SimConnectDllLocator).Assembly, Resolve);
    }

    /// <summary>The path that would be used, or null if none of the probes exist. Handy for logging.</summary>
    public static string? ProbePath() {
        if (_configuredPath is not null && File.Exists(_configuredPath)) {
            return _configuredPath;
        }

        if (File.Exists(DefaultSdkDllPath)) {
            return DefaultSdkDllPath;
        }

        return null;
    }

    private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath) {
        // Both the name with and without the extension are matched, since an import may name the
        // library either way.
        if (!libraryName.Equals("SimConnect.dll", StringComparison.OrdinalIgnoreCase) &&
            !libraryName.Equals("SimConnect", StringComparison.OrdinalIgnoreCase)) {
            // Returning zero for other libraries hands them to the default loader unchanged.
            return IntPtr.Zero;
        }

        var path = ProbePath();
        // A probe that exists but fails to load falls through, so the default search order still
        // gets its chance.
        if (path is not null && NativeLibrary.TryLoad(path, out var handle)) {
            return handle;
        }

        // Zero makes the runtime continue with its usual search of the app folder and system
        // paths.
        return IntPtr.Zero;
    }
}
