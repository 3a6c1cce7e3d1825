/*
 * Holds one dictionary entry: a category number from CATEGORY and its text from VALUE.
 */
using System;
using System.Xml.Linq;

using TelnoLio.IKS.Utils;

namespace TelnoLio.IKS.Models
{
    [IKSBastionObject("Словарное значение")]
    public class DictVal : IBastionObject
    {
        /// <summary>
        /// id категории справочника в БД Бастион
        /// </summary>
        [IKSBastionObjectField]
        public int Category { get; set; }
        /// <summary>
        /// Значение
        /// </summary>
        [IKSBastionObjectField]
        public string Value { get; set; }

        public DictVal() { }
        public DictVal(XElement xml)
        {
            if (xml == null) {
                return;
            }
            // A missing or non-numeric CATEGORY gives 0; VALUE is copied as text and stays null
            // when absent.
            int.TryParse(xml.Attribute("CATEGORY")?.Value, out var cat);
            this.Category = cat;
            this.Value = xml.Attribute("VALUE")?.Value;
        }
    }
}
