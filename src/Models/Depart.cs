/*
 * Reads department and organisation names from an XML element. DepartExtended also parses DEPID
 * and PARENTID into private fields, exposed through methods rather than properties, so they carry
 * no IKSBastionObjectField marker.
 */
using System;
using System.Xml.Linq;
using TelnoLio.IKS.Utils;

namespace TelnoLio.IKS.Models
{
    [IKSBastionObject("Подразделение")]
    public class Depart : IBastionObject
    {
        [IKSBastionObjectField]
        public string DepName { get; set; } //: Имя подразделения, может отсутствовать.
        [IKSBastionObjectField]
        public string OrgName { get; set; }

        public Depart() {}

        public Depart(XElement xml)
        {
            if (xml == null) {
                return;
            }
            this.DepName = xml.Attribute("DEPNAME")?.Value;
            this.OrgName = xml.Attribute("ORGNAME")?.Value;
        }
    }

    public class DepartExtended : Depart
    {
        private int _depId;
        private int _parentId;

        public int DepId() { return _depId; }
        public int ParentId() { return _parentId; }
        
        public DepartExtended() {}

        /// <summary>
        /// The base constructor runs first and also accepts null. A missing or non-numeric DEPID or
        /// PARENTID leaves the field at 0.
        /// </summary>
        public DepartExtended(XElement xml) : base(xml)
        {
            if (xml == null) {
                return;
            }
            int.TryParse(xml.Attribute("DEPID")?.Value, out var depId);
            _depId = depId;
            int.TryParse(xml.Attribute("PARENTID")?.Value, out var parentId);
            _parentId = parentId;
        }
    }
}
