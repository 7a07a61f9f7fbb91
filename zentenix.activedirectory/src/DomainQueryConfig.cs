/*
 * Holds the settings that the DomainUser lookups receive: which query backends to use and in what
 * priority (Flags), credentials, LDAP and global catalog ports, timeouts, result limits and
 * behaviour switches. Instances are plain mutable property bags. The copy constructor makes an
 * independent copy with its own domain GUID list. ToString renders a one-line summary that reports
 * only whether credentials are set. ClearCredentials and the finalizer both null the two
 * credential properties.
 */
using zentenix.activedirectory.Containers;
using System;
using System.Collections.Generic;

namespace zentenix.activedirectory
{
    public class DomainQueryConfig
    {
        public DomainContainer.MultipleDomainPreferenceOrder DomainOrder {
            get;
            set;
        }

        /// <summary>
        /// A bit set tested with (Flags &amp; X) == X. DomainUser.GetBase picks the priority-one
        /// backend from the P1 bits and the fallback from the P2 bits. Leaving every P1 bit clear
        /// makes each DomainUser operation give up before any directory query.
        /// </summary>
        public DomainFlags Flags {
            get;
            set;
        }

        /// <summary>
        /// Defaults to 2, and ToString prints it as "Timeout: 2" with no unit.
        /// </summary>
        public int TimeoutMinutes {
            get;
            set;
        } = 2;

        /// <summary>
        /// Has no initializer, so a new instance starts at 0 until it is set.
        /// </summary>
        public int MaxResults {
            get;
            set;
        }

        public string Username {
            get;
            set;
        }

        public string Password {
            get;
            set;
        }

        /// <summary>
        /// The defaults are the standard LDAP (389), LDAPS (636), global catalog (3268) and global
        /// catalog over SSL (3269) ports. ToString prints all four in that order.
        /// </summary>
        public int LDAPPort {
            get;
            set;
        } = 389;

        public int LDAPPort_SSL {
            get;
            set;
        } = 636;

        public int LDAPGlobalCatalogPort {
            get;
            set;
        } = 3268;

        public int LDAPSGlobalCatalogPort_SSL {
            get;
            set;
        } = 3269;

        public bool LDAPSSLEnabled {
            get;
            set;
        }

        public bool EnableMultiForestAuthentication {
            get;
            set;
        }

        /// <summary>
        /// Starts null on a new instance. The copy constructor always gives the copy a non-null
        /// list, which is empty when the source list is null or empty.
        /// </summary>
        public List<string> EnabledDomainGuids {
            get;
            set;
        }

        /// <summary>
        /// When true, each DomainUser operation wraps its backend call in a Stopwatch and logs the
        /// elapsed milliseconds at Debug level.
        /// </summary>
        public bool MeasurePerformance {
            get;
            set;
        }

        public string EntryPoint {
            get;
            set;
        }

        public bool BypassExpiredAccountCheck {
            get;
            set;
        }

        public bool QueuedGroupMembersCheckEnabled {
            get;
            set;
        }

        /// <summary>
        /// Defaults to true. ToString reports it under the label ERef.
        /// </summary>
        public bool ChaseAllReferrals {
            get;
            set;
        } = true;

        public bool TryToFindDCInSameSite {
            get;
            set;
        }

        public bool UseLDAPForNetBIOSUnshortening {
            get;
            set;
        }

        public bool ThrowExceptions {
            get;
            set;
        }

        public bool UseSlowGroupRecursion {
            get;
            set;
        }

        public bool UseVLVForDeviceLookup {
            get;
            set;
        } = true;

        public bool ReferralChasingToHost {
            get;
            set;
        }

        public bool ReferralChasingToPath {
            get;
            set;
        }

        public bool ReferralChasingToUri {
            get;
            set;
        }

        /// <summary>
        /// Leaves every property at its initializer value: timeout 2, the four default ports,
        /// ChaseAllReferrals and UseVLVForDeviceLookup true, and everything else at its type
        /// default.
        /// </summary>
        public DomainQueryConfig()
        {
        }

        /// <summary>
        /// Copies every property of baseConfig, and a null baseConfig throws NullReferenceException
        /// on the first read. Strings are shared, which is harmless since they are immutable.
        /// EnabledDomainGuids gets its own list, so adding to or removing from the copy's list
        /// leaves the source untouched.
        /// </summary>
        public DomainQueryConfig(DomainQueryConfig baseConfig)
        {
            DomainOrder = baseConfig.DomainOrder;
            Flags = baseConfig.Flags;
            TimeoutMinutes = baseConfig.TimeoutMinutes;
            MaxResults = baseConfig.MaxResults;
            Username = baseConfig.Username;
            Password = baseConfig.Password;
            LDAPPort = baseConfig.LDAPPort;
            LDAPPort_SSL = baseConfig.LDAPPort_SSL;
            LDAPGlobalCatalogPort = baseConfig.LDAPGlobalCatalogPort;
            LDAPSGlobalCatalogPort_SSL = baseConfig.LDAPSGlobalCatalogPort_SSL;
            LDAPSSLEnabled = baseConfig.LDAPSSLEnabled;
            EnableMultiForestAuthentication = baseConfig.EnableMultiForestAuthentication;
            EntryPoint = baseConfig.EntryPoint;
            QueuedGroupMembersCheckEnabled = baseConfig.QueuedGroupMembersCheckEnabled;
            ChaseAllReferrals = baseConfig.ChaseAllReferrals;
            TryToFindDCInSameSite = baseConfig.TryToFindDCInSameSite;
            MeasurePerformance = baseConfig.MeasurePerformance;
            BypassExpiredAccountCheck = baseConfig.BypassExpiredAccountCheck;
            // A new list is always created first, so the copy never shares the source's list
            // instance, even when the source list is null.
            EnabledDomainGuids = new List<string>();

            if (baseConfig.EnabledDomainGuids != null && baseConfig.EnabledDomainGuids.Count > 0)
            {
                EnabledDomainGuids.AddRange(baseConfig.EnabledDomainGuids);
            }

            UseLDAPForNetBIOSUnshortening = baseConfig.UseLDAPForNetBIOSUnshortening;
            ThrowExceptions = baseConfig.ThrowExceptions;
            UseSlowGroupRecursion = baseConfig.UseSlowGroupRecursion;
            UseVLVForDeviceLookup = baseConfig.UseVLVForDeviceLookup;
            ReferralChasingToHost = baseConfig.ReferralChasingToHost;
            ReferralChasingToPath = baseConfig.ReferralChasingToPath;
            ReferralChasingToUri = baseConfig.ReferralChasingToUri;
        }

        /// <summary>
        /// Runs only when the garbage collector finalizes the object, at no set time.
        /// ClearCredentials does the same nulling on demand.
        /// </summary>
        ~DomainQueryConfig()
        {
            //Wipe sensitive data from params.
            Username = null;
            Password = null;
        }

        /// <summary>
        /// Nulls both credentials. ToString afterwards reports "Username: False" and "Password:
        /// False".
        /// </summary>
        public void ClearCredentials()
        {
            Username = null;
            Password = null;
        }

        /// <summary>
        /// Builds a one-line bracketed summary. Flag names appear in a fixed order, P1 before P2
        /// and within each DirectorySearcher, LDAP, Principals. For example, Flags = P2LDAP |
        /// P1Principals gives "Flags: [P1Principals, P2LDAP]". MeasurePerformance,
        /// BypassExpiredAccountCheck, ThrowExceptions and EnabledDomainGuids are not included.
        /// </summary>
        public override string ToString()
        {
            var flags = new List<string>();

            if ((Flags & DomainFlags.P1DirectorySearcher) == DomainFlags.P1DirectorySearcher)
            {
                flags.Add("P1DirectorySearcher");
            }

            if ((Flags & DomainFlags.P1LDAP) == DomainFlags.P1LDAP)
            {
                flags.Add("P1LDAP");
            }

            if ((Flags & DomainFlags.P1Principals) == DomainFlags.P1Principals)
            {
                flags.Add("P1Principals");
            }

            if ((Flags & DomainFlags.P2DirectorySearcher) == DomainFlags.P2DirectorySearcher)
            {
                flags.Add("P2DirectorySearcher");
            }

            if ((Flags & DomainFlags.P2LDAP) == DomainFlags.P2LDAP)
            {
                flags.Add("P2LDAP");
            }

            if ((Flags & DomainFlags.P2Principals) == DomainFlags.P2Principals)
            {
                flags.Add("P2Principals");
            }

            // Each credential is rendered only as True or False, for whether it holds
            // non-whitespace text. The summary therefore carries no credential values even though
            // DomainUser passes the config into its log calls. A null EntryPoint appears as "Not
            // Specified".
            return
                "[" +
                "Domain Order: " + DomainOrder.ToString() +
                ", Flags: [" + String.Join(", ", flags) + "], " +
                $"Timeout: {TimeoutMinutes}, " +
                $"Max Results: {MaxResults}, " +
                $"Username: {!String.IsNullOrWhiteSpace(Username)}, " +
                $"Password: {!String.IsNullOrWhiteSpace(Password)}, " +
                $"Ports: [{LDAPPort}, {LDAPPort_SSL}, {LDAPGlobalCatalogPort}, {LDAPSGlobalCatalogPort_SSL}], " +
                $"SSL: {LDAPSSLEnabled}, " +
                $"Enable Multi-Forest: {EnableMultiForestAuthentication}, " +
                "Entry Point: " + (EntryPoint ?? "Not Specified") +
                ", QGM: " + (QueuedGroupMembersCheckEnabled ? "Enabled" : "Disabled") +
                $", ERef: {ChaseAllReferrals}, " +
                $"Same Site: {TryToFindDCInSameSite}, " +
                $"LDAP NBUS: {UseLDAPForNetBIOSUnshortening}, " +
                $"Slow Group Recursion: {UseSlowGroupRecursion}, " +
                $"Use VirtualListView: {UseVLVForDeviceLookup}, " +
                $"Referral Chasing: [ToHost: {ReferralChasingToHost}, ToPath: {ReferralChasingToPath}, ToURI: {ReferralChasingToUri}]" +
                "]";
        }
    }
}
