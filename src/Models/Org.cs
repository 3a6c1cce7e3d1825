/*
 * Reads an organization name from the ORGNAME attribute of an XML element, with an extended form
 * that also parses ORGID.
 */
using System;
using System.Xml.Linq;
using TelnoLio.IKS.Utils;

namespace TelnoLio.IKS.Models
{
    [IKSBastionObject("Организация")]
    public class Org : IBastionObject
    {
        /// <summary>
        /// Наименование организации
        /// </summary>
        [IKSBastionObjectField()]
        public string OrgName { get; set; }

        public Org() { }

        public Org(XElement xml)
        {
            if (xml == null)
                return;

            // OrgName is null when the element lacks ORGNAME.
            OrgName = xml.Attribute("ORGNAME")?.Value;
        }
    }

    /// <summary>
    /// Расширенная версия организции
    /// </summary>
    public class OrgExtended : Org
    {
        private int _orgId;

        public int OrgId()
        {
            return _orgId;
        }

        public OrgExtended() { }
        
        public OrgExtended(XElement xml):base(xml)
        {
            if (xml == null) return;
            
            // The base constructor runs first, and a missing or non-numeric ORGID leaves OrgId at
            // 0.
            int.TryParse(xml.Attribute("ORGID")?.Value, out int orgId);
            _orgId = orgId;
        }
    }
}
