/*
 * Reads the bundled PNG icon into memory and hands it to Cocoa through raw Objective-C messages:
 * the bytes become an NSData, that becomes an NSImage, and the image is set on the shared
 * NSApplication. Every exception is swallowed, so this call never stops startup.
 */
using System.Runtime.InteropServices;
using Avalonia.Platform;

namespace SslVpnClient.Mac;

/// <summary>On macOS sets the Dock icon to the app icon through the Objective-C runtime; elsewhere nothing.</summary>
internal static partial class MacDockAppearance
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    [LibraryImport(ObjC, StringMarshalling = StringMarshalling.Utf8)]
    private static partial IntPtr objc_getClass(string name);

    [LibraryImport(ObjC, StringMarshalling = StringMarshalling.Utf8)]
    private static partial IntPtr sel_registerName(string name);

    /// <summary>
    /// objc_msgSend has no fixed signature, so each call shape gets its own import: no argument,
    /// one pointer, or a pointer plus a length.
    /// </summary>
    [LibraryImport(ObjC, EntryPoint = "objc_msgSend")]
    private static partial IntPtr Send(IntPtr receiver, IntPtr selector);

    [LibraryImport(ObjC, EntryPoint = "objc_msgSend")]
    private static partial IntPtr Send(IntPtr receiver, IntPtr selector, IntPtr arg);

    [LibraryImport(ObjC, EntryPoint = "objc_msgSend")]
    private static partial IntPtr Send(IntPtr receiver, IntPtr selector, IntPtr bytes, nuint length);

    public static void ApplyBrandIcon()
    {
        if (!OperatingSystem.IsMacOS())
            return;
        try
        {
            using var asset = AssetLoader.Open(new Uri("avares://SslVpnClient.Mac/Assets/app-icon.png"));
            using var buffer = new MemoryStream();
            asset.CopyTo(buffer);
            var png = buffer.ToArray();
            // Pinning stops the garbage collector from moving the array while native code reads
            // it. dataWithBytes:length: copies the bytes, so the handle can be freed once the
            // messages return.
            var handle = GCHandle.Alloc(png, GCHandleType.Pinned);
            try
            {
                var data = Send(objc_getClass("NSData"), sel_registerName("dataWithBytes:length:"),
                    handle.AddrOfPinnedObject(), (nuint)png.Length);
                var image = Send(Send(objc_getClass("NSImage"), sel_registerName("alloc")),
                    sel_registerName("initWithData:"), data);
                var app = Send(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
                Send(app, sel_registerName("setApplicationIconImage:"), image);
            }
            finally
            {
                handle.Free();
            }
        }
        catch (Exception)
        {
            // the Dock keeps the bundle's icon
        }
    }
}
