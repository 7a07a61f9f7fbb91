/*
 * Wraps one block of unmanaged memory from Marshal.AllocHGlobal: the constructors allocate a given
 * size, or allocate and fill it from a byte array. Copy and ExtractData move bytes in and out of
 * the block, and Dispose frees it.
 */
using System;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace zentenix.system.Security.CNGDPAPI
{
    internal class SafeIntPtr : IDisposable
    {
        public IntPtr InnerPointer;

        public SafeIntPtr() { }

        public SafeIntPtr(int length)
        {
            Allocate(length);
        }

        public SafeIntPtr(byte[] pointerData)
        {
            Allocate(pointerData.Length);
            System.Runtime.InteropServices.Marshal.Copy(pointerData, 0, InnerPointer, pointerData.Length);
        }

        public void Dispose()
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(InnerPointer);
        }

        public void Allocate(int length)
        {
            this.InnerPointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(length);
        }

        public void Copy(byte[] dataToCopy)
        {
            System.Runtime.InteropServices.Marshal.Copy(dataToCopy, 0, InnerPointer, dataToCopy.Length);
        }

        /// <summary>
        /// The caller supplies the length, and the allocated size is not recorded anywhere, so the
        /// length must not exceed what was allocated.
        /// </summary>
        public byte[] ExtractData(int length)
        {
            byte[] safeData = new byte[length];
            System.Runtime.InteropServices.Marshal.Copy(InnerPointer, safeData, 0, length);
            return safeData;
        }
    }
}
