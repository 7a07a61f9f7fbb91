/*
 * Holds BitLocker recovery records for a computer as a list of entries, each with recovery and
 * volume identifiers, the recovery password and optional creation and change times.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Cryptography.X509Certificates;

namespace zentenix.activedirectory.Computers
{
    public class BitlockerRecoveryInformationData
    {
        public string RecoveryGuid { get; set; }
        public string VolumeGuid { get; set; }
        public string RecoveryPassword { get; set; }
        public DateTime? WhenCreated { get; set; }
        public DateTime? WhenChanged { get; set; }
    }

    public class BitlockerRecoveryInformation : List<BitlockerRecoveryInformationData>
    {
        public void RemoveLastElement()
        {
            // Removing from an empty list does nothing instead of throwing.
            if (this.Count == 0)
            {
                return;
            }

            this.RemoveAt(this.Count - 1);
        }
    }
}
