using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace zentenix.system.Network.HttpApi
{
    /// <summary>
    /// Provides helper methods for creating and deleting URL ACL reservations with 
    /// the HTTP.sys API.
    /// </summary>
    [Obsolete("Do not use")]
    public static class URLACL
    {
        /// <summary>
        /// This access rule will give the SYSTEM account every available GENERIC and SERVICE_CONTROL privilege. 
        /// For more information about the SERVICE_CONTROL privileges check the following article on MSDN: 
        /// https://docs.microsoft.com/en-us/windows/desktop/services/service-security-and-access-rights.
        /// </summary>
        private const string LOCAL_SYSTEM_ALLOW_DACL = 
            "D:(A;;GA;;;SY)";

        /// <summary>
        /// Represents the SDDL HTTP Access Rules that can be applied to an application reservation.
        /// </summary>
        public class HttpAccessRule
        {
            /// <summary>
            /// This is the URL prefix as stored by HTTP.sys.
            /// </summary>
            public string URL;
            /// <summary>
            /// This is an SDDL string, for example "D:(A;;GA;;;SY)".
            /// </summary>
            public string SecurityDescriptor;
        }

        /// <summary>
        /// Returns a list of known URL ACL reservation(s) along with their respective HTTP
        /// Access Rules or SDDL (Security Descriptor Definition Language).
        /// </summary>
        public static IList<HttpAccessRule> GetAccessRules()
        {
            // Build and return list of ACL reservations.
            List<HttpAccessRule> queryRuleList = new List<HttpAccessRule>();
            // The finally block calls HttpTerminate even when HttpInitialize failed and threw.
            try
            {
                // HTTP_INITIALIZE_CONFIG with API version 1.0 is required before the configuration
                // store can be queried.
                uint initializeResult = HttpApiNative.HttpInitialize(
                                                        new HttpApiNative.HTTPAPI_VERSION(1, 0),
                                                        (uint)HttpApiNative.HTTP_FLAGS.HTTP_INITIALIZE_CONFIG,
                                                        IntPtr.Zero);

                // Could not initialize HttpApi.
                if (initializeResult != 0)
                    throw new Win32Exception(Convert.ToInt32(initializeResult));
                
                // The loop stops on 259, and any other nonzero status ends it as well.
                uint currentStatus = 0; // NO_ERROR
                uint srvQueryTokenCounter = 0;

                // The token advances once per entry, starting at 0.
                while (currentStatus == 0U) // NO_ERROR
                {
                    // The query block is allocated anew for every entry and freed in finally.
                    IntPtr srvConfigQueryPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpApiNative.HTTP_SERVICE_CONFIG_URLACL_QUERY)));
                    // This must stay zero until allocated, because finally frees it
                    // unconditionally.
                    IntPtr settingsPointer = IntPtr.Zero;
                    try
                    {
                        HttpApiNative.HTTP_SERVICE_CONFIG_URLACL_QUERY httpConfigQuery = new HttpApiNative.HTTP_SERVICE_CONFIG_URLACL_QUERY();
                        httpConfigQuery.QueryDesc = HttpApiNative.HTTP_SERVICE_CONFIG_QUERY_TYPE.HttpServiceConfigQueryNext;
                        httpConfigQuery.dwToken = srvQueryTokenCounter;

                        Marshal.StructureToPtr(httpConfigQuery, srvConfigQueryPtr, false);
                        
                        int settingsLength = 0;

                        // The first call uses a null buffer to learn the needed length.
                        currentStatus = HttpApiNative.HttpQueryServiceConfiguration(IntPtr.Zero, 
                            HttpApiNative.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo, 
                            srvConfigQueryPtr, 
                            Marshal.SizeOf(
                            typeof(HttpApiNative.HTTP_SERVICE_CONFIG_URLACL_QUERY)), 
                            settingsPointer, 
                            settingsLength, 
                            out settingsLength, 
                            IntPtr.Zero);

                        // If result code is ERROR_NO_MORE_ITEMS there are no further entries.
                        if (currentStatus == HttpApiNative.ERROR_NO_MORE_ITEMS)
                            break;

                        // If result code is ERROR_INSUFFICIENT_BUFFER continue after resizing
                        // the buffer.
                        if (currentStatus == HttpApiNative.ERROR_INSUFFICIENT_BUFFER)
                        {
                            // After a 122 status this holds the required size reported by the
                            // probe.
                            settingsPointer = Marshal.AllocCoTaskMem(settingsLength);

                            currentStatus = HttpApiNative.HttpQueryServiceConfiguration(IntPtr.Zero,
                                HttpApiNative.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo,
                                srvConfigQueryPtr,
                                Marshal.SizeOf(
                                typeof(HttpApiNative.HTTP_SERVICE_CONFIG_URLACL_QUERY)),
                                settingsPointer,
                                settingsLength,
                                out settingsLength,
                                IntPtr.Zero);

                            // A failure on the second query is thrown, so no partial entry is
                            // added.
                            if (currentStatus != 0)
                                throw new Win32Exception((int)currentStatus);
                        }

                        // Fetch the URL ACL reservation.
                        HttpApiNative.HTTP_SERVICE_CONFIG_URLACL_SET urlAcl = 
                            (HttpApiNative.HTTP_SERVICE_CONFIG_URLACL_SET)Marshal.PtrToStructure(
                                settingsPointer, typeof(HttpApiNative.HTTP_SERVICE_CONFIG_URLACL_SET));
                        // Strings are copied into managed strings by PtrToStructure before the
                        // buffer is freed.
                        queryRuleList.Add(new HttpAccessRule()
                        {
                            URL = urlAcl.KeyDesc.pUrlPrefix,
                            SecurityDescriptor = urlAcl.ParamDesc.pStringSecurityDescriptor
                        });

                        // Free unmanaged memory.
                        Marshal.FreeCoTaskMem(settingsPointer);
                        // Resetting to zero prevents the finally block from freeing the same block
                        // twice.
                        settingsPointer = IntPtr.Zero;
                    }
                    finally
                    {
                        Marshal.FreeCoTaskMem(srvConfigQueryPtr);
                        Marshal.FreeCoTaskMem(settingsPointer);
                    }
                    // This line is skipped by break and by throw, so the token is only advanced
                    // for entries that were read.
                    srvQueryTokenCounter += 1;
                }
            }
            finally
            {
                // Every HttpInitialize is paired with a terminate using the same flag.
                HttpApiNative.HttpTerminate((uint)HttpApiNative.HTTP_FLAGS.HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            }
            // An empty store gives an empty list.
            return queryRuleList;
        }

        /// <summary>
        /// Reserves an IP address with a URL on HTTP.SYS, any SIDs can be added later using Access Control
        /// Lists (ACL). This methid will not accept wildcards. Specifying hostnames begins with "http://" 
        /// or "https://". IP addresses do not need "http://" or "https://", however, "+" or "*" are not allowed. 
        /// For example address "urn:ietf:params:xml:ns:caldav" will be accepted, however, "http://+:8080/" will 
        /// throw an error as it is not allowed. API calls to IPv6 requires URL to be in bracket notation or 
        /// system will throw an error.
        /// </summary>
        /// <param name="networkURL">The URI prefix to reserve on HTTP.SYS.</param>
        /// <param name="securityDescriptor">HTTP Access Rules or SDDL (Security Descriptor Definition 
        /// Language) defines ACEs for the specified URI prefix on HTTP.SYS.</param>
        public static void ReserveURL(string networkURL, string securityDescriptor =
            LOCAL_SYSTEM_ALLOW_DACL)
        {
            // The finally block always terminates HTTP.sys, even on an early return.
            try
            {
                uint initializeResult = HttpApiNative.HttpInitialize(
                                                        new HttpApiNative.HTTPAPI_VERSION(1, 0),
                                                        (uint)HttpApiNative.HTTP_FLAGS.HTTP_INITIALIZE_CONFIG,
                                                        IntPtr.Zero);

                // Could not initialize HttpApi.
                if (initializeResult != 0)
                    throw new Win32Exception(Convert.ToInt32(initializeResult));

                // Setup the necessary structures.
                HttpApiNative.HTTP_SERVICE_CONFIG_URLACL_KEY httpUrlAclKey = new HttpApiNative.HTTP_SERVICE_CONFIG_URLACL_KEY
                {
                    pUrlPrefix = networkURL
                };

                // The default descriptor grants GENERIC_ALL to LocalSystem only.
                HttpApiNative.HTTP_SERVICE_CONFIG_URLACL_PARAM httpUrlParam = new HttpApiNative.HTTP_SERVICE_CONFIG_URLACL_PARAM
                {
                    pStringSecurityDescriptor = securityDescriptor
                };

                HttpApiNative.HTTP_SERVICE_CONFIG_URLACL_SET httpConfigSet = new HttpApiNative.HTTP_SERVICE_CONFIG_URLACL_SET
                {
                    KeyDesc = httpUrlAclKey,
                    ParamDesc = httpUrlParam
                };

                // The same length is used for set, delete and the second set.
                int configSetLength = Marshal.SizeOf(httpConfigSet);

                // This buffer is never freed in the code shown, on any path.
                var srvConfigSetInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(
                    typeof(HttpApiNative.HTTP_SERVICE_CONFIG_URLACL_SET)));
                Marshal.StructureToPtr(httpConfigSet, srvConfigSetInfoPtr, false);

                // Create the URL ACL reservation.
                uint result = HttpApiNative.HttpSetServiceConfiguration(
                                                  IntPtr.Zero,
                                                  HttpApiNative.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo,
                                                  srvConfigSetInfoPtr,
                                                  configSetLength,
                                                  IntPtr.Zero);
                // 0 means the reservation was created as new.
                if (result == 0)
                {
                    return;
                }
                // 183 means the prefix is already reserved; the old entry is replaced with the new
                // descriptor.
                if (result == HttpApiNative.ERROR_ALREADY_EXISTS)
                {
                    // Delete existing reservation and try again.
                    result = HttpApiNative.HttpDeleteServiceConfiguration(IntPtr.Zero, 
                        HttpApiNative.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo, 
                        srvConfigSetInfoPtr, configSetLength, IntPtr.Zero);
                    if (result == 0)
                    {
                        // A failed second set falls through to the exception below.
                        result = HttpApiNative.HttpSetServiceConfiguration(IntPtr.Zero,
                            HttpApiNative.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo, 
                            srvConfigSetInfoPtr, configSetLength, IntPtr.Zero);
                        if (result == 0)
                            return;
                    }
                    throw new Win32Exception(Convert.ToInt32(result));
                }
                // Any status other than 0 or 183 is raised as a Win32Exception.
                throw new Win32Exception(Convert.ToInt32(result));
            }
            finally
            {
                // Terminate is also called when initialization failed.
                HttpApiNative.HttpTerminate((uint)HttpApiNative.HTTP_FLAGS.HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            }
        }
    }
}
