/*
 * Holds one access point read from the SUBDEVICENO and SUBDEVICENAME attributes; CardEvent builds
 * one from its own event element. No attribute fills ServID, so it stays unset.
 */
using System;
using System.Xml.Linq;

using TelnoLio.IKS.Utils;

namespace TelnoLio.IKS.Models
{
    [IKSBastionObject("Точка прохода")]
    public class AccessPoint : IBastionObject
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

        public AccessPoint() { }
        public AccessPoint(XElement xml)
        {
            // A null element gives an object with every field null instead of an exception.
            if (xml == null) {
                return;
            }
            this.SubDeviceNo = xml.Attribute("SUBDEVICENO")?.Value;
            this.SubDeviceName = xml.Attribute("SUBDEVICENAME")?.Value;
        }
        
    }
}
