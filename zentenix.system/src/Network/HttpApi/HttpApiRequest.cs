/*
 * Wraps one HTTP Server API configuration session: the constructor initializes the API and throws
 * if that fails, and Dispose terminates it. The helpers convert between hex thumbprints and bytes
 * and turn nonzero return codes into Win32Exception.
 */
using System;
using System.ComponentModel;
using System.Security;
using System.Text;

namespace zentenix.system.Network.HttpApi
{
    internal class HttpApiRequest : IDisposable
    {

        public HttpApiRequest()
        {
            UInt32 result = HttpApiNative.HttpInitialize(HttpApiNative.httpApiVersion, HttpApiNative.HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            ThrowWin32ExceptionIfError(result);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Calls HttpTerminate with the flag the constructor used, whatever the value of disposing.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            HttpApiNative.HttpTerminate(HttpApiNative.HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
        }

        /// <summary>
        /// Reads two hex digits per byte, so "a1FF" gives {0xA1, 0xFF}. An odd length makes the
        /// final Substring throw.
        /// </summary>
        public byte[] CertificateStringToBytes(string hex)
        {
            int length = hex.Length;
            byte[] bytes = new byte[length / 2];
            for (int i = 0; i < length; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Lower-case, two digits per byte, so {0xA1, 0x0F} gives "a10f".
        /// </summary>
        public string BytesToCertificateString(byte[] bytes)
        {
            var hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        public void ThrowWin32ExceptionIfError(uint retVal)
        {
            if (retVal != 0)
            {
                throw new System.ComponentModel.Win32Exception(Convert.ToInt32(retVal));
            }
        }

    }

}
