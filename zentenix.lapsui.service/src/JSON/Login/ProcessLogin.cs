/*
 * Serves process-login.json to callers who need not be logged in. Initialize lifts the logged-in
 * requirement, Authorized accepts every request and LoadData does nothing, so the reply is built
 * from base-class state plus the serialized TwoFactorRequired flag.
 */
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.language;
using zentenix.log;
using zentenix.resourcemanager;
using System.Runtime.Serialization;

namespace zentenix.lapsui.service.JSON.Login
{
    [DResourceAttr("process-login.json", 2, 1)]
    [DataContract]
    internal class ProcessLogin : DynamicJSONResourceEx
    {
        public override bool Authorized()
        {
            return true;
        }

        public override void Initialize()
        {
            RequiresLoggedInUser = false;
        }

        protected override void LoadData()
        {
        }

        #region Attributes

        [DataMember]
        public bool TwoFactorRequired;

        #endregion
    }
}
