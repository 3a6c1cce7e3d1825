/*
 * Holds a material value record read from one XML element. The twenty ValFld attributes are copied
 * verbatim with no parsing, so their meaning depends on Type, and a missing attribute gives null.
 * Only ORDERNUM is converted, to a nullable integer.
 */
using System;
using System.Xml.Linq;

using TelnoLio.IKS.Utils;

namespace TelnoLio.IKS.Models
{
    [IKSBastionObject("Материальная ценность")]
    public class MatValue : IBastionObject
    {
        [IKSBastionObjectField]
        public string Type { get; set; } //: "VALUE" или "CARD1".
        [IKSBastionObjectField]
        public string ValFld1 { get; set; }
        [IKSBastionObjectField]
        public string ValFld2 { get; set; }
        [IKSBastionObjectField]
        public string ValFld3 { get; set; }
        [IKSBastionObjectField]
        public string ValFld4 { get; set; }
        [IKSBastionObjectField]
        public string ValFld5 { get; set; }
        [IKSBastionObjectField]
        public string ValFld6 { get; set; }
        [IKSBastionObjectField]
        public string ValFld7 { get; set; }
        [IKSBastionObjectField]
        public string ValFld8 { get; set; }
        [IKSBastionObjectField]
        public string ValFld9 { get; set; }
        [IKSBastionObjectField]
        public string ValFld10 { get; set; }
        /// <summary>
        /// OrderNum sits between ValFld10 and ValFld11 only in declaration order; the constructor
        /// fills it last.
        /// </summary>
        [IKSBastionObjectField]
        public int? OrderNum { get; set; }
        [IKSBastionObjectField]
        public string ValFld11 { get; set; }
        [IKSBastionObjectField]
        public string ValFld12 { get; set; }
        [IKSBastionObjectField]
        public string ValFld13 { get; set; }
        [IKSBastionObjectField]
        public string ValFld14 { get; set; }
        [IKSBastionObjectField]
        public string ValFld15 { get; set; }
        [IKSBastionObjectField]
        public string ValFld16 { get; set; }
        [IKSBastionObjectField]
        public string ValFld17 { get; set; }
        [IKSBastionObjectField]
        public string ValFld18 { get; set; }
        [IKSBastionObjectField]
        public string ValFld19 { get; set; }
        [IKSBastionObjectField]
        public string ValFld20 { get; set; }

        /// <summary>
        /// The parameterless constructor leaves every field null.
        /// </summary>
        public MatValue() {}

        public MatValue(XElement xml)
        {
            // A null element returns with every field null, the same as the parameterless
            // constructor.
            if (xml == null) {
                return;
            }
            // Type is copied as given; nothing checks it against a set of expected values.
            Type = xml.Attribute("TYPE")?.Value;
            // Each VALFLDn attribute goes to the ValFld property with the same number; for
            // example, VALFLD7 goes to ValFld7. Attribute lookup in LINQ to XML is case-sensitive,
            // so "valfld7" would not match.
            ValFld1 = xml.Attribute("VALFLD1")?.Value;
            ValFld2 = xml.Attribute("VALFLD2")?.Value;
            ValFld3 = xml.Attribute("VALFLD3")?.Value;
            ValFld4 = xml.Attribute("VALFLD4")?.Value;
            ValFld5 = xml.Attribute("VALFLD5")?.Value;
            ValFld6 = xml.Attribute("VALFLD6")?.Value;
            ValFld7 = xml.Attribute("VALFLD7")?.Value;
            ValFld8 = xml.Attribute("VALFLD8")?.Value;
            ValFld9 = xml.Attribute("VALFLD9")?.Value;
            ValFld10 = xml.Attribute("VALFLD10")?.Value;
            // ValFld11 to ValFld20 follow the same one-to-one mapping.
            ValFld11 = xml.Attribute("VALFLD11")?.Value;
            ValFld12 = xml.Attribute("VALFLD12")?.Value;
            ValFld13 = xml.Attribute("VALFLD13")?.Value;
            ValFld14 = xml.Attribute("VALFLD14")?.Value;
            ValFld15 = xml.Attribute("VALFLD15")?.Value;
            ValFld16 = xml.Attribute("VALFLD16")?.Value;
            ValFld17 = xml.Attribute("VALFLD17")?.Value;
            ValFld18 = xml.Attribute("VALFLD18")?.Value;
            ValFld19 = xml.Attribute("VALFLD19")?.Value;
            ValFld20 = xml.Attribute("VALFLD20")?.Value;
            // OrderNum stays null when ORDERNUM is missing or not an integer; for example, "3"
            // gives 3, but "3.5" or "" give null.
            if (int.TryParse(xml.Attribute("ORDERNUM")?.Value, out var orderNum)) {
                OrderNum = orderNum;
            }
        }
    }
}
