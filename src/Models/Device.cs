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

        public Device() { }

        public Device(XElement xml)
        {
            if (xml == null) {
                return;
            }
            // TryParse writes 0 to its out value on failure, so the -1 initializers never survive
            // and Sdn, DriverId and DeviceType become 0.
            int sdn = -1;
            int.TryParse(xml.Attribute("SDN")?.Value, out sdn);
            this.Sdn = sdn;
            int parentSdn = -1;
            // ParentSdn alone is set only on a successful parse, so it is the one nullable field
            // that can stay null.
            if (int.TryParse(xml.Attribute("PARENTSDN")?.Value, out parentSdn)) {
                this.ParentSdn = parentSdn;
            }
            int driverId = -1;
            int.TryParse(xml.Attribute("DRIVERID")?.Value, out driverId);
            this.DriverId = driverId;
            this.Name = xml.Attribute("NAME")?.Value;
            int devType = -1;
            int.TryParse(xml.Attribute("DEVICETYPE")?.Value, out devType);
            this.DeviceType = devType;
            int? typeId = this.DeviceType;
            // DeviceType is always set above, so the type name lookup always runs, including for
            // 0.
            this.DeviceTypeName = typeId != null ? DeviceTypeExtensions.GetDeviceTypeName(typeId.GetValueOrDefault()) : null;
        }
    }
}
