/*
 * Builds a vehicle description from one XML element, copying each string attribute verbatim, so a
 * missing attribute gives null. Only CARYEAR is parsed; weight, volume, colour, owner and type
 * stay as the text delivered.
 */
using System;
using System.Xml.Linq;

using TelnoLio.IKS.Utils;

namespace TelnoLio.IKS.Models
{
    [IKSBastionObject("Транспортное средство")]
    public class Car : IBastionObject
    {
        [IKSBastionObjectField]
        public string RegNo { get; set; }
        [IKSBastionObjectField]
        public string CarModel { get; set; }
        [IKSBastionObjectField]
        public string CarDescription { get; set; }
        [IKSBastionObjectField]
        public string CarPhoto { get; set; }
        [IKSBastionObjectField]
        public int? CarYear { get; set; }
        [IKSBastionObjectField]
        public string CarColorStr { get; set; }
        [IKSBastionObjectField]
        public string CarWeight { get; set; }
        [IKSBastionObjectField]
        public string CarVolume { get; set; }
        [IKSBastionObjectField]
        public string CarOwnerStr { get; set; }
        [IKSBastionObjectField]
        public string CarTypeStr { get; set; }

        public Car() { }
        /// <summary>
        /// A null element returns an object whose fields are all null.
        /// </summary>
        public Car(XElement xml)
        {
            if (xml == null) {
                return;
            }
            this.RegNo = xml.Attribute("REGNO")?.Value;
            this.CarModel = xml.Attribute("CARMODEL")?.Value;
            this.CarDescription = xml.Attribute("CARDESCRIPTION")?.Value;
            // CarPhoto keeps the exact attribute text; nothing is decoded here.
            this.CarPhoto = xml.Attribute("CARPHOTO")?.Value;
            // CarYear stays null unless CARYEAR parses as an integer, so "unknown" and a missing
            // attribute both read as null, while "0" gives 0.
            if (int.TryParse(xml.Attribute("CARYEAR")?.Value, out var carYear)) {
                this.CarYear = carYear;
            }
            this.CarColorStr = xml.Attribute("CARCOLORSTR")?.Value;
            this.CarWeight = xml.Attribute("CARWEIGHT")?.Value;
            this.CarVolume = xml.Attribute("CARVOLUME")?.Value;
            this.CarOwnerStr = xml.Attribute("CAROWNERSTR")?.Value;
            this.CarTypeStr = xml.Attribute("CARTYPESTR")?.Value;
        }
    }
}
