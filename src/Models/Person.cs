using System;
using System.Xml.Linq;
using TelnoLio.IKS.Utils;

namespace TelnoLio.IKS.Models
{
    /// <summary>
    /// Персона
    /// </summary>
    [IKSBastionObject("Персона")]
    public class Person : IBastionObject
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
        /// Таб номер
        /// </summary>
        [IKSBastionObjectField()]
        public string TableNo { get; set; }
        /// <summary>
        /// Категория
        /// </summary>
        [IKSBastionObjectField()]
        public string PersonCat { get; set; }
        /// <summary>
        /// Организация
        /// </summary>
        [IKSBastionObjectField()]
        public string Org { get; set; }
        /// <summary>
        /// Подразделение
        /// </summary>
        [IKSBastionObjectField()]
        public string Dep { get; set; }
        /// <summary>
        /// Должность
        /// </summary>
        [IKSBastionObjectField()]
        public string Post { get; set; }
        /// <summary>
        /// Комментарии
        /// </summary>
        [IKSBastionObjectField()]
        public string Comments { get; set; }
        /// <summary>
        /// Документ кем выдан
        /// </summary>
        [IKSBastionObjectField()]
        public string DocIssueOrgan { get; set; }
        /// <summary>
        /// Документ серия
        /// </summary>
        [IKSBastionObjectField()]
        public string DocSer { get; set; }
        /// <summary>
        /// Документ номер
        /// </summary>
        [IKSBastionObjectField()]
        public string DocNo { get; set; }
        /// <summary>
        /// Документ дата выдачи
        /// </summary>
        [IKSBastionObjectField()]
        public DateTime? DocIssueDate { get; set; }
        /// <summary>
        /// Дата рождения
        /// </summary>
        [IKSBastionObjectField()]
        public DateTime? BirthDate { get; set; }
        /// <summary>
        /// Место рождения
        /// </summary>
        [IKSBastionObjectField()]
        public string BirthPlace { get; set; }
        /// <summary>
        /// Адрес
        /// </summary>
        [IKSBastionObjectField()]
        public string Address { get; set; }
        /// <summary>
        /// Телефон
        /// </summary>
        [IKSBastionObjectField()]
        public string Phone { get; set; }
        /// <summary>
        /// Фото
        /// </summary>
        [IKSBastionObjectField()]
        public string Foto { get; set; }
        /// <summary>
        /// Доп. поле 1
        /// </summary>
        [IKSBastionObjectField()]
        public string AddField1 { get; set; }
        /// <summary>
        /// Доп. поле 2
        /// </summary>
        [IKSBastionObjectField()]
        public string AddField2 { get; set; }
        /// <summary>
        /// Доп. поле 3
        /// </summary>
        [IKSBastionObjectField()]
        public string AddField3 { get; set; }
        /// <summary>
        /// Доп. поле 4
        /// </summary>
        [IKSBastionObjectField()]
        public string AddField4 { get; set; }
        /// <summary>
        /// Доп. поле 5
        /// </summary>
        [IKSBastionObjectField()]
        public string AddField5 { get; set; }
        /// <summary>
        /// Доп. поле 6
        /// </summary>
        [IKSBastionObjectField()]
        public string AddField6 { get; set; }
        /// <summary>
        /// Доп. поле 7
        /// </summary>
        [IKSBastionObjectField()]
        public string AddField7 { get; set; }
        /// <summary>
        /// Доп. поле 8
        /// </summary>
        [IKSBastionObjectField()]
        public string AddField8 { get; set; }
        /// <summary>
        /// Доп. поле 9
        /// </summary>
        [IKSBastionObjectField()]
        public string AddField9 { get; set; }
        /// <summary>
        /// Доп. поле 10
        /// </summary>
        [IKSBastionObjectField()]
        public string AddField10 { get; set; }
        /// <summary>
        /// Доп. поле 11
        /// </summary>
        [IKSBastionObjectField()]
        public string AddField11 { get; set; }
        /// <summary>
        /// Доп. поле 12
        /// </summary>
        [IKSBastionObjectField()]
        public string AddField12 { get; set; }
        /// <summary>
        /// Доп. поле 13
        /// </summary>
        [IKSBastionObjectField()]
        public string AddField13 { get; set; }
        /// <summary>
        /// Доп. поле 14
        /// </summary>
        [IKSBastionObjectField()]
        public string AddField14 { get; set; }
        /// <summary>
        /// Доп. поле 15
        /// </summary>
        [IKSBastionObjectField()]
        public string AddField15 { get; set; }
        /// <summary>
        /// Доп. поле 16
        /// </summary>
        [IKSBastionObjectField()]
        public string AddField16 { get; set; }
        /// <summary>
        /// Доп. поле 17
        /// </summary>
        [IKSBastionObjectField()]
        public string AddField17 { get; set; }
        /// <summary>
        /// Доп. поле 18
        /// </summary>
        [IKSBastionObjectField()]
        public string AddField18 { get; set; }
        /// <summary>
        /// Доп. поле 19
        /// </summary>
        [IKSBastionObjectField()]
        public string AddField19 { get; set; }
        /// <summary>
        /// Доп. поле 20
        /// </summary>
        [IKSBastionObjectField()]
        public string AddField20 { get; set; }
        /// <summary>
        /// Дата создания персоны
        /// </summary>
        [IKSBastionObjectField()]
        public DateTime? CreateDate { get; set; }

        /// <summary>
        /// Parameterless constructor leaves all fields null.
        /// </summary>
        public Person() { }

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="xml">XML объект персоны</param>
        public Person(XElement xml)
        {
            // A null element returns a person with every field null.
            if (xml == null)
                return;

            // Name holds the surname; FirstName and SecondName hold the given name and patronymic,
            // as the property comments state.
            Name = xml.Attribute("NAME")?.Value;
            FirstName = xml.Attribute("FIRSTNAME")?.Value;
            SecondName = xml.Attribute("SECONDNAME")?.Value;
            TableNo = xml.Attribute("TABLENO")?.Value;
            PersonCat = xml.Attribute("PERSONCAT")?.Value;
            // Org and Dep are kept as plain strings here, not as linked objects.
            Org = xml.Attribute("ORG")?.Value;
            Dep = xml.Attribute("DEP")?.Value;
            Post = xml.Attribute("POST")?.Value;
            Comments = xml.Attribute("COMMENTS")?.Value;
            DocIssueOrgan = xml.Attribute("DOCISSUEORGAN")?.Value;
            DocSer = xml.Attribute("DOCSER")?.Value;
            DocNo = xml.Attribute("DOCNO")?.Value;
            // Dates are parsed with the current culture; an unparsable or missing value leaves the
            // date null instead of failing.
            if (DateTime.TryParse(xml.Attribute("DOCISSUEDATE")?.Value, out DateTime docIssueDate))
                DocIssueDate = docIssueDate;
            if (DateTime.TryParse(xml.Attribute("BIRTHDATE")?.Value, out DateTime birthDate))
                BirthDate = birthDate;
            BirthPlace = xml.Attribute("BIRTHPLACE")?.Value;
            Address = xml.Attribute("ADDRESS")?.Value;
            Phone = xml.Attribute("PHONE")?.Value;
            // Foto is copied as the raw attribute text with no decoding.
            Foto = xml.Attribute("FOTO")?.Value;
            // Each AddFieldN reads the attribute ADDFLDN, so the property and attribute names
            // differ and must be kept in step when fields are added.
            AddField1 = xml.Attribute("ADDFLD1")?.Value;
            AddField2 = xml.Attribute("ADDFLD2")?.Value;
            AddField3 = xml.Attribute("ADDFLD3")?.Value;
            AddField4 = xml.Attribute("ADDFLD4")?.Value;
            AddField5 = xml.Attribute("ADDFLD5")?.Value;
            AddField6 = xml.Attribute("ADDFLD6")?.Value;
            AddField7 = xml.Attribute("ADDFLD7")?.Value;
            AddField8 = xml.Attribute("ADDFLD8")?.Value;
            AddField9 = xml.Attribute("ADDFLD9")?.Value;
            AddField10 = xml.Attribute("ADDFLD10")?.Value;
            AddField11 = xml.Attribute("ADDFLD11")?.Value;
            AddField12 = xml.Attribute("ADDFLD12")?.Value;
            AddField13 = xml.Attribute("ADDFLD13")?.Value;
            AddField14 = xml.Attribute("ADDFLD14")?.Value;
            AddField15 = xml.Attribute("ADDFLD15")?.Value;
            AddField16 = xml.Attribute("ADDFLD16")?.Value;
            AddField17 = xml.Attribute("ADDFLD17")?.Value;
            AddField18 = xml.Attribute("ADDFLD18")?.Value;
            AddField19 = xml.Attribute("ADDFLD19")?.Value;
            AddField20 = xml.Attribute("ADDFLD20")?.Value;
            // The creation date comes from PERSONCREATEDATE so it does not clash with the pass's
            // PASSCREATEDATE on a shared element.
            if (DateTime.TryParse(xml.Attribute("PERSONCREATEDATE")?.Value, out DateTime createDate))
                CreateDate = createDate;
        }
    }
}
