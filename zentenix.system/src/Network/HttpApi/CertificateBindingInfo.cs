/*
 * Abstract base that carries a binding's Hash, AppId, StoreName and Port as plain settable
 * properties.
 */
using log = zentenix.log.Log;
using System;

namespace zentenix.system.Network.HttpApi
{
    public abstract class CertificateBindingInfo
    {
        public String Hash { get; set; }
        public String AppId { get; set; }
        public String StoreName { get; set; }
        public Int32 Port { get; set; }
    }
}
