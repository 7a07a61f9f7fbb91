using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using zentenix.log;

namespace zentenix.system.Network.HttpApi
{
    /// <summary>
    /// Provides helper methods for binding certificates to Server Name Indication (SNI) 
    /// endpoints in the HTTP.sys API.
    /// </summary>
    public static class ServerNameIndication
    {
        /// <summary>
        /// Represents the SSL SNI information that can be applied to an application reservation.
        /// </summary>
        public class SslSniInfo : CertificateBindingInfo
        {
            /// <summary>
            /// Gets or sets the hostname of the URL.
            /// </summary>
            public string Host { get; set; }
        }

        /// <summary>
        /// Performs a binding between the server certificate and IP port (System.Net.IPEndPoint) used 
        /// by an application that is using the HTTP.sys server with SSL. When a Server Name Indication 
        /// (SNI) is provided on a request, IIS determines which hostname the client is attempting to 
        /// connect to. From there, certificate information is retrieved from the Server Name Indication
        /// Config Store (C:\Windows\System32\inetsrv\config\applicationhost.config).
        /// </summary>
        /// <param name="hostname">The hostname of the URL.</param>
        /// <param name="port">The port number the application is using.</param>
        /// <param name="certificateThumbprint">The certificate thumbprint (hash value).</param>
        /// <param name="certificateStore">A value that identifies the X.509 certificate store 
        /// ("LocalMachine" or "CurrentUser") that contains the certificate to be bound.</param>
        /// <param name="applicationGuid">The Guid value used to identify your application.</param>
        /// <param name="disableLegacyTls">If set to <c>true</c> the legacy TLS versions 1.0 and 1.1 will
        /// be disabled for the URL reservation.</param>
        public static void BindCertificate(string hostname, int port, string certificateThumbprint, StoreName certificateStore, string applicationGuid, bool disableLegacyTls = true)
        {
            // Tracks the last HTTP.sys status code, where 0 means success; a value of 183 triggers
            // a delete and a retry further down.
            uint result = 0;

            // SNI binding is only available on Windows 8 or Windows Server 2012+.
            if (Environment.OSVersion.Version < new Version(6, 2))
                return;

            // The HttpApiRequest instance supplies the thumbprint conversion and the error check,
            // and it is disposed once the binding call returns or throws.
            using (HttpApiRequest httpApi = new HttpApiRequest())
            {
                HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_KEY sslSniKey = new HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_KEY();
                HttpApiNative.HTTP_SERVICE_CONFIG_SSL_PARAM sslParam = new HttpApiNative.HTTP_SERVICE_CONFIG_SSL_PARAM();
                HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_SET sslSniConfigSet = new HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_SET();
                // A default GCHandle is not allocated, so the finally block can check IsAllocated
                // without freeing a handle that was never pinned.
                GCHandle gcSslHash = new GCHandle();
                // This stays zero until the allocation below, and FreeCoTaskMem accepts a zero
                // pointer, so the finally block frees it unconditionally even when an earlier step
                // throws.
                IntPtr pSslSniSet = IntPtr.Zero;

                try
                {
                    sslSniKey.Host = hostname;
                    // The SNI key is the host name together with a socket address built from the
                    // port alone, so only the port, not an IP address, is part of the key.
                    sslSniKey.IpPort = HttpApiNative.CreateSockAddrStorageStructure(port);

                    // Guid.Parse throws FormatException on a malformed identifier before any
                    // unmanaged memory is allocated; only the hash pin can be outstanding at that
                    // point.
                    Guid guidAppId = Guid.Parse(applicationGuid);
                    byte[] certificateThumbprintBytes = httpApi.CertificateStringToBytes(certificateThumbprint);

                    // The thumbprint bytes are pinned so that the raw address stored in pSslHash
                    // stays valid while the native call reads it; an unpinned array could be moved
                    // by the garbage collector.
                    gcSslHash = GCHandle.Alloc(certificateThumbprintBytes, GCHandleType.Pinned);

                    sslParam.AppId = guidAppId;
                    sslParam.DefaultCertCheckMode = 0;
                    // The value 1024 is passed as the flag when disableLegacyTls is true;
                    // otherwise no default flags are set.
                    sslParam.DefaultFlags = disableLegacyTls ? 1024U : 0;
                    sslParam.DefaultRevocationFreshnessTime = 0;
                    sslParam.DefaultRevocationUrlRetrievalTimeout = 0;
                    // The store name is sent as the enum's name, for example StoreName.My becomes
                    // "My".
                    sslParam.pSslCertStoreName = certificateStore.ToString();
                    sslParam.pSslHash = gcSslHash.AddrOfPinnedObject();
                    sslParam.SslHashLength = certificateThumbprintBytes.Length;

                    sslSniConfigSet.ParamDesc = sslParam;
                    sslSniConfigSet.KeyDesc = sslSniKey;

                    // The set structure is copied into unmanaged memory because the native calls
                    // take a pointer; the string fields are marshalled along with it.
                    pSslSniSet = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_SET)));
                    // The last argument is false because the block is newly allocated and holds no
                    // earlier structure whose fields would need releasing.
                    Marshal.StructureToPtr(sslSniConfigSet, pSslSniSet, false);

                    result = HttpApiNative.HttpSetServiceConfiguration(
                                                  IntPtr.Zero,
                                                  HttpApiNative.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSslSniCertInfo,
                                                  pSslSniSet,
                                                  Marshal.SizeOf(sslSniConfigSet),
                                                  IntPtr.Zero);

                    // If the URL already exists, remove and recreate it with the new reservation.
                    if (result == HttpApiNative.ERROR_ALREADY_EXISTS)
                    {
                        // The same buffer serves as the delete key; delete only reads KeyDesc, so
                        // the full set structure can be passed.
                        result = HttpApiNative.HttpDeleteServiceConfiguration(
                                                      IntPtr.Zero,
                                                      HttpApiNative.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSslSniCertInfo,
                                                      pSslSniSet,
                                                      Marshal.SizeOf(sslSniConfigSet),
                                                      IntPtr.Zero);
                        // Throw error if we could not clear the existing entry.
                        httpApi.ThrowWin32ExceptionIfError(result);

                        // The second set uses the same pinned hash and buffer, so the finally
                        // block must not run before this call completes.
                        result = HttpApiNative.HttpSetServiceConfiguration(
                                                      IntPtr.Zero,
                                                      HttpApiNative.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSslSniCertInfo,
                                                      pSslSniSet,
                                                      Marshal.SizeOf(sslSniConfigSet),
                                                      IntPtr.Zero);
                        // Throw error if get an error from this operation.
                        httpApi.ThrowWin32ExceptionIfError(result);
                    }
                    else
                        httpApi.ThrowWin32ExceptionIfError(result);
                }
                finally
                {
                    // Free memory.
                    Marshal.FreeCoTaskMem(pSslSniSet);
                    // This unpins the hash only after the native call is done, since pSslHash
                    // points into the pinned array.
                    if (gcSslHash.IsAllocated) gcSslHash.Free();
                }
            }
        }

        /// <summary>
        /// Queries SNI certificate binding, returns <c>null</c> if binding is not found.
        /// </summary>
        /// <param name="hostname">The hostname of the URL.</param>
        /// <param name="port">The port number the application is using.</param>
        public static SslSniInfo QueryCertificateBinding(string hostname, int port)
        {
            // SNI binding is only available on Windows 8 or Windows Server 2012+.
            if (Environment.OSVersion.Version < Version.Parse("6.2"))
            {
                Log.Write("Operating system does not support SNI binding.", LogCat.Warning);
                // Callers cannot tell an unsupported OS from a missing binding, because both cases
                // return null.
                return null;
            }

            Log.Write("Querying SNI certificate binding for '{0}':{1}.", LogCat.Status, hostname, port);

            using (HttpApiRequest httpApi = new HttpApiRequest())
            {
                uint result = 0;

                HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_KEY sslSniKey = new HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_KEY();
                sslSniKey.Host = hostname;
                // The lookup key must match the one built in BindCertificate, host plus port only,
                // or an exact query will not find the binding.
                sslSniKey.IpPort = HttpApiNative.CreateSockAddrStorageStructure(port);

                // Query the existing entry.
                HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_QUERY srvConfigQuery = new HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_QUERY();
                // An exact query needs no token; it matches only this host and port.
                srvConfigQuery.QueryDesc = HttpApiNative.HTTP_SERVICE_CONFIG_QUERY_TYPE.HttpServiceConfigQueryExact;
                srvConfigQuery.KeyDesc = sslSniKey;

                IntPtr pSrvConfigQuery = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_QUERY)));
                Marshal.StructureToPtr(srvConfigQuery, pSrvConfigQuery, false);
                IntPtr pSettings = IntPtr.Zero;
                int settingsLength = 0;
                try
                {
                    HttpApiNative.HTTP_SERVICE_CONFIG_ID httpConfigId = HttpApiNative.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSslSniCertInfo;
                    int pQueryLength = Marshal.SizeOf(srvConfigQuery);

                    // The first call passes a null buffer with length 0 so that HTTP.sys reports
                    // the required size in settingsLength.
                    result = HttpApiNative.HttpQueryServiceConfiguration(IntPtr.Zero, httpConfigId, pSrvConfigQuery, pQueryLength, pSettings, settingsLength, out settingsLength, IntPtr.Zero);
                    // A missing binding is an expected result here rather than an error, so null
                    // is returned instead of throwing.
                    if (result == HttpApiNative.ERROR_FILE_NOT_FOUND)
                    {
                        Log.Write("SNI binding for hostname {0} on port {1} could not be found.", LogCat.Status, hostname, port);
                        return null;
                    }

                    // Any status other than 2 or 122, including an unexpected 0, ends up in the
                    // Win32Exception at the else branch.
                    if (result == HttpApiNative.ERROR_INSUFFICIENT_BUFFER)
                    {
                        pSettings = Marshal.AllocCoTaskMem(settingsLength);
                        try
                        {
                            result = HttpApiNative.HttpQueryServiceConfiguration(IntPtr.Zero, httpConfigId, pSrvConfigQuery, pQueryLength, pSettings, settingsLength, out settingsLength, IntPtr.Zero);
                            httpApi.ThrowWin32ExceptionIfError(result);
                            // The structure is read while pSettings is still allocated, because
                            // its string and hash pointers point into that buffer.
                            HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_SET httpConfigSet = (HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_SET)Marshal.PtrToStructure(pSettings, typeof(HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_SET));

                            byte[] byteStore = new byte[httpConfigSet.ParamDesc.SslHashLength];
                            // The hash has to be copied out before pSettings is freed in the
                            // finally block below.
                            Marshal.Copy(httpConfigSet.ParamDesc.pSslHash, byteStore, 0, byteStore.Length);

                            Guid appId = httpConfigSet.ParamDesc.AppId;
                            string storeName = httpConfigSet.ParamDesc.pSslCertStoreName;
                            // The port is taken from the stored socket address, so the returned
                            // value reflects what HTTP.sys holds rather than the argument passed
                            // in.
                            IPEndPoint bindingEndpoint = HttpApiNative.ReadSockAddrStorageStructure(httpConfigSet.KeyDesc.IpPort);

                            // Return found URL ACL reservation.
                            return new SslSniInfo()
                            {
                                AppId = appId.ToString(),
                                Hash = httpApi.BytesToCertificateString(byteStore),
                                StoreName = storeName,
                                Host = httpConfigSet.KeyDesc.Host,
                                Port = bindingEndpoint.Port
                            };
                        }
                        finally
                        {
                            Marshal.FreeCoTaskMem(pSettings);
                        }
                    }
                    else { throw new Win32Exception(Convert.ToInt32(result)); }
                }
                finally
                {
                    // This frees the query block whatever the outcome, including the early null
                    // returns.
                    Marshal.FreeCoTaskMem(pSrvConfigQuery);
                }
            }
        }

        /// <summary>
        /// Returns a list of SNI bindings configured on the machine.
        /// </summary>
        public static List<SslSniInfo> QueryCertificateBindings()
        {
            // Build and return list of ACL reservations.
            List<SslSniInfo> querySslInfoList = new List<SslSniInfo>();
            uint currentStatus = 0; // NO_ERROR

            using (HttpApiRequest httpApi = new HttpApiRequest())
            {
                uint srvQueryTokenCounter = 0;
                // The loop runs while the last status is 0; it ends on 259 (no more items) or when
                // an exception is thrown.
                while (currentStatus == 0U) // NO_ERROR
                {
                    // Not using exact match query, structure setting will be different.
                    IntPtr pSrvConfigQuery = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_QUERY)));
                    IntPtr pSslSniSet = IntPtr.Zero;
                    try
                    {
                        HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_QUERY httpConfigQuery = new HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_QUERY();
                        // A Next query walks the store by index, and dwToken selects the entry: 0
                        // is the first, 1 the second, and so on.
                        httpConfigQuery.QueryDesc = HttpApiNative.HTTP_SERVICE_CONFIG_QUERY_TYPE.HttpServiceConfigQueryNext;
                        httpConfigQuery.dwToken = srvQueryTokenCounter;

                        Marshal.StructureToPtr(httpConfigQuery, pSrvConfigQuery, false);

                        int querySslSniSetLength = 0;

                        // Probing with a zero-length buffer gets the required size back; 0 is not
                        // expected here for a non-empty entry.
                        currentStatus = HttpApiNative.HttpQueryServiceConfiguration(IntPtr.Zero,
                            HttpApiNative.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSslSniCertInfo,
                            pSrvConfigQuery,
                            Marshal.SizeOf(httpConfigQuery),
                            pSslSniSet,
                            querySslSniSetLength,
                            out querySslSniSetLength,
                            IntPtr.Zero);

                        // If result code is ERROR_NO_MORE_ITEMS there are no further entries.
                        if (currentStatus == HttpApiNative.ERROR_NO_MORE_ITEMS)
                            break;

                        // If result code is ERROR_INSUFFICIENT_BUFFER continue after resizing the buffer.
                        if (currentStatus == HttpApiNative.ERROR_INSUFFICIENT_BUFFER)
                        {
                            // A fresh buffer is allocated for each entry at the size HTTP.sys
                            // reported for that entry.
                            pSslSniSet = Marshal.AllocCoTaskMem(querySslSniSetLength);
                            try
                            {
                                currentStatus = HttpApiNative.HttpQueryServiceConfiguration(IntPtr.Zero,
                                    HttpApiNative.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSslSniCertInfo,
                                    pSrvConfigQuery,
                                    Marshal.SizeOf(httpConfigQuery),
                                    pSslSniSet,
                                    querySslSniSetLength,
                                    out querySslSniSetLength,
                                    IntPtr.Zero);

                                httpApi.ThrowWin32ExceptionIfError(currentStatus);
                                HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_SET httpSslConfigSet = (HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_SET)Marshal.PtrToStructure(pSslSniSet, typeof(HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_SET));

                                byte[] byteStore = new byte[httpSslConfigSet.ParamDesc.SslHashLength];
                                // The hash is copied to managed memory before the finally block
                                // frees pSslSniSet.
                                Marshal.Copy(httpSslConfigSet.ParamDesc.pSslHash, byteStore, 0, byteStore.Length);

                                Guid appId = httpSslConfigSet.ParamDesc.AppId;
                                string storeName = httpSslConfigSet.ParamDesc.pSslCertStoreName;
                                IPEndPoint bindingEndpoint = HttpApiNative.ReadSockAddrStorageStructure(httpSslConfigSet.KeyDesc.IpPort);

                                querySslInfoList.Add(new SslSniInfo()
                                {
                                    AppId = appId.ToString(),
                                    Hash = httpApi.BytesToCertificateString(byteStore),
                                    StoreName = storeName,
                                    Host = httpSslConfigSet.KeyDesc.Host,
                                    Port = bindingEndpoint.Port
                                });
                                // The continue statement still runs both finally blocks, so the
                                // buffers are freed and the token is incremented before the next
                                // query.
                                continue;
                            }
                            finally
                            {
                                Marshal.FreeCoTaskMem(pSslSniSet);
                            }
                        }
                        // Any other error.
                        throw new Win32Exception((int)currentStatus);
                    }
                    finally
                    {
                        Marshal.FreeCoTaskMem(pSrvConfigQuery);
                        // The token is incremented in finally so that it advances exactly once per
                        // loop pass.
                        srvQueryTokenCounter++;
                    }
                }
            }
            // With no bindings the first query returns 259, so the result is an empty list.
            return querySslInfoList;
        }

        /// <summary>
        /// Delete an SNI binding from the list of bindings.
        /// </summary>
        /// <param name="hostname">The hostname of the URL.</param>
        /// <param name="port">The port number the application is using.</param>
        public static void DeleteCertificateBinding(string hostname, int port)
        {
            using (HttpApiRequest httpApi = new HttpApiRequest())
            {
                HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_SET sslSniConfigSet = new HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_SET();
                // Delete needs only the key, so the parameter part of the structure is left at its
                // default values.
                sslSniConfigSet.KeyDesc = new HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_KEY()
                {
                    Host = hostname,
                    IpPort = HttpApiNative.CreateSockAddrStorageStructure(port)
                };

                // The buffer is allocated outside the try; a throw from StructureToPtr would leave
                // it unfreed.
                IntPtr pSslSniSet = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpApiNative.HTTP_SERVICE_CONFIG_SSL_SNI_SET)));

                Marshal.StructureToPtr(sslSniConfigSet, pSslSniSet, false);
                try
                {
                    uint result = HttpApiNative.HttpDeleteServiceConfiguration(IntPtr.Zero,
                                                  HttpApiNative.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSslSniCertInfo,
                                                  pSslSniSet,
                                                  Marshal.SizeOf(sslSniConfigSet),
                                                  IntPtr.Zero);

                    // Throw new exception if we get an error, other than entry not found.
                    if (result == HttpApiNative.ERROR_FILE_NOT_FOUND)
                        return;

                    // Deleting a binding that does not exist is a no-op rather than an error.
                    httpApi.ThrowWin32ExceptionIfError(result);
                }
                finally
                {
                    // HTTP.sys has read the key by this point, so the buffer can be released.
                    Marshal.FreeCoTaskMem(pSslSniSet);
                }
            }
        }
    }
}
