/*
 * Builds a vehicle pass from one XML element. Numeric and date attributes map to nullable
 * properties, so a missing or unparseable value reads as null instead of 0 or DateTime.MinValue.
 * The element does not fill Cars.
 */
using System;
using System.Xml.Linq;

using TelnoLio.IKS.Utils;

namespace TelnoLio.IKS.Models
{
    [IKSBastionObject("Транспортный пропуск")]
    public class CarPass : IBastionObject
    {
        [IKSBastionObjectField]
        public int? Id { get; set; }
        [IKSBastionObjectField]
        public DateTime? DateCreate { get; set; }
        [IKSBastionObjectField]
        public int? Status { get; set; }
        [IKSBastionObjectField]
        public string PassNum { get; set; }
        [IKSBastionObjectField]
        public PassBrief Pass { get; set; }
        [IKSBastionObjectField]
        public DateTime? StartDate { get; set; }
        [IKSBastionObjectField]
        public DateTime? EndDate { get; set; }
        [IKSBastionObjectField]
        public Car[] Cars { get; set; } = new Car[] { };

        public CarPass()
        {
        }
        public CarPass(XElement xml)
        {
            if (xml == null) {
                return;
            }
            if (int.TryParse(xml.Attribute("PASSID")?.Value, out var passId)) {
                this.Id = passId;
            }
            if (DateTime.TryParse(xml.Attribute("DATECREATE")?.Value, out var createDate)) {
                this.DateCreate = createDate;
            }
            if (int.TryParse(xml.Attribute("STATUS")?.Value, out var passStatus)) {
                this.Status = passStatus;
            }
            this.PassNum = xml.Attribute("PASSNUM")?.Value;
            // The pass summary is read from this same element, not from a child element.
            this.Pass = new PassBrief(xml);
            // Applies the same null-on-failure rule as a conditional; for example, STARTDATE
            // "garbage" gives null rather than a default date.
            this.StartDate = DateTime.TryParse(xml.Attribute("STARTDATE")?.Value, out var passStartDate) ? passStartDate : (DateTime?)null;
            this.EndDate = DateTime.TryParse(xml.Attribute("ENDDATE")?.Value, out var passEndDate) ? passEndDate : (DateTime?)null;
        }
    }
}
