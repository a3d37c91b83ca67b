/*
 * Declares P/Invoke entry points for CoreFoundation and objc_msgSend, plus helpers that build
 * CoreFoundation strings and arrays and release them. Each objc_msgSend import fixes one argument
 * and return shape, because the message call must be declared with the exact signature of the
 * method it reaches. Objects from the Create helpers belong to the caller, who frees them with
 * CFRelease.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace CyvaVio.MacOS
{
    public static class NativeMethods
    {
        private const string CoreFoundationLibrary = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

        [DllImport(CoreFoundationLibrary, CharSet = CharSet.Unicode)]
        internal static extern IntPtr CFStringCreateWithCharacters(IntPtr allocator, string str, long count);

        [DllImport(CoreFoundationLibrary)]
        unsafe private static extern IntPtr CFArrayCreate(IntPtr allocator, IntPtr values, long numValues, IntPtr callbackStruct);

        [DllImport(CoreFoundationLibrary, EntryPoint = "CFRelease")]
        private static extern void CFRelease_Internal(IntPtr handle);

        [DllImport(CoreFoundationLibrary, EntryPoint = "objc_msgSend")]
        internal static extern IntPtr objc_msgSend_retIntPtr(IntPtr target, IntPtr selector);

        [DllImport(CoreFoundationLibrary, EntryPoint = "objc_msgSend")]
        internal static extern void objc_msgSend_retVoid_IntPtr_IntPtr(IntPtr target, IntPtr selector, IntPtr param1, IntPtr param2);

        [DllImport(CoreFoundationLibrary, EntryPoint = "objc_msgSend")]
        internal static extern IntPtr objc_msgSend_retIntPtr_IntPtr(IntPtr target, IntPtr selector, IntPtr param);

        [DllImport(CoreFoundationLibrary, EntryPoint = "objc_msgSend")]
        internal static extern void objc_msgSend_retVoid(IntPtr target, IntPtr selector);

        /// <summary>
        /// The return is marshaled as a single byte to match the Objective-C BOOL.
        /// </summary>
        [DllImport(CoreFoundationLibrary, EntryPoint = "objc_msgSend")]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool objc_msgSend_retBool_IntPtr_IntPtr_IntPtr(IntPtr target, IntPtr selector, IntPtr param1, IntPtr param2, IntPtr param3);

        public static IntPtr CreateCFString(string aString)
        {
            // The count is the UTF-16 length, matching the CharSet.Unicode marshaling. aString
            // must not be null, since its Length is read.
            return CFStringCreateWithCharacters(IntPtr.Zero, aString, aString.Length);
        }

        public static IntPtr CreateCFArray(IntPtr[] objects)
        {
            unsafe
            {
                // Pins the managed array only for the duration of the CFArrayCreate call. A zero
                // callback pointer passes no retain or release callbacks for the values.
                fixed (IntPtr* pObjects = objects)
                {
                    return CFArrayCreate(IntPtr.Zero, (IntPtr)pObjects, objects.Length, IntPtr.Zero);
                }
            }
        }

        public static void CFRelease(IntPtr handle)
        {
            // Zero handles are skipped, so callers may pass the result of a Create call that
            // returned nothing.
            if (handle != IntPtr.Zero)
            {
                CFRelease_Internal(handle);
            }
        }
    }
}
