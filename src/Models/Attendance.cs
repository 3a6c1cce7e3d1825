/*
 * Builds a visit record from one XML element, copying string attributes as they are and parsing
 * the entrance flag and the timestamp. The same element is also passed to PersonBrief and
 * ControlArea, so the CTRLAREA text ends up both in CtrlArea and in ControlArea.Name.
 */
using System;
using System.Xml.Linq;

using TelnoLio.IKS.Utils;

namespace TelnoLio.IKS.Models
{
    [IKSBastionObject("Посещение")]
    public class Attendance : IBastionObject
    {
        [IKSBastionObjectField]
        public string CardCode { get; set; }
        [IKSBastionObjectField]
        public bool IsEntrance { get; set; }
        [IKSBastionObjectField]
        public DateTime DateTime { get; set; }
        [IKSBastionObjectField]
        public string Comments { get; set; }
        [IKSBastionObjectField]
        public string CtrlArea { get; set; }
        [IKSBastionObjectField]
        public string Tableno { get; set; }
        [IKSBastionObjectField]
        public ControlArea ControlArea { get; set; }
        [IKSBastionObjectField]
        public PersonBrief PersonData { get; set; }


        public Attendance() { }
        public Attendance(XElement xml)
        {
            if (xml == null) {
                return;
            }
            this.CardCode = xml.Attribute("CARDCODE")?.Value;
            // Only the exact value 1 counts as an entrance: "0", "2", text or a missing attribute
            // all give false.
            int.TryParse(xml.Attribute("ISENTRANCE")?.Value, out var isEntry);
            this.IsEntrance = isEntry == 1;
            // A missing or unparseable DATETIME leaves DateTime.MinValue, because this property is
            // not nullable.
            DateTime.TryParse(xml.Attribute("DATETIME")?.Value, out var dateTime);
            this.DateTime = dateTime;
            this.Comments = xml.Attribute("COMMENTS")?.Value;
            this.CtrlArea = xml.Attribute("CTRLAREA")?.Value;
            this.Tableno = xml.Attribute("TABLENO")?.Value;
            this.PersonData = new PersonBrief(xml, "");
            this.ControlArea = new ControlArea(xml);
        }
    }
}
