/*
 * Stops a second server for the same application path from running by holding a named system mutex
 * derived from that path. CanRun creates and waits on the mutex, keeping it owned in the field,
 * and Dispose releases it. On macOS no mutex is created, so CanRun returns true.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace CyvaVio.Support
{
    internal sealed class SingleInstanceRunner : IDisposable
    {
        private Mutex? mutex;

        public bool CanRun(string applicationPath, int timeout)
        {
            // The name is Global\ followed by the hash-based GUID in braces, so each process for
            // the same path opens the same mutex.
            var mutexId = string.Format(CultureInfo.InvariantCulture, @"Global\{{{0}}}", GetMutexId(applicationPath));

            try
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    mutex = new Mutex(false, mutexId, out _);
                }
            }
            catch (IOException ex)
            {
                // If creating the mutex fails, the field stays null and the instance is allowed to
                // run.
                Console.WriteLine("Error creating mutex:\n{0}", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine("Error creating mutex:\n{0}", ex);
            }

            if (mutex is not null)
            {
                try
                {
                    // Try to obtain a lock within the given timeout
                    if (!mutex.WaitOne(timeout, false))
                    {
                        Console.WriteLine("Exiting because another instance is already running.");
                        mutex.Dispose();
                        mutex = null;
                        return false;
                    }
                }
                catch (AbandonedMutexException)
                {
                    // The wait still acquires the mutex when this exception is thrown, so this
                    // instance runs and owns it.
                    Console.WriteLine("Mutex was abandoned in another process.");
                }
            }

            return true;
        }

        public void Dispose()
        {
            if (mutex is not null)
            {
                mutex.ReleaseMutex();
                mutex.Dispose();
                mutex = null;
            }
        }

        /// <summary>
        /// The 16-byte MD5 of the UTF-16 path bytes becomes a GUID printed as 32 hex digits without
        /// dashes.
        /// </summary>
        private static string GetMutexId(string appPath)
            => new Guid(ComputeMD5(System.Text.Encoding.Unicode.GetBytes(appPath))).ToString("N");

        private static byte[] ComputeMD5(byte[] bytes)
        {
            using var provider = MD5.Create();
            return provider.ComputeHash(bytes);
        }
    }
}
