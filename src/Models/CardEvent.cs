/*
 * Builds a card access event from one XML element. The entry point is read from that same
 * element's SUBDEVICENO and SUBDEVICENAME attributes through AccessPoint.
 */
using System;
using System.Xml.Linq;

using TelnoLio.IKS.Utils;

namespace TelnoLio.IKS.Models
{
    [IKSBastionObject("Событие с картой доступа")]
    public class CardEvent : IBastionObject
    {
        [IKSBastionObjectField]
        public string CardCode { get; set; }
        [IKSBastionObjectField]
        public AccessPoint EntryPoint { get; set; }
        [IKSBastionObjectField]
        public DateTime? DateTime { get; set; }
        [IKSBastionObjectField]
        public string MsgText { get; set; }
        [IKSBastionObjectField]
        public int MsgCode { get; set; }
        [IKSBastionObjectField]
        public int MsgType { get; set; }
        [IKSBastionObjectField]
        public string Comments { get; set; }
        [IKSBastionObjectField]
        public string Photo { get; set; }

        public CardEvent() { }
        public CardEvent(XElement xml)
        {
            if (xml == null) {
                return;
            }
            this.CardCode = xml.Attribute("CARDCODE")?.Value;
            // The ServID of this entry point stays null here.
            this.EntryPoint = new AccessPoint(xml);
            // System is written out because, inside this class, DateTime names the nullable
            // property, which has no TryParse. A bad value gives null.
            this.DateTime = System.DateTime.TryParse(xml.Attribute("DATETIME")?.Value, out var dt) ? dt : (DateTime?)null;
            this.MsgText = xml.Attribute("MSGTEXT")?.Value;
            // A missing or non-numeric MSGCODE or MSGTYPE gives 0, which cannot be told apart from
            // a real code 0.
            int.TryParse(xml.Attribute("MSGCODE")?.Value, out var msgCode);
            this.MsgCode = msgCode;
            int.TryParse(xml.Attribute("MSGTYPE")?.Value, out var msgType);
            this.MsgType = msgType;
            this.Comments = xml.Attribute("COMMENTS")?.Value;
            // Photo is stored as the raw attribute string.
            this.Photo = xml.Attribute("PHOTO")?.Value;
        }
    }
}
