/*
 * Builds one device node from an XML element and resolves its type name through
 * DeviceTypeExtensions. Sdn, DriverId and DeviceType are set for every non-null element, while
 * ParentSdn stays null when PARENTSDN is absent or unparseable. The constructor does not fill
 * Childs.
 */
using System;
using System.Xml.Linq;
using System.Collections.Generic;

using TelnoLio.IKS.Utils;

namespace TelnoLio.IKS.Models
{
    [IKSBastionObject("Устройство")]
    public class Device : IBastionObject
    {
        [IKSBastionObjectField]
        public int? Sdn { get; set; }
        [IKSBastionObjectField]
        public int? ParentSdn { get; set; }
        [IKSBastionObjectField]
        public int? DriverId { get; set; }
        [IKSBastionObjectField]
        public string Name { get; set; }
        [IKSBastionObjectField]
        public int? DeviceType { get; set; }
        [IKSBastionObjectField]
        public string DeviceTypeName { get; set; }
        [IKSBastionObjectField]
        public IEnumerable<Device> Childs { get; set; }

        /// <summary>
        /// The parameterless constructor leaves every field null, including Childs.
        /// </summary>
        public Device() { }

        public Device(XElement xml)
        {
            if (xml == null) {
                return;
            }
            // A missing or bad SDN, DRIVERID or DEVICETYPE gives 0.
            int.TryParse(xml.Attribute("SDN")?.Value, out var sdn);
            this.Sdn = sdn;
            // Unlike SDN, a bad PARENTSDN stays null, so an absent parent can still be told apart
            // from a parent numbered 0.
            if (int.TryParse(xml.Attribute("PARENTSDN")?.Value, out var parentSdn)) {
                this.ParentSdn = parentSdn;
            }
            int.TryParse(xml.Attribute("DRIVERID")?.Value, out var driverId);
            this.DriverId = driverId;
            this.Name = xml.Attribute("NAME")?.Value;
            int.TryParse(xml.Attribute("DEVICETYPE")?.Value, out var devType);
            this.DeviceType = devType;
            // The type name is looked up for every device, including type 0.
            this.DeviceTypeName = DeviceTypeExtensions.GetDeviceTypeName(devType);
        }
    }
}
