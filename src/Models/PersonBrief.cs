/*
 * Holds a short person record read from attributes of an XML element, where an optional prefix
 * lets one element carry several people.
 */
using System;
using System.Xml.Linq;
using TelnoLio.IKS.Utils;

namespace TelnoLio.IKS.Models
{
    /// <summary>
    /// Персона. Краткая версия
    /// </summary>
    [IKSBastionObject("Персона (краткое описание)")]
    public class PersonBrief : IBastionObject
    {
        /// <summary>
        /// Фамилия
        /// </summary>
        [IKSBastionObjectField()]
        public string Name { get; set; }
        /// <summary>
        /// Имя
        /// </summary>
        [IKSBastionObjectField()]
        public string FirstName { get; set; }
        /// <summary>
        /// Отчество
        /// </summary>
        [IKSBastionObjectField()]
        public string SecondName { get; set; }
        /// <summary>
        /// Дата рождения
        /// </summary>
        [IKSBastionObjectField()]
        public DateTime? BirthDate { get; set; }

        public PersonBrief() { }

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="xml">XML объект персоны</param>
        public PersonBrief(XElement xml, string prefix = "")
        {
            // A null element leaves all four properties null.
            if (xml == null)
                return;
            
            // Each attribute name is the prefix plus a fixed suffix: the default empty prefix
            // reads NAME, while the prefix MATP reads MATPNAME.
            Name = xml.Attribute(prefix + "NAME")?.Value;
            FirstName = xml.Attribute(prefix + "FIRSTNAME")?.Value;
            SecondName = xml.Attribute(prefix + "SECONDNAME")?.Value;
            
            // A missing birth date, or one that does not parse under the current culture, leaves
            // BirthDate null.
            if (DateTime.TryParse(xml.Attribute(prefix + "BIRTHDATE")?.Value, out DateTime birthDate))
                BirthDate = birthDate;
        }
    }
}
