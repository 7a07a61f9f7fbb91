/*
 * Declares the Windows HTTP Server API (httpapi.dll) entry points, constants and structures used
 * to read and change HTTP service configuration. It also converts between .NET IPEndPoint values
 * and the raw socket-address bytes that those structures point to. Callers initialize the API with
 * httpApiVersion and HTTP_INITIALIZE_CONFIG, lay out a key or param structure in unmanaged memory,
 * and pass it to the set, delete or query call. Each call returns a Win32 error code, which is
 * compared against the constants here. CreateSockAddrStructure produces pinned sockaddr bytes for
 * outgoing keys, and ReadSockaddrStructure decodes the sockaddr that a query result points to.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace zentenix.system.Network.HttpApi
{
    internal static class HttpApiNative
    {

        /// <summary>
        /// API version 2.0, passed to HttpInitialize together with HTTP_INITIALIZE_CONFIG.
        /// </summary>
        internal static readonly HTTPAPI_VERSION httpApiVersion = new HTTPAPI_VERSION(2, 0);

        /// <summary>
        /// Same value as HTTP_FLAGS.HTTP_INITIALIZE_CONFIG, kept as a plain uint because
        /// HttpInitialize and HttpTerminate take their flags as uint.
        /// </summary>
        internal const uint HTTP_INITIALIZE_CONFIG = 0x00000002;

        internal enum HTTP_FLAGS : uint
        {
            HTTP_INITIALIZE_SERVER = 0x00000001,
            HTTP_INITIALIZE_CONFIG = 0x00000002
        }
        /// <summary>
        /// Bit flags for HTTP_SERVICE_CONFIG_SSL_PARAM.DefaultFlags. Each is a distinct power of
        /// two, so they can be combined with bitwise OR; for example DISABLE_LEGACY_TLS |
        /// DISABLE_TLS12 gives 0x1400.
        /// </summary>
        internal const uint HTTP_SERVICE_CONFIG_SSL_FLAG_NONE = 0x00000000;
        internal const uint HTTP_SERVICE_CONFIG_SSL_FLAG_USE_DS_MAPPER = 0x00000001;
        internal const uint HTTP_SERVICE_CONFIG_SSL_FLAG_NEGOTIATE_CLIENT_CERT = 0x00000002;
        internal const uint HTTP_SERVICE_CONFIG_SSL_FLAG_NO_RAW_FILTER = 0x00000004;
        internal const uint HTTP_SERVICE_CONFIG_SSL_FLAG_REJECT = 0x00000008;
        internal const uint HTTP_SERVICE_CONFIG_SSL_FLAG_DISABLE_HTTP2 = 0x00000010;
        internal const uint HTTP_SERVICE_CONFIG_SSL_FLAG_DISABLE_QUIC = 0x00000020;
        internal const uint HTTP_SERVICE_CONFIG_SSL_FLAG_DISABLE_TLS13 = 0x00000040;
        internal const uint HTTP_SERVICE_CONFIG_SSL_FLAG_DISABLE_OCSP_STAPLING = 0x00000080;
        internal const uint HTTP_SERVICE_CONFIG_SSL_FLAG_ENABLE_TOKEN_BINDING = 0x00000100;
        internal const uint HTTP_SERVICE_CONFIG_SSL_FLAG_LOG_EXTENDED_EVENTS = 0x00000200;
        internal const uint HTTP_SERVICE_CONFIG_SSL_FLAG_DISABLE_LEGACY_TLS = 0x00000400;
        internal const uint HTTP_SERVICE_CONFIG_SSL_FLAG_ENABLE_SESSION_TICKET = 0x00000800;
        internal const uint HTTP_SERVICE_CONFIG_SSL_FLAG_DISABLE_TLS12 = 0x00001000;

        /// <summary>
        /// Win32 error codes returned directly by the Http* functions below; callers compare the
        /// return value with these rather than reading the last error. ERROR_INSUFFICIENT_BUFFER
        /// marks the size-probe step of a query, ERROR_ALREADY_EXISTS an existing binding,
        /// ERROR_FILE_NOT_FOUND a missing one, and ERROR_NO_MORE_ITEMS the end of an enumeration.
        /// </summary>
        internal const uint ERROR_SUCCESS = 0;
        internal const uint ERROR_FILE_NOT_FOUND = 2;
        internal const uint ERROR_ACCESS_DENIED = 5;
        internal const uint ERROR_INVALID_PARAMETER = 87;
        internal const uint ERROR_INSUFFICIENT_BUFFER = 122;
        internal const uint ERROR_ALREADY_EXISTS = 183;
        internal const uint ERROR_MORE_DATA = 234;
        internal const uint ERROR_NO_MORE_ITEMS = 259;

        /// <summary>
        /// Must succeed before any configuration call. Each successful call is paired with
        /// HttpTerminate using the same flags.
        /// </summary>
        [DllImport(@"httpapi.dll", SetLastError = true)]
        internal static extern UInt32 HttpInitialize(HTTPAPI_VERSION version, uint flags, IntPtr pReserved);

        /// <summary>
        /// Adds a configuration record. pConfigInformation points to an unmanaged *_SET structure
        /// of the type matching configId, and configInformationLength is its size in bytes.
        /// </summary>
        [DllImport(@"httpapi.dll", SetLastError = true)]
        internal static extern UInt32 HttpSetServiceConfiguration(IntPtr serviceIntPtr, HTTP_SERVICE_CONFIG_ID configId, IntPtr pConfigInformation, Int32 configInformationLength, IntPtr pOverlapped);

        /// <summary>
        /// Takes the same arguments as HttpSetServiceConfiguration; the record to remove is
        /// identified by the key inside the passed set.
        /// </summary>
        [DllImport(@"httpapi.dll", SetLastError = true)]
        internal static extern UInt32 HttpDeleteServiceConfiguration(IntPtr serviceIntPtr, HTTP_SERVICE_CONFIG_ID configId, IntPtr pConfigInformation, Int32 configInformationLength, IntPtr pOverlapped);

        [DllImport(@"httpapi.dll", SetLastError = true)]
        internal static extern UInt32 HttpTerminate(uint Flags, IntPtr pReserved);

        /// <summary>
        /// Reads configuration into pOutputConfigInfo. When that buffer is missing or too small, it
        /// returns ERROR_INSUFFICIENT_BUFFER and reports the needed size through pReturnLength,
        /// which callers use to allocate a buffer and call again.
        /// </summary>
        [DllImport(@"httpapi.dll", SetLastError = true)]
        internal static extern UInt32 HttpQueryServiceConfiguration(IntPtr serviceIntPtr, HTTP_SERVICE_CONFIG_ID configId, IntPtr pInputConfigInfo, Int32 inputConfigInfoLength, IntPtr pOutputConfigInfo, Int32 outputConfigInfoLength, [Optional] out Int32 pReturnLength, IntPtr pOverlapped);

        /// <summary>
        /// Two 16-bit fields, four bytes in all, kept adjacent by Pack = 2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        internal struct HTTPAPI_VERSION
        {
            public ushort HttpApiMajorVersion;
            public ushort HttpApiMinorVersion;

            public HTTPAPI_VERSION(ushort majorVersion, ushort minorVersion)
            {
                HttpApiMajorVersion = majorVersion;
                HttpApiMinorVersion = minorVersion;
            }
        }

        /// <summary>
        /// The native API receives these as integers, so member order fixes the values: SSLCertInfo
        /// is 1, UrlAclInfo 2 and SslSniCertInfo 5. Reordering or inserting members changes what is
        /// sent.
        /// </summary>
        internal enum HTTP_SERVICE_CONFIG_ID
        {
            HttpServiceConfigIPListenList = 0,
            HttpServiceConfigSSLCertInfo,
            HttpServiceConfigUrlAclInfo,
            HttpServiceConfigTimeout,
            HttpServiceConfigCache,
            HttpServiceConfigSslSniCertInfo,
            HttpServiceConfigMax
        }

        /// <summary>
        /// Exact (0) looks up one record by its key, while Next (1) walks the records by the index
        /// in dwToken.
        /// </summary>
        internal enum HTTP_SERVICE_CONFIG_QUERY_TYPE
        {
            HttpServiceConfigQueryExact = 0,
            HttpServiceConfigQueryNext,
            HttpServiceConfigQueryMax
        }

        /// <summary>
        /// Marshalled field by field in declaration order, so order and types must match the native
        /// structure. The three string fields become pointers to unmanaged UTF-16 strings when
        /// copied with Marshal.StructureToPtr, and pSslHash points to SslHashLength bytes of
        /// certificate hash.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct HTTP_SERVICE_CONFIG_SSL_PARAM
        {
            public Int32 SslHashLength;
            public IntPtr pSslHash;
            public Guid AppId;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pSslCertStoreName;
            public uint DefaultCertCheckMode;
            public Int32 DefaultRevocationFreshnessTime;
            public Int32 DefaultRevocationUrlRetrievalTimeout;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDefaultSslCtlIdentifier;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDefaultSslCtlStoreName;
            public uint DefaultFlags;
        }

        /// <summary>
        /// Holds only a pointer to a sockaddr. The memory it points to belongs to the caller and
        /// must stay pinned or allocated until the native call that reads it returns.
        /// </summary>
        internal struct HTTP_SERVICE_CONFIG_SSL_KEY
        {
            public IntPtr pIpPort;

            public HTTP_SERVICE_CONFIG_SSL_KEY(IntPtr pIpPort)
            {
                this.pIpPort = pIpPort;
            }
        }

        internal struct HTTP_SERVICE_CONFIG_SSL_SET
        {
            public HTTP_SERVICE_CONFIG_SSL_KEY KeyDesc;
            public HTTP_SERVICE_CONFIG_SSL_PARAM ParamDesc;
        }

        /// <summary>
        /// dwToken is the zero-based record index used with HttpServiceConfigQueryNext; it stays
        /// zero for exact queries.
        /// </summary>
        internal struct HTTP_SERVICE_CONFIG_SSL_QUERY
        {
            public HTTP_SERVICE_CONFIG_QUERY_TYPE QueryDesc;
            public HTTP_SERVICE_CONFIG_SSL_KEY KeyDesc;
            public uint dwToken;
        }

        /// <summary>
        /// Unlike HTTP_SERVICE_CONFIG_SSL_KEY, the address is embedded by value as a
        /// SOCKADDR_STORAGE rather than referenced by pointer, and Host carries a host name.
        /// </summary>
        internal struct HTTP_SERVICE_CONFIG_SSL_SNI_KEY
        {
            public SOCKADDR_STORAGE IpPort;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Host;
        }

        internal struct HTTP_SERVICE_CONFIG_SSL_SNI_SET
        {
            public HTTP_SERVICE_CONFIG_SSL_SNI_KEY KeyDesc;
            public HTTP_SERVICE_CONFIG_SSL_PARAM ParamDesc;
        }

        internal struct HTTP_SERVICE_CONFIG_SSL_SNI_QUERY
        {
            public HTTP_SERVICE_CONFIG_QUERY_TYPE QueryDesc;
            public HTTP_SERVICE_CONFIG_SSL_SNI_KEY KeyDesc;
            public uint dwToken;
        }

        /// <summary>
        /// After marshalling, the URL reservation key and its parameter are each a single UTF-16
        /// string pointer.
        /// </summary>
        internal struct HTTP_SERVICE_CONFIG_URLACL_KEY
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pUrlPrefix;
        }

        internal struct HTTP_SERVICE_CONFIG_URLACL_PARAM
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pStringSecurityDescriptor;
        }

        internal struct HTTP_SERVICE_CONFIG_URLACL_SET
        {
            public HTTP_SERVICE_CONFIG_URLACL_KEY KeyDesc;
            public HTTP_SERVICE_CONFIG_URLACL_PARAM ParamDesc;
        }

        internal struct HTTP_SERVICE_CONFIG_URLACL_QUERY
        {
            public HTTP_SERVICE_CONFIG_QUERY_TYPE QueryDesc;
            public HTTP_SERVICE_CONFIG_URLACL_KEY KeyDesc;
            public uint dwToken;
        }

        /// <summary>
        /// 128 bytes in all: a 2-byte family, 6 bytes that hold the port and address for IPv4, an
        /// 8-byte alignment field and 112 bytes of padding.
        /// </summary>
        internal struct SOCKADDR_STORAGE
        {
            public short ss_family;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] __ss_pad1;
            public Int64 __ss_align;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 112)]
            public byte[] __ss_pad2;
        }

        /// <summary>
        /// Serializes ipAddress and port to socket-address bytes and pins them, so their address
        /// can be stored in HTTP_SERVICE_CONFIG_SSL_KEY.pIpPort. The caller owns the returned
        /// handle and must Free it after the native call. IPAddress.Parse throws on an unparseable
        /// address, and IPEndPoint throws for a port outside 0 to 65535.
        /// </summary>
        internal static GCHandle CreateSockAddrStructure(string ipAddress, int port)
        {
            var ipEndPoint = new IPEndPoint(IPAddress.Parse(ipAddress), port);
            SocketAddress socketAddress = ipEndPoint.Serialize();

            // The length follows the address family: 16 bytes for IPv4 and 28 for IPv6.
            var socketAddressBytes = new byte[socketAddress.Size];
            var socketAddressHandle = GCHandle.Alloc(socketAddressBytes, GCHandleType.Pinned);

            for (var i = 0; i < socketAddress.Size; i++)
            {
                socketAddressBytes[i] = socketAddress[i];
            }

            return socketAddressHandle;
        }

        /// <summary>
        /// Builds an IPv4 wildcard-address storage structure for port. It copies bytes 2 to 7 of
        /// the serialized endpoint, which hold the port in network byte order followed by the four
        /// address bytes, into __ss_pad1. For port 443 (0x01BB), pad1 becomes 01 BB 00 00 00 00;
        /// ReadSockAddrStorageStructure reverses this.
        /// </summary>
        internal static SOCKADDR_STORAGE CreateSockAddrStorageStructure(int port)
        {
            var sockAddrStorageStructure = new SOCKADDR_STORAGE()
            {
                ss_family = (short)AddressFamily.InterNetwork
            };

            SocketAddress socketAddress = new IPEndPoint(IPAddress.Any, port).Serialize();

            sockAddrStorageStructure.__ss_pad1 = new byte[6];
            for (var i = 0; i < sockAddrStorageStructure.__ss_pad1.Length; i++)
            {
                sockAddrStorageStructure.__ss_pad1[i] = socketAddress[i + 2];
            }

            return sockAddrStorageStructure;
        }

        /// <summary>
        /// Decodes a native sockaddr into an IPEndPoint. The first 16-bit field is the address
        /// family and decides how many bytes are copied, so the pointer must reference at least 16
        /// readable bytes for IPv4 or 28 for IPv6.
        /// </summary>
        internal static IPEndPoint ReadSockaddrStructure(IntPtr pSockaddrStructure)
        {
            var addressFamily = (AddressFamily)Marshal.ReadInt16(pSockaddrStructure);

            int socketAddressBufferSize;
            IPEndPoint ipEndPoint;

            if (addressFamily == AddressFamily.InterNetwork)
            {
                socketAddressBufferSize = 16;
                ipEndPoint = new IPEndPoint(IPAddress.Any, 0);
            }
            else if (addressFamily == AddressFamily.InterNetworkV6)
            {
                socketAddressBufferSize = 28;
                ipEndPoint = new IPEndPoint(IPAddress.IPv6Any, 0);
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(pSockaddrStructure), "Unknown address family");
            }

            var socketAddressBytes = new byte[socketAddressBufferSize];
            Marshal.Copy(pSockaddrStructure, socketAddressBytes, 0, socketAddressBufferSize);

            // The copied bytes include the family field, so the Unspecified family given here is
            // overwritten and Create sees the real family.
            var socketAddress = new SocketAddress(AddressFamily.Unspecified, socketAddressBufferSize);
            for (var i = 0; i < socketAddressBufferSize; i++)
            {
                socketAddress[i] = socketAddressBytes[i];
            }

            // Create, called on an endpoint of the matching family, rebuilds the address and port
            // from those bytes.
            return (IPEndPoint)ipEndPoint.Create(socketAddress);
        }

        internal static IPEndPoint ReadSockAddrStorageStructure(SOCKADDR_STORAGE sockAddrStorageStructure)
        {
            if (sockAddrStorageStructure.ss_family == (short)AddressFamily.InterNetwork)
            {
                var socketAddressBufferSize = 8;
                var socketAddress = new SocketAddress(AddressFamily.InterNetwork, socketAddressBufferSize);
                socketAddress[0] = (byte)AddressFamily.InterNetwork;
                socketAddress[1] = 0;

                for (var i = 2; i < socketAddressBufferSize; i++)
                {
                    socketAddress[i] = sockAddrStorageStructure.__ss_pad1[i - 2];
                }

                return (IPEndPoint)new IPEndPoint(IPAddress.Any, 0).Create(socketAddress);
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(sockAddrStorageStructure), "Unknown address family");
            }
        }

    }
}
