/*
 * Moves a file or directory to the macOS Trash through Objective-C messages. The path becomes a
 * CoreFoundation string, then an NSURL, which is handed to the shared NSFileManager. Selectors are
 * looked up by name on each call through GetSelector, and each CoreFoundation string created here
 * is released right after use.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace CyvaVio.MacOS
{
    internal static class AppKitWrapper
    {
        private const string FoundationFramework = "/System/Library/Frameworks/Foundation.framework/Foundation";

        [DllImport(FoundationFramework, EntryPoint = "objc_getClass", CharSet = CharSet.Ansi)]
        public static extern IntPtr objc_getClass(string name);

        [DllImport(FoundationFramework, EntryPoint = "NSSelectorFromString")]
        public static extern IntPtr NSSelectorFromString(IntPtr cfstr);

        /// <summary>
        /// Returns the bool from trashItemAtURL:resultingItemURL:error:. Both zero pointers mean
        /// neither the new location nor an error object is returned, so a failure shows only as
        /// false.
        /// </summary>
        public static bool MoveToRecycleBin(string path)
        {
            IntPtr pathString = NativeMethods.CreateCFString(path);
            IntPtr fileUrl = NativeMethods.objc_msgSend_retIntPtr_IntPtr(objc_getClass("NSURL"), GetSelector("fileURLWithPath:"), pathString);
            NativeMethods.CFRelease(pathString);

            return NativeMethods.objc_msgSend_retBool_IntPtr_IntPtr_IntPtr(
               NativeMethods.objc_msgSend_retIntPtr(objc_getClass("NSFileManager"), GetSelector("defaultManager")),
               GetSelector("trashItemAtURL:resultingItemURL:error:"),
               fileUrl,
               IntPtr.Zero,
               IntPtr.Zero);
        }

        private static IntPtr GetSelector(string name)
        {
            IntPtr cfName = NativeMethods.CreateCFString(name);
            IntPtr selector = NSSelectorFromString(cfName);
            NativeMethods.CFRelease(cfName);

            return selector;
        }
    }
}
