using System;
using System.Xml.Linq;
using TelnoLio.IKS.Utils;

namespace TelnoLio.IKS.Models
{
    /// <summary>
    /// Пропуск. Краткая версия
    /// </summary>
    [IKSBastionObject("Пропуск (краткая информация)")]
    public class PassBrief : IBastionObject
    {
        /// <summary>
        /// Код карты
        /// </summary>
        [IKSBastionObjectField()]
        public string CardCode { get; set; }
        /// <summary>
        /// Персона
        /// </summary>
        [IKSBastionObjectField()]
        public PersonBrief PersonData { get; set; }
        /// <summary>
        /// Вид пропуска
        /// </summary>
        [IKSBastionObjectField()]
        public int? PassType { get; set; }
        /// <summary>
        /// Статус карты
        /// </summary>
        [IKSBastionObjectField()]
        public int? CardStatus { get; set; }

        /// <summary>
        /// Parameterless constructor leaves the nullable fields null.
        /// </summary>
        public PassBrief() { }

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="xml">XML объект пропуска</param>
        public PassBrief(XElement xml)
        {
            if (xml == null)
                return;
            
            // Person fields are read without a prefix from the same element as the card fields.
            PersonData = new PersonBrief(xml);
            
            CardCode = xml.Attribute("CARDCODE")?.Value;
            
            // A missing or non-numeric PassType or CardStatus stays null.
            PassType = int.TryParse(xml.Attribute("PASSTYPE")?.Value, out int passType) ? passType : (int?)null;
            
            CardStatus = int.TryParse(xml.Attribute("CARDSTATUS")?.Value, out int status) ? status : (int?)null;
        }
    }
}
