/*
 * Maps one flat XML element describing a material-goods pass onto a MatValuePass, reading every
 * scalar from attributes of that same element. Two nested briefs are also built from this element:
 * PassBrief reads CARDCODE, PASSTYPE, CARDSTATUS and the unprefixed person attributes, while
 * MatPerson reads the MATP-prefixed ones. MatValuePassExtended runs the base parse first and then
 * adds two integer ids kept in private fields.
 */
using System;
using System.Xml.Linq;
using TelnoLio.IKS.Utils;
using Newtonsoft.Json;

namespace TelnoLio.IKS.Models
{
    /// <summary>
    /// Передача материальных ценностей
    /// </summary>
    [IKSBastionObject("Материальный пропуск")]
    public class MatValuePass : IBastionObject
    {
        /// <summary>
        /// Идентификатор пропуска
        /// </summary>
        [IKSBastionObjectField()]
        public int? Id { get; set; }
        /// <summary>
        /// Номер пропуска
        /// </summary>
        [IKSBastionObjectField()]
        public string PassNum { get; set; }
        /// <summary>
        /// Дата оформления
        /// </summary>
        [IKSBastionObjectField()]
        public DateTime? CreateDate { get; set; }
        /// <summary>
        /// Фио лица, получающего имущество (материал)
        /// </summary>
        [IKSBastionObjectField()]
        public PersonBrief MatPerson { get; set; }
        /// <summary>
        /// Вынос
        /// </summary>
        [IKSBastionObjectField()]
        public bool ToExport { get; set; }
        /// <summary>
        /// Внос в помещение
        /// </summary>
        [IKSBastionObjectField()]
        public bool ToImport { get; set; }
        /// <summary>
        /// Статус карты
        /// </summary>
        [IKSBastionObjectField()]
        public int? Status { get; set; }
        /// <summary>
        /// Пропуск
        /// </summary>
        [IKSBastionObjectField()]
        public PassBrief Pass { get; set; }
        /// <summary>
        /// Дата начала действия
        /// </summary>
        [IKSBastionObjectField()]
        public DateTime? StartDate { get; set; }
        /// <summary>
        /// Дата окончания действия
        /// </summary>
        [IKSBastionObjectField()]
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// Цель организации
        /// </summary>
        [IKSBastionObjectField()]
        public string GoalOrganization { get; set; }
        /// <summary>
        /// Цель подразделения
        /// </summary>
        [IKSBastionObjectField()]
        public string GoalDepartment { get; set; }
        /// <summary>
        /// Список материальных ценностей
        /// </summary>
        [IKSBastionObjectField()]
        public MatValue[] MatValues { get; set; } = new MatValue[0];


        public MatValuePass() { }

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="xml">XML объект передачи материальных ценностей</param>
        public MatValuePass(XElement xml)
        {
            // With a null element every property keeps its default. MatValues is still an empty
            // array, because the property initializer runs before this body, and the constructor
            // never fills it.
            if (xml == null)
                return;

            // Id stays null when PASSID is missing or not an integer, since TryParse on a null
            // string returns false.
            if (int.TryParse(xml.Attribute("PASSID")?.Value, out int id))
                Id = id;

            PassNum = xml.Attribute("PASSNUM")?.Value;

            // Dates are parsed with the current culture, and an unparsable or missing value leaves
            // the property null.
            if (DateTime.TryParse(xml.Attribute("CREATEDATE")?.Value, out DateTime createDate))
                CreateDate = createDate;

            // With the MATP prefix, PersonBrief reads MATPNAME, MATPFIRSTNAME, MATPSECONDNAME and
            // MATPBIRTHDATE, which keeps this person apart from the pass holder read by PassBrief.
            MatPerson = new PersonBrief(xml, "MATP");

            // Only the exact string "1" gives true; "true", " 1" or a missing attribute all give
            // false.
            ToExport = String.Equals(xml.Attribute("TOEXPORT")?.Value, "1");

            ToImport = String.Equals(xml.Attribute("TOIMPORT")?.Value, "1");

            if (int.TryParse(xml.Attribute("STATUS")?.Value, out int status))
                Status = status;

            Pass = new PassBrief(xml);

            if (DateTime.TryParse(xml.Attribute("STARTDATE")?.Value, out DateTime startDate))
                StartDate = startDate;

            if (DateTime.TryParse(xml.Attribute("ENDDATE")?.Value, out DateTime endDate))
                EndDate = endDate;

            GoalOrganization = xml.Attribute("GOALORGANIZATION")?.Value;

            GoalDepartment = xml.Attribute("GOALDEPARTMENT")?.Value;
        }
    }

    /// <summary>
    /// Расширенная версия материальных пропусков
    /// </summary>
    public class MatValuePassExtended : MatValuePass
    {
        private int _goalOrgAttributeId;
        private int _goalOrgId;

        public int GoalOrgAttributeId()
        {
            return _goalOrgAttributeId;
        }

        public int GoalOrgId()
        {
            return _goalOrgId;
        }

        public MatValuePassExtended() { }
        
        public MatValuePassExtended(XElement xml):base(xml)
        {
            // The base constructor's early return does not skip this body, so the null check is
            // repeated here.
            if (xml == null) return;
            
            // TryParse sets the out value to 0 on failure, so a missing or non-numeric
            // GOALORGATTRIBUTEID yields 0 rather than null, unlike Id in the base class.
            int.TryParse(xml.Attribute("GOALORGATTRIBUTEID")?.Value, out int goalOrgAttributeId);
            _goalOrgAttributeId = goalOrgAttributeId;
            
            int.TryParse(xml.Attribute("GOALORGID")?.Value, out int goalOrgId);
            _goalOrgId = goalOrgId;
        }
    }
}
