/*
 * Reads a reader's SUBDEVICENO and SUBDEVICENAME from an XML element, the same attributes and
 * layout as AccessPoint. This constructor leaves ServID unset.
 */
using System;
using System.Xml.Linq;

using TelnoLio.IKS.Utils;

namespace TelnoLio.IKS.Models
{
    [IKSBastionObject("Точка прохода - считыватель")]
    public class EntryPoint : IBastionObject
    {
        [IKSBastionObjectField]
        public string ServID { get; set; }
        /// <summary>
        /// Идентификатор точки прохода
        /// </summary>
        [IKSBastionObjectField]
        public string SubDeviceNo { get; set; }
        /// <summary>
        /// Имя точки прохода
        /// </summary>
        [IKSBastionObjectField]
        public string SubDeviceName { get; set; }

        public EntryPoint() { }
        public EntryPoint(XElement xml)
        {
            // A null element gives an object whose three fields stay null.
            if (xml == null) {
                return;
            }
            this.SubDeviceNo = xml.Attribute("SUBDEVICENO")?.Value;
            this.SubDeviceName = xml.Attribute("SUBDEVICENAME")?.Value;
        }
    }
}
