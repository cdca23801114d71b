/*
 * Installs a resolver once, so the openconnect import loads a concrete file. It then calls into
 * the library to log its version, which also forces the load to happen early.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using SslVpnClient.Mac.Vpn;

namespace SslVpnClient.Mac.Native;

/// <summary>
/// Points DllImport("openconnect") at the helper's library folder when it is installed, else at
/// the system library, loads it and logs its version.
/// </summary>
internal static partial class NativeLibraryBootstrap
{
    private const string LibraryName = "openconnect";
    private static bool _resolverSet;

    [LibraryImport(LibraryName)]
    private static partial IntPtr openconnect_get_version();

    public static void Initialize(ILogger? logger)
    {
        // SetDllImportResolver throws if it is set twice for one assembly, so the flag makes
        // repeated Initialize calls harmless. The resolver must be in place before the first
        // openconnect call.
        if (!_resolverSet)
        {
            NativeLibrary.SetDllImportResolver(typeof(NativeLibraryBootstrap).Assembly, Resolve);
            _resolverSet = true;
        }

        var version = Marshal.PtrToStringUTF8(openconnect_get_version());
        logger?.LogInformation("openconnect {Version}", version);
    }

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Other library names return zero, so the runtime falls back to its default search. The
        // bare file name lets the system loader search its own paths.
        if (name != LibraryName)
            return IntPtr.Zero;
        var file = OperatingSystem.IsMacOS() ? "libopenconnect.5.dylib" : "libopenconnect.so.5";
        var local = Path.Combine(HelperInstall.LibDir, file);
        return NativeLibrary.Load(File.Exists(local) ? local : file);
    }
}
