/*
 * Manages Windows HTTP Server API SSL certificate bindings for an IP address and port: binding a
 * certificate by thumbprint, looking up one binding, listing all of them and removing one. Each
 * public method opens its own HttpApiRequest session in a using block and builds the native key or
 * query structure with HttpApiNative. It then copies that structure into CoTaskMem, calls the
 * native function, and frees pinned handles and unmanaged buffers in finally blocks. Queries
 * follow two steps: a first call with an empty buffer returns the needed size, and a second call
 * with an allocated buffer returns an HTTP_SERVICE_CONFIG_SSL_SET that is decoded into
 * SslCertificateInfo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace zentenix.system.Network.HttpApi
{

    [SuppressMessage("Interoperability", "CA1416:Plattformkompatibilität überprüfen", Justification = "System is windows only")]
    public static class IPAddressBinding
    {

        /// <summary>
        /// Result type of the query methods; it adds the bound address, as text, to the members
        /// inherited from CertificateBindingInfo.
        /// </summary>
        public class SslCertificateInfo: CertificateBindingInfo
        {
            public string IPAddress;
        }

        /// <summary>
        /// Creates or replaces the binding for ipAddress:port. certificateThumbprint is a hex
        /// string converted to hash bytes, certificateStore names the store by its enum name
        /// (StoreName.My becomes "My"), and applicationGuid must parse as a Guid or Guid.Parse
        /// throws. A blank address or thumbprint throws ArgumentNullException before the API
        /// session is opened.
        /// </summary>
        public static void BindCertificate(string ipAddress, int port, string certificateThumbprint, StoreName certificateStore, string applicationGuid, bool disableLegacyTls = true)
        {
            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                throw new ArgumentNullException(nameof(ipAddress));
            }

            if (string.IsNullOrWhiteSpace(certificateThumbprint))
            {
                throw new ArgumentNullException(nameof(certificateThumbprint));
            }

            using (var httpApiRequest = new HttpApiRequest())
            {
                UInt32 result;
                IntPtr pSetServiceConfig = IntPtr.Zero;

                try
                {
                    var sslKeyDesc = new HttpApiNative.HTTP_SERVICE_CONFIG_SSL_KEY();
                    // Pinned so its address can sit in the key; it is freed in the inner finally
                    // after the native calls.
                    var ipPort = HttpApiNative.CreateSockAddrStructure(ipAddress, port);
                    sslKeyDesc.pIpPort = ipPort.AddrOfPinnedObject();

                    var paramDesc = new HttpApiNative.HTTP_SERVICE_CONFIG_SSL_PARAM();
                    var applicationId = Guid.Parse(applicationGuid);
                    var bytes = httpApiRequest.CertificateStringToBytes(certificateThumbprint);
                    // The hash bytes are pinned for the same reason, since pSslHash holds their
                    // address.
                    var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                    paramDesc.AppId = applicationId;
                    paramDesc.DefaultCertCheckMode = 0;
                    // With the default disableLegacyTls = true, DefaultFlags is 0x400
                    // (DISABLE_LEGACY_TLS); otherwise no flags are set.
                    if (disableLegacyTls)
                    {
                        paramDesc.DefaultFlags = HttpApiNative.HTTP_SERVICE_CONFIG_SSL_FLAG_DISABLE_LEGACY_TLS;
                    }
                    else
                    {
                        paramDesc.DefaultFlags = 0;
                    }
                    paramDesc.DefaultRevocationFreshnessTime = 0;
                    paramDesc.DefaultRevocationUrlRetrievalTimeout = 0;
                    paramDesc.pSslCertStoreName = certificateStore.ToString();
                    paramDesc.pSslHash = handle.AddrOfPinnedObject();
                    paramDesc.SslHashLength = bytes.Length;

                    HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SET sslSet = new HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SET() { ParamDesc = paramDesc, KeyDesc = sslKeyDesc };

                    // StructureToPtr copies the set into unmanaged memory and turns the string
                    // fields into native string pointers. The false argument is used because the
                    // fresh buffer holds no earlier structure to release.
                    pSetServiceConfig = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SET)));
                    Marshal.StructureToPtr(sslSet, pSetServiceConfig, false);

                    try
                    {
                        result = HttpApiNative.HttpSetServiceConfiguration(IntPtr.Zero, HttpApiNative.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, pSetServiceConfig, Marshal.SizeOf(sslSet), IntPtr.Zero);

                        // check if we have to rebind the certificate because the same IPAddress/Port was already bound to a certificate
                        if (result == HttpApiNative.ERROR_ALREADY_EXISTS)
                        {
                            // The same set, whose key carries the address, identifies the old
                            // binding to delete. The set is written again only after the delete
                            // succeeds, and the result of that second set call is checked below.
                            result = HttpApiNative.HttpDeleteServiceConfiguration(IntPtr.Zero, HttpApiNative.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, pSetServiceConfig, Marshal.SizeOf(sslSet), IntPtr.Zero);
                            httpApiRequest.ThrowWin32ExceptionIfError(result);

                            result = HttpApiNative.HttpSetServiceConfiguration(IntPtr.Zero, HttpApiNative.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, pSetServiceConfig, Marshal.SizeOf(sslSet), IntPtr.Zero);
                        }
                        httpApiRequest.ThrowWin32ExceptionIfError(result);
                    }
                    finally
                    {
                        // Runs after the native calls, so both pinned buffers stay in place while
                        // native code reads them; IsAllocated is checked before each Free.
                        if (ipPort.IsAllocated)
                        {
                            ipPort.Free();
                        }
                        if (handle.IsAllocated)
                        {
                            handle.Free();
                        }
                    }
                }
                finally
                {
                    // Freed last, after the inner finally. It runs even if the Guid parse or hex
                    // conversion throws, and FreeCoTaskMem accepts IntPtr.Zero when the allocation
                    // never happened.
                    Marshal.FreeCoTaskMem(pSetServiceConfig);
                }

            }
        }

        /// <summary>
        /// Returns the binding for exactly ipAddress:port, or null when none exists
        /// (ERROR_FILE_NOT_FOUND). Any other failing code throws Win32Exception.
        /// </summary>
        public static SslCertificateInfo QueryCertificateBinding(string ipAddress, int port)
        {
            using (var httpApiRequest = new HttpApiRequest())
            {
                UInt32 result;

                HttpApiNative.HTTP_SERVICE_CONFIG_SSL_KEY sslKeyDesc = new HttpApiNative.HTTP_SERVICE_CONFIG_SSL_KEY();
                var ipPort = HttpApiNative.CreateSockAddrStructure(ipAddress, port);
                sslKeyDesc.pIpPort = ipPort.AddrOfPinnedObject();

                // Exact query keyed by the pinned sockaddr; dwToken stays 0.
                var sslQuery = new HttpApiNative.HTTP_SERVICE_CONFIG_SSL_QUERY()
                {
                    QueryDesc = HttpApiNative.HTTP_SERVICE_CONFIG_QUERY_TYPE.HttpServiceConfigQueryExact,
                    KeyDesc = sslKeyDesc
                };

                IntPtr ptrSslQuery = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpApiNative.HTTP_SERVICE_CONFIG_SSL_QUERY)));
                Marshal.StructureToPtr(sslQuery, ptrSslQuery, false);

                int returnLength = 0;

                try
                {
                    IntPtr ptrSetServiceConfig = IntPtr.Zero;
                    // Size probe: with a null output buffer of length 0, the call reports the
                    // needed size in returnLength instead of returning data.
                    result = HttpApiNative.HttpQueryServiceConfiguration(IntPtr.Zero, HttpApiNative.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, ptrSslQuery, Marshal.SizeOf(sslQuery), ptrSetServiceConfig, returnLength, out returnLength, IntPtr.Zero);

                    if (result == HttpApiNative.ERROR_FILE_NOT_FOUND)
                    {
                        //certificate binding not found
                        return null;
                    }
                    else if (result == HttpApiNative.ERROR_INSUFFICIENT_BUFFER)
                    {
                        // returnLength contains the necessary buffer length, retry call with allocated buffer
                        ptrSetServiceConfig = Marshal.AllocCoTaskMem(returnLength);

                        // The hash bytes and the endpoint are copied out of the addresses in the
                        // returned set inside this try, before the finally frees the output
                        // buffer.
                        try
                        {
                            result = HttpApiNative.HttpQueryServiceConfiguration(IntPtr.Zero, HttpApiNative.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, ptrSslQuery, Marshal.SizeOf(sslQuery), ptrSetServiceConfig, returnLength, out returnLength, IntPtr.Zero);
                            httpApiRequest.ThrowWin32ExceptionIfError(result);

                            var sslSet = (HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SET)Marshal.PtrToStructure(ptrSetServiceConfig, typeof(HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SET));
                            // Takes SslHashLength bytes from pSslHash; for example, a 20-byte hash
                            // becomes a 40-character lower-case hex string below.
                            var hash = new byte[sslSet.ParamDesc.SslHashLength];
                            Marshal.Copy(sslSet.ParamDesc.pSslHash, hash, 0, hash.Length);

                            Guid appId = sslSet.ParamDesc.AppId;
                            string storeName = sslSet.ParamDesc.pSslCertStoreName;
                            // The address and port come from the sockaddr that the returned key
                            // points to, not from the method arguments.
                            IPEndPoint ipEndpoint = HttpApiNative.ReadSockaddrStructure(sslSet.KeyDesc.pIpPort);

                            return new SslCertificateInfo() { AppId = appId.ToString(), Hash = httpApiRequest.BytesToCertificateString(hash), StoreName = storeName, IPAddress = ipEndpoint.Address.ToString(), Port = ipEndpoint.Port };
                        }
                        finally
                        {
                            Marshal.FreeCoTaskMem(ptrSetServiceConfig);
                        }
                    }
                    else
                    {
                        //certificate information request error
                        Win32Exception ex = new Win32Exception((int)result);
                        // Reached for every probe result other than ERROR_FILE_NOT_FOUND and
                        // ERROR_INSUFFICIENT_BUFFER.
                        throw ex;
                    }
                }
                finally
                {
                    // Frees the query buffer and unpins the address on every exit path, including
                    // the early return of null.
                    Marshal.FreeCoTaskMem(ptrSslQuery);
                    if (ipPort.IsAllocated)
                    {
                        ipPort.Free();
                    }
                }
            }
        }

        /// <summary>
        /// Enumerates the SSL bindings by requesting record 0, 1, 2 and so on with
        /// HttpServiceConfigQueryNext. It returns an empty list when the first index already gives
        /// ERROR_NO_MORE_ITEMS.
        /// </summary>
        public static List<SslCertificateInfo> QueryCertificateBindings()
        {
            using (var httpApiRequest = new HttpApiRequest())
            {
                var httpApiBindings = new List<SslCertificateInfo>();
                uint result = HttpApiNative.ERROR_SUCCESS;
                uint index = 0;

                // list all bindings (detect with the index of the structure when no bindings objects can be acquired)
                while (result == HttpApiNative.ERROR_SUCCESS)
                {
                    // A fresh query buffer for each index, freed in the finally at the end of each
                    // pass.
                    IntPtr ptrSslQuery = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpApiNative.HTTP_SERVICE_CONFIG_SSL_QUERY)));

                    try
                    {
                        // KeyDesc stays at its default (a null pointer); only the index in dwToken
                        // selects the record.
                        var sslQuery = new HttpApiNative.HTTP_SERVICE_CONFIG_SSL_QUERY()
                        {
                            QueryDesc = HttpApiNative.HTTP_SERVICE_CONFIG_QUERY_TYPE.HttpServiceConfigQueryNext,
                            dwToken = index
                        };

                        Marshal.StructureToPtr(sslQuery, ptrSslQuery, false);

                        int returnLength = 0;
                        IntPtr ptrSetServiceConfig = IntPtr.Zero;
                        // The same size probe as in QueryCertificateBinding.
                        result = HttpApiNative.HttpQueryServiceConfiguration(IntPtr.Zero, HttpApiNative.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, ptrSslQuery, Marshal.SizeOf(sslQuery), ptrSetServiceConfig, returnLength, out returnLength, IntPtr.Zero);

                        // ERROR_NO_MORE_ITEMS is returned when no more binding objects can be acquired
                        if (result == HttpApiNative.ERROR_NO_MORE_ITEMS)
                        {
                            break;
                        }
                        else if (result == HttpApiNative.ERROR_INSUFFICIENT_BUFFER)
                        {
                            // returnLength contains the necessary buffer length, retry call with allocated buffer
                            ptrSetServiceConfig = Marshal.AllocCoTaskMem(returnLength);

                            try
                            {
                                // Once this second call succeeds, result is ERROR_SUCCESS, which
                                // keeps the while loop running.
                                result = HttpApiNative.HttpQueryServiceConfiguration(IntPtr.Zero, HttpApiNative.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, ptrSslQuery, Marshal.SizeOf(sslQuery), ptrSetServiceConfig, returnLength, out returnLength, IntPtr.Zero);
                                httpApiRequest.ThrowWin32ExceptionIfError(result);

                                var sslSet = (HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SET)Marshal.PtrToStructure(ptrSetServiceConfig, typeof(HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SET));
                                var hash = new byte[sslSet.ParamDesc.SslHashLength];
                                Marshal.Copy(sslSet.ParamDesc.pSslHash, hash, 0, hash.Length);

                                Guid appId = sslSet.ParamDesc.AppId;
                                string storeName = sslSet.ParamDesc.pSslCertStoreName;
                                IPEndPoint ipEndpoint = HttpApiNative.ReadSockaddrStructure(sslSet.KeyDesc.pIpPort);

                                httpApiBindings.Add(new SslCertificateInfo() { AppId = appId.ToString(), Hash = httpApiRequest.BytesToCertificateString(hash), StoreName = storeName, IPAddress = ipEndpoint.Address.ToString(), Port = ipEndpoint.Port });
                                // Moves on to the next index; the finally blocks still run,
                                // freeing both buffers and incrementing index.
                                continue;
                            }
                            finally
                            {
                                Marshal.FreeCoTaskMem(ptrSetServiceConfig);
                            }
                        }
                    }
                    finally
                    {
                        Marshal.FreeCoTaskMem(ptrSslQuery);
                        // Incremented in finally, so it also advances on continue. A probe result
                        // other than the two handled codes leaves result nonzero, so the while
                        // condition ends the loop with the bindings found so far.
                        index++;
                    }
                }

                return httpApiBindings;
            }
        }

        /// <summary>
        /// Removes the binding for ipAddress:port. Only the key is filled and ParamDesc keeps
        /// default values; any nonzero result throws Win32Exception.
        /// </summary>
        public static void DeleteCertificateBinding(string ipAddress, int port)
        {
            using (var httpApiRequest = new HttpApiRequest())
            {
                var ipPort = HttpApiNative.CreateSockAddrStructure(ipAddress, port);
                var sslKeyDesc = new HttpApiNative.HTTP_SERVICE_CONFIG_SSL_KEY() { pIpPort = ipPort.AddrOfPinnedObject() };
                var sslSet = new HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SET() { KeyDesc = sslKeyDesc };

                IntPtr ptrSetServiceConfig = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SET)));
                Marshal.StructureToPtr(sslSet, ptrSetServiceConfig, false);

                try
                {
                    UInt32 result = HttpApiNative.HttpDeleteServiceConfiguration(IntPtr.Zero, HttpApiNative.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, ptrSetServiceConfig, Marshal.SizeOf(sslSet), IntPtr.Zero);
                    httpApiRequest.ThrowWin32ExceptionIfError(result);
                }
                finally
                {
                    // The unmanaged buffer and the pinned address are released only after
                    // HttpDeleteServiceConfiguration has returned.
                    Marshal.FreeCoTaskMem(ptrSetServiceConfig);
                    if (ipPort.IsAllocated)
                    {
                        ipPort.Free();
                    }
                }
            }
        }

    }

}
