/*
 * Holds one access level read from the ACCESSLEVEL and ACCESSLEVELNAME attributes of an XML
 * element. The parameterless constructor leaves every field at its default, and the XML
 * constructor never sets ServID.
 */
using TelnoLio.IKS.Utils;
using System;
using System.Xml.Linq;

namespace TelnoLio.IKS.Models
{
    [IKSBastionObject("Уровень доступа")]
    public class AccessLevel : IBastionObject
    {
        [IKSBastionObjectField]
        public string ServID { get; set; }

        /// <summary>
        /// Код.
        /// </summary>
        [IKSBastionObjectField]
        public long Id { get; set; }

        /// <summary>
        /// Наименование.
        /// </summary>
        [IKSBastionObjectField]
        public string Name { get; set; }


        public AccessLevel() { }
        public AccessLevel(XElement xml)
        {
            if (xml == null) {
                return;
            }
            // A missing or non-numeric ACCESSLEVEL leaves Id at 0; for example, "abc" gives 0.
            long.TryParse(xml.Attribute("ACCESSLEVEL")?.Value, out var id);
            this.Id = id;
            this.Name = xml.Attribute("ACCESSLEVELNAME")?.Value;
        }
    }
}
