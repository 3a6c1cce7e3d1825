/*
 * Unit tests for the models' input rules: personal, material-value and car passes, organisations,
 * departments, card numbers and time intervals. Validate returns an empty string when input is
 * accepted, and otherwise a message that starts with the prefix in Bad. Most cases build a valid
 * object and change one field, so the expected message comes from that change alone. Validating a
 * personal pass also fills in DateTo according to the pass type.
 */
using System;
using System.Drawing;
using System.IO;
using TelnoLio.IKS.Models;
using TelnoLio.IKS.Utils;
using Xunit;

namespace TelnoLio.IKS.Tests
{
    public class ValidationTests
    {
        private const string Bad = "Неверные входные данные: ";

        /// <summary>
        /// Draws a blank 40×20 bitmap, saves it as PNG and returns it as Base64, so the photo rules
        /// get an image that really decodes.
        /// </summary>
        internal static string Png()
        {
            using (var bmp = new Bitmap(40, 20))
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// This pass satisfies every rule: a ten-day range from today, full person data, a hex card
        /// code, and an interval whose end uses the hh:mm:ss form.
        /// </summary>
        private static Pass ValidPass(int passType = PassType.Permanent) => new Pass
        {
            PassType = passType,
            CardCode = "A1B2",
            DateFrom = DateTime.Today,
            DateTo = DateTime.Today.AddDays(10),
            PersonData = new Person { Name = "Иванов", FirstName = "Иван", Org = "ООО Ромашка", Post = "Инженер" },
            TimeInterval = new TimeInterval { TimeStart = "08:00", TimeEnd = "18:00:00" }
        };

        /// <summary>
        /// Applies one change to a fresh valid pass and returns the message, so each assertion
        /// tests a single rule.
        /// </summary>
        private static string Check(Action<Pass> change, bool checkTimeIntervals = true, int passType = PassType.Permanent)
        {
            var pass = ValidPass(passType);
            change(pass);
            return pass.Validate(checkTimeIntervals);
        }

        [Fact]
        public void PersonalPassDatesAreSetByPassType()
        {
            var permanent = ValidPass();
            permanent.DateTo = null;
            Assert.Equal("", permanent.Validate(true));
            // A permanent pass with no end date is accepted and gets 31 December of the current
            // year.
            Assert.Equal(new DateTime(DateTime.Now.Year, 12, 31), permanent.DateTo);

            var temporary = ValidPass(PassType.Temporary);
            Assert.Equal("", temporary.Validate(true));
            // A temporary pass keeps its end day but ends at 23:59:59. A one-time pass ends at
            // 23:59:59 of its start day, whatever DateTo was.
            Assert.Equal(DateTime.Today.AddDays(10).AddHours(23).AddMinutes(59).AddSeconds(59), temporary.DateTo);

            var oneTime = ValidPass(PassType.OneTime);
            Assert.Equal("", oneTime.Validate(true));
            Assert.Equal(DateTime.Today.AddHours(23).AddMinutes(59).AddSeconds(59), oneTime.DateTo);
        }

        [Fact]
        public void PersonalPassRulesReject()
        {
            // A null pass returns a message instead of throwing.
            Assert.Equal(Bad + "пустой пропуск", ((Pass)null).Validate(true));
            Assert.Equal(Bad + "не задана дата начала", Check(p => p.DateFrom = null));
            Assert.Equal(Bad + "некорректный тип пропуска (должен быть 1,2 или 4)", Check(p => p.PassType = 3));
            Assert.Equal(Bad + "не задана дата окончания для временного пропуска", Check(p => p.DateTo = null, passType: PassType.Temporary));
            // For a temporary pass an end before today is refused, and so is a start twenty days
            // ahead of a ten-day end.
            Assert.Equal(Bad + "дата окончания не может быть раньше текущей даты", Check(p => { p.DateFrom = DateTime.Today.AddDays(-5); p.DateTo = DateTime.Today.AddDays(-1); }, passType: PassType.Temporary));
            Assert.Equal(Bad + "дата начала не может быть позже даты окончания срока действия пропуска)", Check(p => p.DateFrom = DateTime.Today.AddDays(20), passType: PassType.Temporary));
            // Only the prefix is compared because the message goes on to state the range.
            Assert.StartsWith(Bad + "начало действия пропуска должно быть в диапазоне", Check(p => p.DateFrom = new DateTime(1800, 1, 1)));
            Assert.Equal(Bad + "отсуствуют персональные данные", Check(p => p.PersonData = null));
            Assert.StartsWith(Bad + "некорректный код карты", Check(p => p.CardCode = "XYZ"));
            Assert.Equal(Bad + "не задана фамилия", Check(p => p.PersonData.Name = " "));
            Assert.Equal(Bad + "не задано имя", Check(p => p.PersonData.FirstName = null));
            Assert.Equal(Bad + "отсутствует организация", Check(p => p.PersonData.Org = ""));
            Assert.Equal(Bad + "отсутствует должность", Check(p => p.PersonData.Post = null));
            Assert.Equal(Bad + "отсутствует временной интервал", Check(p => p.TimeInterval = null));
            // With checkTimeIntervals false, a missing interval is accepted.
            Assert.Equal("", Check(p => p.TimeInterval = null, checkTimeIntervals: false));
            Assert.Equal(Bad + "некорректные временные интервалы", Check(p => p.TimeInterval.TimeEnd = "25:00"));
            Assert.Equal(Bad + "табельный номер не может быть длиннее 20 символов", Check(p => p.PersonData.TableNo = new string('1', 21)));
            Assert.Equal(Bad + "должность не может быть длиннее 100 символов", Check(p => p.PersonData.Post = new string('д', 101)));
            // An empty segment between the separators counts as an empty organisation name.
            Assert.Equal(Bad + "имя организации не может быть пустым", Check(p => p.PersonData.Org = "A \\  \\ B"));
            Assert.Equal(Bad + "имя подразделения не может быть длиннее 255 символов", Check(p => p.PersonData.Dep = new string('o', 256)));
            // Organisation and department depths are added together: five levels plus four levels
            // make nine, which is over the limit of eight.
            Assert.Equal(Bad + "подразделения не могут иметь уровень вложенности более 8", Check(p => { p.PersonData.Org = "1 \\ 2 \\ 3 \\ 4 \\ 5"; p.PersonData.Dep = "6 \\ 7 \\ 8 \\ 9"; }));
            // Base64 that is not an image is refused, while the generated PNG passes.
            Assert.Equal(Bad + "передана некорректная фотография", Check(p => p.PersonData.Foto = "bm90IGFuIGltYWdl"));
            Assert.Equal("", Check(p => p.PersonData.Foto = Png()));
            Assert.Equal(Bad + "pin-код должен состоять из цифр", Check(p => p.Pincode = "12a"));
        }

        [Fact]
        public void MatValuePassRulesReject()
        {
            // Builds a valid material-value pass, so each case below changes one field.
            MatValuePass Mvp() => new MatValuePass { Pass = new PassBrief(), StartDate = DateTime.Today, MatValues = new[] { new MatValue { Type = "Ноутбук" } } };
            Assert.Equal("", Mvp().Validate());
            Assert.Equal(Bad + "отсутствует информация о персональном пропуске", new MatValuePass { StartDate = DateTime.Today }.Validate());
            var noStart = Mvp(); noStart.StartDate = null;
            Assert.Equal(Bad + "отсутствует дата начала действия пропуска", noStart.Validate());
            // A year far in the future falls outside the allowed range for the end date.
            var lateEnd = Mvp(); lateEnd.EndDate = new DateTime(2200, 1, 1);
            Assert.StartsWith(Bad + "окончание действия пропуска должно быть в диапазоне", lateEnd.Validate());
            var noType = Mvp(); noType.MatValues[0].Type = " ";
            Assert.Equal(Bad + "не указан тип материальной ценности", noType.Validate());
            var longField = Mvp(); longField.MatValues[0].ValFld10 = new string('x', 256);
            Assert.Equal(Bad + "значение поля ValFld10 не может быть длиннее 255 символов", longField.Validate());
            // A receiving department is refused unless a receiving organisation is also given.
            var depOnly = Mvp(); depOnly.GoalDepartment = "Склад";
            Assert.Equal(Bad + "указано принимающее подразделение, но не указана организация", depOnly.Validate());
            var deep = Mvp(); deep.GoalOrganization = "1 \\ 2 \\ 3 \\ 4 \\ 5"; deep.GoalDepartment = "6 \\ 7 \\ 8 \\ 9";
            Assert.Equal(Bad + "подразделения не могут иметь уровень вложенности более 8", deep.Validate());
        }

        [Fact]
        public void CarPassRulesReject()
        {
            // Builds a car pass holding one car with the given plate.
            CarPass Cp(string regNo) => new CarPass { Pass = new PassBrief(), StartDate = DateTime.Today, Cars = new[] { new Car { RegNo = regNo } } };
            Assert.Equal("", Cp("А123ВС77").Validate());
            // A car list holding only null counts as having no cars.
            Assert.Equal(Bad + "пропуск не содержит транспортных средств", new CarPass { Pass = new PassBrief(), StartDate = DateTime.Today, Cars = new Car[] { null } }.Validate());
            Assert.Equal(Bad + "отсутствует значение обязательного поля RegNo", Cp("").Validate());
            // The message repeats the plate and lists the refused letters; the letters in the
            // accepted plate pass.
            Assert.Equal(Bad + "значение поля RegNo 'Б123ЖЖ' содержит недопустимые символы 'БЖЖ'", Cp("Б123ЖЖ").Validate());
            Assert.Equal(Bad + "значение поля RegNo не может быть длиннее 16 символов", Cp(new string('1', 17)).Validate());
            // "AAAA" is valid Base64 but not an image, so it is refused like a bad personal photo.
            var photo = Cp("A1"); photo.Cars[0].CarPhoto = "AAAA";
            Assert.Equal(Bad + "передана некорректная фотография", photo.Validate());
        }

        [Fact]
        public void OrgAndDepartRulesReject()
        {
            Assert.Equal("", new Org { OrgName = "A \\ B" }.Validate());
            Assert.Equal("Неверные входные данные: отсутствует организация", ((Org)null).Validate());
            Assert.Equal("Неверные входные данные: имя организации не может быть пустым", new Org { OrgName = " " }.Validate());
            // Nine segments in the name exceed the limit of eight.
            Assert.Equal("Неверные входные данные: организация не может иметь уровень вложенности более 8", new Org { OrgName = "1 \\ 2 \\ 3 \\ 4 \\ 5 \\ 6 \\ 7 \\ 8 \\ 9" }.Validate());
            Assert.Equal("Неверные входные данные: имя организации не может быть длиннее 255 символов", new Org { OrgName = new string('o', 256) }.Validate());

            Assert.Equal("", new Depart { OrgName = "A", DepName = "B \\ C" }.Validate());
            Assert.Equal("Неверные входные данные: имя подразделения не может быть пустым", new Depart { OrgName = "A" }.Validate());
            Assert.Equal("Неверные входные данные: имя организации не может быть пустым", new Depart { DepName = "B" }.Validate());
            // The department limit also counts the organisation's levels: 5 + 4 = 9.
            Assert.Equal("Неверные входные данные: уровень вложенности подразделения не может быть более 8", new Depart { OrgName = "1 \\ 2 \\ 3 \\ 4 \\ 5", DepName = "6 \\ 7 \\ 8 \\ 9" }.Validate());
        }

        [Fact]
        public void CardNumberAndTimeIntervalRules()
        {
            // A null card number counts as valid, but blank text does not.
            Assert.True(((string)null).CheckForValidCardNo());
            Assert.True("00A1B2C3D4E5".CheckForValidCardNo());
            Assert.False(" ".CheckForValidCardNo());
            // A 0x prefix, an all-zero code and a thirteen-character code are all refused, while
            // twelve hex digits pass.
            Assert.False("0x1A".CheckForValidCardNo());
            Assert.False("000000000000".CheckForValidCardNo());
            Assert.False("1000000000000".CheckForValidCardNo());

            // Hours must be two digits from 00 to 23, minutes and optional seconds from 00 to 59,
            // and the parts are separated by colons.
            Assert.True("23:59".ValidateTimeInterval());
            Assert.True("00:00:59".ValidateTimeInterval());
            Assert.False("8:00".ValidateTimeInterval());
            Assert.False("24:00".ValidateTimeInterval());
            Assert.False("12:60".ValidateTimeInterval());
            Assert.False("12:00:60".ValidateTimeInterval());
            Assert.False("12-00-00".ValidateTimeInterval());
        }
    }
}
