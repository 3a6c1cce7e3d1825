/*
 * Exercises the car-pass and material-values-pass API against the shared test database. Each test
 * first registers a personal pass through PersonalPass, then puts, reads back, replaces and
 * renumbers dependent passes, or walks them through issue and withdrawal. Expected pass numbers
 * are read from the staff sequences by LastNumber right after each put, so nothing may advance the
 * sequence between a put and the LastNumber call it is compared with. WithYearNumbering switches a
 * common.bconsts flag on for one action and always switches it off again. The database collection
 * keeps these tests from running in parallel with other classes in that collection.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TelnoLio.IKS.Models;
using Xunit;
using static TelnoLio.IKS.Tests.Database;

namespace TelnoLio.IKS.Tests
{
    [Collection("database")]
    public class CarAndMatValuePassTests
    {
        /// <summary>
        /// Stores a fresh permanent pass for a unique card on SRV and returns a PassBrief holding
        /// only card, type, status and person identity fields, which is what the car and
        /// material-value calls use to find the owning pass. CardStatus 1 matches the status a
        /// freshly put pass reads back with.
        /// </summary>
        private static async Task<PassBrief> PersonalPass()
        {
            var pass = PassTests.NewPass(UniqueCard());
            Assert.Equal("SRV:OK;", await Api().PutPass("SRV", pass));
            var p = pass.PersonData;
            return new PassBrief
            {
                CardCode = pass.CardCode, PassType = pass.PassType, CardStatus = 1,
                PersonData = new PersonBrief { Name = p.Name, FirstName = p.FirstName, SecondName = p.SecondName, BirthDate = p.BirthDate }
            };
        }

        /// <summary>
        /// Reads the current value of a staff sequence and left-pads it with zeros to six
        /// characters, the form PassNum takes. For example, last_value 42 gives "000042".
        /// </summary>
        private static string LastNumber(string sequence) => Sql($"select last_value from staff.{sequence}").ToString().PadLeft(6, '0');

        /// <summary>
        /// Sets the named constant to '1', runs the action and resets the constant to '0' in
        /// finally, so the flag is cleared even when an assertion inside the action throws. The
        /// reset writes a fixed '0', not whatever value was there before.
        /// </summary>
        private static async Task<T> WithYearNumbering<T>(string constant, Func<Task<T>> action)
        {
            Sql("update common.bconsts set value = '1' where name = @p0", constant);
            try { return await action(); }
            finally { Sql("update common.bconsts set value = '0' where name = @p0", constant); }
        }

        [Fact]
        public async Task CarPassIsPutReplacedAndNumbered()
        {
            var brief = await PersonalPass();
            // The first registration number is written in lower case and comes back as "A123BC77",
            // so the service upper-cases it and maps these letters to that form. The second car
            // carries only a registration number, which shows the other car fields are optional.
            var carPass = new CarPass
            {
                Pass = brief, StartDate = DateTime.Today, EndDate = DateTime.Today.AddDays(30),
                Cars = new[] { new Car { RegNo = "а123вс77", CarModel = "Лада", CarYear = 2015, CarPhoto = ValidationTests.Png() }, new Car { RegNo = "B777OP" } }
            };
            Assert.Equal("SRV:OK;", await Api().PutCarPass("SRV", carPass, false));
            // Assert.Single proves that exactly one car pass exists for this fresh person and
            // unwraps it in the same step.
            var read = Assert.Single(await Api().GetCarPassesByPersonPass("SRV", brief));
            // With year numbering off, the pass number is just the padded sequence value taken by
            // this put.
            Assert.Equal(LastNumber("sq_pass_num_car_pass"), read.PassNum);
            // A newly put car pass starts in status 0, which the error messages in
            // CarPassStatusMoves call a request.
            Assert.Equal(0, read.Status);
            Assert.Equal(brief.PersonData.Name, read.Pass.PersonData.Name);
            Assert.Equal(DateTime.Today.AddDays(30), read.EndDate);
            Assert.Equal(new[] { "A123BC77", "B777OP" }, read.Cars.Select(c => c.RegNo).OrderBy(r => r));
            var lada = read.Cars.Single(c => c.RegNo == "A123BC77");
            Assert.Equal(2015, lada.CarYear);
            // The photo is returned as base64 and is decoded back into an image to check its
            // width, so it must be a valid bitmap.
            using (var photo = Image.FromStream(new MemoryStream(Convert.FromBase64String(lada.CarPhoto))))
                Assert.Equal(200, photo.Width);

            // Setting Id and passing true as the last argument replaces the existing pass instead
            // of adding one. The car list is swapped wholesale, Id and PassNum stay the same, and
            // the status becomes 1.
            carPass.Id = read.Id;
            carPass.Cars = new[] { new Car { RegNo = "X001XX" } };
            Assert.Equal("SRV:OK;", await Api().PutCarPass("SRV", carPass, true));
            var updated = Assert.Single(await Api().GetCarPassesByPersonPass("SRV", brief));
            // Comparing Id, number and status as one array reports all three in a single failure
            // message.
            Assert.Equal(new object[] { read.Id, read.PassNum, 1 }, new object[] { updated.Id, updated.PassNum, updated.Status });
            Assert.Equal("X001XX", Assert.Single(updated.Cars).RegNo);

            // Clearing Id makes the next put create a second car pass for the same person, so the
            // list below is checked with Contains rather than Single.
            carPass.Id = null;
            var withYear = await WithYearNumbering("AUTO_PASS_NUM_CPI_WITHYEAR", async () =>
            {
                Assert.Equal("SRV:OK;", await Api().PutCarPass("SRV", carPass, false));
                return await Api().GetCarPassesByPersonPass("SRV", brief);
            });
            // With the flag on, the number gains a slash and the four-digit current year. For
            // example, sequence value 43 gives "000043/" followed by the year.
            Assert.Contains(withYear, p => p.PassNum == $"{LastNumber("sq_pass_num_car_pass")}/{DateTime.Now.Year}");

            // A brief whose person has a fresh unique name matches no personal pass, so the put
            // returns a per-server error string instead of throwing.
            carPass.Pass = new PassBrief { PassType = 1, CardStatus = 1, PersonData = new PersonBrief { Name = Unique("Никто") } };
            Assert.Equal("SRV:ошибка: персональный пропуск не найден;", await Api().PutCarPass("SRV", carPass, false));
            // An invalid registration number is rejected with no "SRV:" prefix, even though the
            // owner is also unknown, so field validation happens before any server is queried.
            carPass.Cars = new[] { new Car { RegNo = "Ж1" } };
            Assert.StartsWith("Неверные входные данные: значение поля RegNo", await Api().PutCarPass("SRV", carPass, false));
        }

        [Fact]
        public async Task CarPassStatusMoves()
        {
            var brief = await PersonalPass();
            // A car pass is accepted with only a start date and one car; EndDate is left unset.
            Assert.Equal("SRV:OK;", await Api().PutCarPass("SRV", new CarPass { Pass = brief, StartDate = DateTime.Today, Cars = new[] { new Car { RegNo = "M1" } } }, false));
            var id = Assert.Single(await Api().GetCarPassesByPersonPass("SRV", brief)).Id;
            // GetCarPasses filters by status: 0 lists requests, 1 lists issued passes, and null
            // lists every status.
            Assert.Contains(await Api().GetCarPasses("SRV", 0), p => p.Id == id);
            Assert.DoesNotContain(await Api().GetCarPasses("SRV", 1), p => p.Id == id);

            // Issuing moves status 0 to 1. A second issue fails because it only matches passes
            // still in status 0.
            Assert.Equal("SRV:OK;", await Api().IssueCarPass("SRV", id));
            Assert.Contains(await Api().GetCarPasses("SRV", 1), p => p.Id == id);
            Assert.Equal("SRV:ошибка: отсутствует пропуск с таким идентификатором и статусом 0 (\"заявка\");", await Api().IssueCarPass("SRV", id));
            // Withdrawal only matches passes in status 1 and leaves the pass in status 5, so a
            // repeat withdrawal fails.
            Assert.Equal("SRV:OK;", await Api().WithdrawCarPass("SRV", id));
            Assert.Equal(5, (await Api().GetCarPasses("SRV", null)).Single(p => p.Id == id).Status);
            Assert.Equal("SRV:ошибка: отсутствует пропуск с таким идентификатором и статусом 1 (\"выдан\");", await Api().WithdrawCarPass("SRV", id));
            // A missing server code or pass id is reported as invalid input with no server prefix.
            Assert.Equal("Неверные входные данные: отсутствует код сервера", await Api().IssueCarPass(null, id));
            Assert.Equal("Неверные входные данные: отсутствует идентификатор пропуска", await Api().WithdrawCarPass("SRV", null));
        }

        [Fact]
        public async Task MatValuePassIsPutReplacedAndNumbered()
        {
            // Two separate personal passes: the first owns the material-value pass, and the second
            // supplies a responsible person who exists in the database.
            var brief = await PersonalPass();
            var responsible = (await PersonalPass()).PersonData;
            // The type is unique per run, so the dictionary check further down can only pass if
            // this put added it.
            var type = Unique("Ноутбук");
            var org = Unique("Орг");
            // The backslash in the goal department round-trips unchanged. ToImport is set while
            // ToExport is left at its default and reads back false.
            var mvp = new MatValuePass
            {
                Pass = brief, MatPerson = responsible, ToImport = true, GoalOrganization = org, GoalDepartment = "Склад \\ Стеллаж",
                StartDate = DateTime.Today, EndDate = DateTime.Today.AddDays(7),
                MatValues = new[] { new MatValue { Type = type, ValFld1 = "инв. 1", ValFld10 = "десять", ValFld11 = "одиннадцать", ValFld20 = "двадцать" } }
            };
            Assert.Equal("SRV:OK;", await Api().PutMVPass("SRV", mvp, false));
            var read = Assert.Single(await Api().GetMVPassesByPersonPass("SRV", brief));
            Assert.Equal(LastNumber("sq_pass_num_mat_values_pass"), read.PassNum);
            Assert.Equal(new object[] { 0, true, false, responsible.Name, org, "Склад \\ Стеллаж", DateTime.Today.AddDays(7) },
                new object[] { read.Status, read.ToImport, read.ToExport, read.MatPerson.Name, read.GoalOrganization, read.GoalDepartment, read.EndDate });
            var value = Assert.Single(read.MatValues);
            Assert.Equal(new[] { type, "инв. 1", "десять", "одиннадцать", "двадцать" }, new[] { value.Type, value.ValFld1, value.ValFld10, value.ValFld11, value.ValFld20 });
            // The only value gets OrderNum 1, so order numbers start at one.
            Assert.Equal(1, value.OrderNum);
            // The put adds the new value type to dictionary 14 as a side effect.
            Assert.Contains(await Api().GetDictVals("SRV", 14), d => d.Value == type);

            mvp.Id = read.Id;
            mvp.GoalDepartment = null;
            // The leading null entry is skipped without error, yet the second value still gets
            // OrderNum 2. Numbering therefore follows array position, not the count of non-null
            // entries.
            mvp.MatValues = new[] { null, new MatValue { Type = "Монитор" } };
            Assert.Equal("SRV:OK;", await Api().PutMVPass("SRV", mvp, true));
            var updated = Assert.Single(await Api().GetMVPassesByPersonPass("SRV", brief));
            // After the replace, the number is kept, the status becomes 1, the organization stays,
            // and the department is cleared to null because it was sent as null.
            Assert.Equal(new object[] { read.PassNum, 1, org, null }, new object[] { updated.PassNum, updated.Status, updated.GoalOrganization, updated.GoalDepartment });
            Assert.Equal(2, Assert.Single(updated.MatValues, v => v.Type == "Монитор").OrderNum);

            mvp.Id = null;
            var withYear = await WithYearNumbering("AUTO_PASS_NUM_MVP_WITHYEAR", async () =>
            {
                Assert.Equal("SRV:OK;", await Api().PutMVPass("SRV", mvp, false));
                return await Api().GetMVPassesByPersonPass("SRV", brief);
            });
            Assert.Contains(withYear, p => p.PassNum == $"{LastNumber("sq_pass_num_mat_values_pass")}/{DateTime.Now.Year}");

            // Each error is triggered on its own. First a bad responsible person is sent with a
            // valid pass. Then MatPerson is null with an unknown pass, and that put fails only on
            // the pass, so a responsible person is optional.
            mvp.MatPerson = new PersonBrief { Name = Unique("Никто") };
            Assert.Equal("SRV:ошибка: материально-ответственное лицо не найдено;", await Api().PutMVPass("SRV", mvp, false));
            mvp.MatPerson = null;
            mvp.Pass = new PassBrief { PassType = 1, CardStatus = 1, PersonData = new PersonBrief { Name = Unique("Никто") } };
            Assert.Equal("SRV:ошибка: персональный пропуск не найден;", await Api().PutMVPass("SRV", mvp, false));
        }

        [Fact]
        public async Task MatValuePassStatusMoves()
        {
            var brief = await PersonalPass();
            // A material-value pass with no values and no responsible person is accepted.
            Assert.Equal("SRV:OK;", await Api().PutMVPass("SRV", new MatValuePass { Pass = brief, StartDate = DateTime.Today }, false));
            var id = Assert.Single(await Api().GetMVPassesByPersonPass("SRV", brief)).Id;
            Assert.Contains(await Api().GetMVPasses("SRV", 0), p => p.Id == id);

            Assert.Equal("SRV:OK;", await Api().IssueMVPass("SRV", id));
            Assert.Contains(await Api().GetMVPasses("SRV", 1), p => p.Id == id);
            Assert.Equal("SRV:ошибка: отсутствует пропуск с таким идентификатором и статусом 0 (\"заявка\");", await Api().IssueMVPass("SRV", id));
            Assert.Equal("SRV:OK;", await Api().WithdrawMVPass("SRV", id));
            Assert.Equal(5, (await Api().GetMVPasses("SRV", null)).Single(p => p.Id == id).Status);
            Assert.Equal("SRV:ошибка: отсутствует пропуск с таким идентификатором и статусом 1 (\"выдан\");", await Api().WithdrawMVPass("SRV", id));
            // With no server code the list call returns an empty result instead of an error.
            Assert.Empty(await Api().GetMVPasses(null, null));
        }
    }
}
