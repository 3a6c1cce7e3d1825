/*
 * Builds a full pass record from attributes of a single XML element, taking text fields as they
 * are and parsing dates and integers with TryParse. The base constructor leaves PersonData,
 * TimeInterval, EntryPoints and AccessLevels null. PassExtended fills PersonData by reading the
 * person attributes from the same element and adds three integer ids hidden from Newtonsoft.Json
 * serialization.
 */
using System;
using System.Xml.Linq;
using TelnoLio.IKS.Utils;
using Newtonsoft.Json;

namespace TelnoLio.IKS.Models
{
    /// <summary>
    /// Пропуск
    /// </summary>
    [IKSBastionObject("Пропуск")]
    public class Pass : IBastionObject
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
        public Person PersonData { get; set; }
        /// <summary>
        /// Вид пропуска
        /// </summary>
        [IKSBastionObjectField()]
        public int PassType { get; set; }
        /// <summary>
        /// Дата начала действия
        /// </summary>
        [IKSBastionObjectField()]
        public DateTime? DateFrom { get; set; }
        /// <summary>
        /// Дата конца срока действия
        /// </summary>
        [IKSBastionObjectField()]
        public DateTime? DateTo { get; set; }
        /// <summary>
        /// Статус карты
        /// </summary>
        [IKSBastionObjectField()]
        public int CardStatus { get; set; }
        /// <summary>
        /// Временной интервал
        /// </summary>
        [IKSBastionObjectField()]
        public TimeInterval TimeInterval { get; set; }
        /// <summary>
        /// Пункты входа
        /// </summary>
        [IKSBastionObjectField()]
        public EntryPoint[] EntryPoints { get; set; }
        /// <summary>
        /// Уровни доступа
        /// </summary>
        [IKSBastionObjectField()]
        public AccessLevel[] AccessLevels { get; set; }
        /// <summary>
        /// Категория пропуска
        /// </summary>
        [IKSBastionObjectField()]
        public string PassCat { get; set; }
        /// <summary>
        /// Дата оформления
        /// </summary>
        [IKSBastionObjectField()]
        public DateTime? CreateDate { get; set; }
        /// <summary>
        /// Дата изготовления
        /// </summary>
        [IKSBastionObjectField()]
        public DateTime? IssueDate { get; set; }
        /// <summary>
        /// ПИН-код
        /// </summary>
        [IKSBastionObjectField()]
        public string Pincode { get; set; }

        public Pass() { }

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="xml">XML объект пропуска</param>
        public Pass(XElement xml)
        {
            // A null element yields an object with null strings and dates and with PassType and
            // CardStatus at zero.
            if (xml == null)
                return;

            CardCode = xml.Attribute("CARDCODE")?.Value;
            // PassType and CardStatus are non-nullable, so a missing or non-numeric value becomes
            // 0. For example, PASSTYPE="abc" gives PassType 0, whereas PassBrief leaves these
            // values null.
            int.TryParse(xml.Attribute("PASSTYPE")?.Value, out int passtype);
            PassType = passtype;

            if (DateTime.TryParse(xml.Attribute("DATEFROM")?.Value, out DateTime dateFrom))
                DateFrom = dateFrom;

            if (DateTime.TryParse(xml.Attribute("DATETO")?.Value, out DateTime dateTo))
                DateTo = dateTo;

            int.TryParse(xml.Attribute("CARDSTATUS")?.Value, out int status);
            CardStatus = status;

            PassCat = xml.Attribute("PASSCAT")?.Value;

            // The pass date is read from PASSCREATEDATE while Person reads PERSONCREATEDATE, so
            // when PassExtended parses both from one element each keeps its own date.
            if (DateTime.TryParse(xml.Attribute("PASSCREATEDATE")?.Value, out DateTime createDate))
                CreateDate = createDate;

            if (DateTime.TryParse(xml.Attribute("ISSUEDATE")?.Value, out DateTime issueDate))
                IssueDate = issueDate;

            Pincode = xml.Attribute("PINCODE")?.Value;
        }
    }
    
    /// <summary>
    /// Расширенная версия пропуска
    /// </summary>
    public class PassExtended : Pass
    {
        /// <summary>
        /// These are get-only properties set once in the constructor, and JsonIgnore keeps them out
        /// of Newtonsoft.Json output.
        /// </summary>
        [JsonIgnore]
        public int DepId { get; }
        [JsonIgnore]
        public int DepAttributeId { get; }
        [JsonIgnore]
        public int AccessLevelId { get; }
        
        /// <summary>
        /// There is no parameterless constructor, so instances are only created from an element.
        /// </summary>
        public PassExtended(XElement xml) : base(xml)
        {
            if (xml == null) return;
            
            // Each id defaults to 0 when its attribute is missing or not an integer.
            int.TryParse(xml.Attribute("DEPID")?.Value, out int depId);
            DepId = depId;

            int.TryParse(xml.Attribute("DEPATTRIBUTEID")?.Value, out int depAttributeId);
            DepAttributeId = depAttributeId;

            int.TryParse(xml.Attribute("ACCESSLEVELID")?.Value, out int accessLevelId);
            AccessLevelId = accessLevelId;
            
            // Person reads its attributes from the same element as the pass, for example NAME and
            // TABLENO alongside CARDCODE.
            PersonData = new Person(xml);
        }
    }
}
