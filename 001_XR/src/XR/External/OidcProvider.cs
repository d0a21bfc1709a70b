/*
 * Settings for one OpenID Connect provider read from XML; authorization and endSession are
 * excluded from serialization.
 */
using System;
using System.Xml.Serialization;

namespace XR.External
{
    public class OidcProvider
    {
        public String Name;
        public String Description;
        public String DiscoveryEndpoint; 
        public String ClientId;
        public String Scope;
        public String Resource;
        [XmlIgnore]
        public String authorization;
        [XmlIgnore]
        public String endSession;

        /// <summary>
        /// Scope split on spaces comes first. Failing that, Resource gives the single scope
        /// 'Resource/.default', and with neither set the array is empty.
        /// </summary>
        public string [] GetScopes() {
            if (!String.IsNullOrEmpty(Scope)) {
                return Scope.Split(' ');
            } else if (!String.IsNullOrEmpty(Resource)) {
                return new string[] { Resource+"/.default" };
            }
            // No scope or default token
            return new string[] { };
        }
    }
}
