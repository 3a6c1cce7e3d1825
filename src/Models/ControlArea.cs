/*
 * Holds a control area whose id and name come from the CTRLAREA_ID and CTRLAREA attributes;
 * Attendance builds one from its own element. The XML constructor never sets ServId.
 */
using System;
using System.Xml.Linq;

using TelnoLio.IKS.Utils;

namespace TelnoLio.IKS.Models
{
    [IKSBastionObject("Зона контроля")]
    public class ControlArea : IBastionObject
    {
        [IKSBastionObjectField]
        public string ServId { get; set; }
        /// <summary>
        /// Id зоны контроля
        /// </summary>
        [IKSBastionObjectField]
        public int Id { get; set; }
        /// <summary>
        /// Имя зоны контроля
        /// </summary>
        [IKSBastionObjectField]
        public string Name { get; set; }

        public ControlArea() { }
        public ControlArea(XElement xml)
        {
            if (xml == null) {
                return;
            }
            // A missing or bad id gives 0; for example, "x" gives 0.
            int.TryParse(xml.Attribute("CTRLAREA_ID")?.Value, out var ctrlAreaId);
            this.Id = ctrlAreaId;
            this.Name = xml.Attribute("CTRLAREA")?.Value;
        }
    }
}
