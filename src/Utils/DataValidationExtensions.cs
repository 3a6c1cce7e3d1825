/*
 * Checks incoming pass, material-value pass, car pass, organization and department data, and
 * returns an empty string when every check passes. Otherwise it returns a Russian message,
 * starting with "Неверные входные данные: ", that describes only the first check to fail. The Pass
 * check uses the card-code, time-interval and photo helpers below, and the car check reuses the
 * photo helper. Organization and department names are paths whose levels are separated by " \ "
 * (space, backslash, space). Each level is length-limited, and the total level count is capped by
 * Consts values. The Pass check also writes back into its argument: it normalizes DateTo and turns
 * blank optional text fields into null.
 */
using System;
using System.Linq;
using TelnoLio.IKS.Models;
using System.Drawing;
using System.IO;

namespace TelnoLio.IKS.Utils
{
	public static class DataValidationExtensions
	{
		/// <summary>
		/// Проверяет, является ли строка корректным номером 
		/// </summary>
		/// <param name="cardNo"></param>
		/// <returns>true - если строка содержит корректный номер</returns>
		public static bool CheckForValidCardNo(this string cardNo)
		{
			// A null or empty card code skips every test and returns true, so it counts as valid.
			// Only a non-empty code made entirely of whitespace is rejected here.
			if (!String.IsNullOrEmpty(cardNo) && string.IsNullOrWhiteSpace(cardNo))
				return false;

			// A non-empty code must parse as hexadecimal, be at most 12 characters long and be
			// non-zero. For example, "1A2B" parses to 6699 with length 4 and passes, and "0000"
			// parses to 0 and fails. "12G4" makes Hex2DecL return Int64.MinValue and fails.
			try
			{
				// не текстовое
				if (!String.IsNullOrEmpty(cardNo))
					if (cardNo.Hex2DecL() == Int64.MinValue ||
						// не 0x00000000
						cardNo.Length > 12 || cardNo.Hex2DecL() == 0)
						return false;
			}
			catch
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Преобразует шестнадцатиричную строку в целочисленное число типа Int64,
		/// при невозможности преобразования возвращает значение Int64.MinValue
		/// </summary>
		/// <param name="input">Строка для преобразо­вания</param>
		/// <returns></returns>
		public static long Hex2DecL(this string input)
		{
			// Any parse failure becomes Int64.MinValue instead of an exception, so callers test
			// the result against that value. Failures include null, non-hex characters, a "0x"
			// prefix, or more than 16 hex digits (overflow).
			try
			{
				// NumberStyles.HexNumber allows leading and trailing whitespace. It reads a full
				// 16-digit value as two's complement, so "FFFFFFFFFFFFFFFF" yields -1 rather than
				// failing.
				return Int64.Parse(input, System.Globalization.NumberStyles.HexNumber);
			}
			catch
			{
				return Int64.MinValue;
			}
		}

		/// <summary>
		/// Проверка входных данных пропуска
		/// </summary>
		/// <param name="pass"></param>
		/// <returns></returns>
		public static string Validate(this Pass pass, bool checkTimeIntervals)
		{
			// Every error message is built on this prefix, and only the final line returns an
			// empty string.
			string res = "Неверные входные данные: ";

			if (pass == null)
				return res + "пустой пропуск";

			// DateFrom must be present before the switch, because the one-time branch derives
			// DateTo from it.
			if (pass.DateFrom == null)
				return res + $"не задана дата начала";

			// The switch rejects unknown pass types and rewrites pass.DateTo in place. After it,
			// DateTo is never null, and the caller's object keeps the normalized end date even if
			// a later check fails.
			switch (pass.PassType)
			{
				case PassType.Permanent:
					{ // доступ без ограничений по сроку действия				
						// With no end date, a permanent pass runs to 31 December of the current
						// year at 00:00. Both branches with a given end date instead stretch it to
						// 23:59:59.
						if (pass.DateTo == null)
							pass.DateTo = new DateTime(DateTime.Now.Year, 12, 31);
						else
							pass.DateTo = new DateTime(pass.DateTo.Value.Year, pass.DateTo.Value.Month, pass.DateTo.Value.Day, 23, 59, 59);
					}
					break;
				case PassType.Temporary:
					{ // доступ с ограничениями 
						if (pass.DateTo == null)
							return res + "не задана дата окончания для временного пропуска"; // именно для этого типа пропуска поле DateTo обязательно для заполнения

						// Keeping the date and setting 23:59:59 makes the pass valid through the
						// whole last day. For example, an end at 08:15 becomes 23:59:59 on that
						// same day.
						pass.DateTo = new DateTime(pass.DateTo.Value.Year, pass.DateTo.Value.Month, pass.DateTo.Value.Day, 23, 59, 59);
					}
					break;
				case PassType.OneTime:
					{ // на 1 день
						// A one-time pass ends at 23:59:59 on its start day, replacing any DateTo
						// the caller sent.
						pass.DateTo = new DateTime(pass.DateFrom.Value.Year, pass.DateFrom.Value.Month, pass.DateFrom.Value.Day, 23, 59, 59);
					}
					break;
				default:
					{ // не указанный тип - возвращаем ошибку
						return res + "некорректный тип пропуска (должен быть 1,2 или 4)";
					}
			}

			// Full timestamps are compared here, so a start at any time on the same day as a
			// 23:59:59 end still passes.
			if (pass.DateFrom > pass.DateTo)
				return res + "дата начала не может быть позже даты окончания срока действия пропуска)";

			// Only calendar dates are compared with today's local date, so a pass ending today is
			// accepted.
			if (pass.DateTo != null && pass.DateTo.Value.Date < DateTime.Now.Date)
				return res + $"дата окончания не может быть раньше текущей даты";

			if (pass.DateFrom < new DateTime(1899, 1, 1) || pass.DateFrom > new DateTime(2100, 1, 1))
				return res + $"начало действия пропуска должно быть в диапазоне \"01.01.1899\" до \"01.01.2100\"";

			// Both bounds are inclusive, but the upper bound is midnight at the start of its day.
			// Because DateTo was moved to 23:59:59, an end date falling on that day already fails
			// here.
			if (pass.DateTo < new DateTime(1899, 1, 1) || pass.DateTo > new DateTime(2100, 1, 1))
				return res + $"окончание действия пропуска должно быть в диапазоне \"01.01.1899\" до \"01.01.2100\"";

			// PersonData must exist before any of its fields are read below.
			if (pass.PersonData == null)
				return res + "отсуствуют персональные данные";

			// A missing card code passes this test, because CheckForValidCardNo accepts null and
			// empty strings.
			if (!pass.CardCode.CheckForValidCardNo())
				return res + $"некорректный код карты (параметр cardNo должен быть 16-разрядным числом в виде строки длиной не более 12 цифр)";

			if (pass.DateFrom == null)
				return res + $"не задана дата начала действия пропуска";

			if (pass.PassType != PassType.Permanent && pass.PassType != PassType.Temporary &&
				pass.PassType != PassType.OneTime)
				return res + $"неверный тип пропуска (должен быть 1, 2 или 4)";

			if (pass.PassType == PassType.Temporary && pass.DateTo == null)
				return res + $"не задана дата окончания действия для временного пропуска";

			if (pass.PassType == PassType.OneTime && pass.DateFrom.Value.Date < DateTime.Now.Date)
				return res + $"дата начала действия разового пропуска не может быть раньше текущей даты";

			if (pass.DateFrom > pass.DateTo)
				return res + $"дата начала не может быть больше даты окончания срока действия пропуска";

			if (pass.DateTo != null && pass.DateTo.Value.Date < DateTime.Now.Date)
				return res + $"дата окончания не может быть раньше текущей даты";

			// Surname, first name, organization and position are mandatory, and a value made only
			// of whitespace counts as missing.
			if (string.IsNullOrWhiteSpace(pass.PersonData.Name)) return res + $"не задана фамилия";
			if (string.IsNullOrWhiteSpace(pass.PersonData.FirstName)) return res + $"не задано имя";
			if (string.IsNullOrWhiteSpace(pass.PersonData.Org)) return res + $"отсутствует организация";
			if (string.IsNullOrWhiteSpace(pass.PersonData.Post)) return res + $"отсутствует должность";

			// Time intervals are checked only when the caller asks. Both ends must be strings that
			// ValidateTimeInterval accepts.
			if (checkTimeIntervals)
			{
				if (pass.TimeInterval == null) return res + $"отсутствует временной интервал";
				if (!pass.TimeInterval.TimeStart.ValidateTimeInterval()) return res + $"некорректные временные интервалы";
				if (!pass.TimeInterval.TimeEnd.ValidateTimeInterval()) return res + $"некорректные временные интервалы";
			}

			// Optional text fields are length-limited only when they are present.
			if (pass.PersonData.TableNo != null && pass.PersonData.TableNo.Length > 20)
				return res + $"табельный номер не может быть длиннее 20 символов";

			if (pass.PersonData.PersonCat != null && pass.PersonData.PersonCat.Length > 100)
				return res + $"категория персоны не может быть длиннее 100 символов";

			// Post needs no null test here, because a blank Post already returned above.
			if (pass.PersonData.Post.Length > 100)
				return res + $"должность не может быть длиннее 100 символов";

			if (pass.PersonData.DocIssueOrgan != null && pass.PersonData.DocIssueOrgan.Length > 100)
				return res + $"название органа, выдавшего документ не может быть длиннее 100 символов";

			// The organization path is split into levels by replacing each " \ " with one marker
			// character and splitting on it. For example, "A \ B" gives ["A", "B"], while a
			// trailing separator in "A \ " gives ["A", ""], and the empty level is rejected. A
			// level made only of spaces is not rejected. A marker character already present in the
			// name also splits it.
			var orgarr = pass.PersonData.Org.Replace(" \\ ", "∰").Split('∰');
			foreach (string s in orgarr)
			{
				if (String.IsNullOrEmpty(s))
					return res + $"имя организации не может быть пустым";

				if (s.Length > Consts.OrgDepNameMaxLenght)
					return res + $"имя организации не может быть длиннее {Consts.OrgDepNameMaxLenght} символов";
			}

			// A missing or blank department contributes zero levels, so only the organization's
			// levels count toward the nesting limit.
			var deparr = new string[] { };
			if (!string.IsNullOrWhiteSpace(pass.PersonData.Dep))
			{
				deparr = pass.PersonData.Dep.Replace(" \\ ", "∰").Split('∰');
				foreach (string s in deparr)
				{
					if (String.IsNullOrEmpty(s))
						return res + $"имя подразделения не может быть пустым";

					if (s.Length > Consts.OrgDepNameMaxLenght)
						return res + $"имя подразделения не может быть длиннее {Consts.OrgDepNameMaxLenght} символов";
				}
			}

			// Organization and department levels together must not exceed
			// Consts.OrgDepMaxNestLevel. For example, two organization levels plus three
			// department levels count as five.
			if ((orgarr.Count() + deparr.Count()) > Consts.OrgDepMaxNestLevel)
				return res + $"подразделения не могут иметь уровень вложенности более {Consts.OrgDepMaxNestLevel}";

			// These clean-ups run only after every earlier check has passed. They turn
			// whitespace-only optional fields into null. An input rejected earlier keeps these
			// fields unchanged, though its DateTo was already rewritten.
			if (!string.IsNullOrEmpty(pass.PersonData.Dep) && string.IsNullOrWhiteSpace(pass.PersonData.Dep))
				pass.PersonData.Dep = null;

			if (string.IsNullOrWhiteSpace(pass.PersonData.DocIssueOrgan))
				pass.PersonData.DocIssueOrgan = null;

			if (string.IsNullOrWhiteSpace(pass.PersonData.PersonCat))
				pass.PersonData.PersonCat = null;

			// The photo is optional. When present, it must be Base64 text that System.Drawing can
			// load as an image.
			if (!string.IsNullOrEmpty(pass.PersonData.Foto) && !pass.PersonData.Foto.ValidateForCorrectPhoto()) // если передано некорректное или что мы не можем распознать - будет ошибка
				return res + $"передана некорректная фотография";

			// int.TryParse with default settings accepts a leading sign and surrounding spaces. It
			// rejects values beyond the Int32 range, so a ten-digit pin such as 9999999999 fails.
			if (!string.IsNullOrWhiteSpace(pass.Pincode) && !int.TryParse(pass.Pincode, out _))
				return res + $"pin-код должен состоять из цифр";

			return String.Empty;
		}

		/// <summary>
		/// Проверяет, является ли строка корректным временным интервалом с точностью до минут или секунд
		/// </summary>
		/// <param name="time"></param>
		/// <returns>true - если строка содержит корректный интервал</returns>
		public static bool ValidateTimeInterval(this string time)
		{
			// The format test uses total length (5 or 8) and part count (2 or 3) separately, then
			// range-checks the numbers. So "1:2:3" (length 5, three parts) passes as 01:02:03,
			// while "7:05" (length 4) fails.
			if (String.IsNullOrEmpty(time))
				return false;

			// формат времени не принят (допустимое '00:00' или '00:00:00')
			if (time.Length != 5 && time.Length != 8)
				return false;

			var ar = time.Split(':');

			// формат времени не принят (допустимое '00:00' или '00:00:00')
			if (ar.Count() != 2 && ar.Count() != 3)
				return false;

			int hour, minute; // retrieving hours and minetures as ints
			// формат времени не принят (допустимое '00:00' или '00:00:00')
			if (!int.TryParse(ar[0], out hour) || !int.TryParse(ar[1], out minute))
				return false;

			// Hours must be 0–23 and minutes 0–59, so "24:00" is rejected.
			if (minute < 0 || minute > 59 || hour < 0 || hour > 23)
				return false; // не принятый диапозон часов или минут

			// A two-part value gets zero seconds, which passes the seconds range check below.
			int second = 0; // default

			if (ar.Count() == 3)
			{
				// формат времени не принят (допустимое '00:00' или '00:00:00')
				if (!int.TryParse(ar[2], out second))
					return false;
			}

			if (second < 0 || second > 59)
				return false; // не принятый диапозон секунд

			return true; // кажется все ОК
		}

		/// <summary>
		/// Проверка входных данных
		/// </summary>
		/// <param name="pass"></param>
		/// <returns></returns>
		public static string Validate(this MatValuePass pass)
		{
			string res = "Неверные входные данные: ";

			if (pass == null)
				return res + "пустой пропуск";

			if (pass.Pass == null)
				return res + $"отсутствует информация о персональном пропуске";

			if (pass.StartDate == null)
				return res + $"отсутствует дата начала действия пропуска";

			if (pass.StartDate < new DateTime(1899, 1, 1) || pass.StartDate > new DateTime(2100, 1, 1))
				return res + $"начало действия пропуска должно быть в диапазоне \"01.01.1899\" до \"01.01.2100\"";

			// If EndDate is a nullable date, a null value passes this range check, because lifted
			// comparisons with null yield false.
			if (pass.EndDate < new DateTime(1899, 1, 1) || pass.EndDate > new DateTime(2100, 1, 1))
				return res + $"окончание действия пропуска должно быть в диапазоне \"01.01.1899\" до \"01.01.2100\"";

			// mat values
			if (pass.MatValues != null)
				foreach (MatValue m in pass.MatValues)
				{
					// Null entries are skipped rather than rejected, and a null or empty list
					// passes.
					if (m == null) continue;

					// Type is mandatory and may be up to 100 characters. The ten ValFld fields are
					// optional, each up to 255 characters.
					if (string.IsNullOrWhiteSpace(m.Type))
						return res + $"не указан тип материальной ценности";

					if (m.Type != null && m.Type.Length > 100)
						return res + $"название типа материальной ценности не может быть длиннее 100 символов";

					if (m.ValFld1 != null && m.ValFld1.Length > 255)
						return res + $"значение поля ValFld1 не может быть длиннее 255 символов";

					if (m.ValFld2 != null && m.ValFld2.Length > 255)
						return res + $"значение поля ValFld2 не может быть длиннее 255 символов";

					if (m.ValFld3 != null && m.ValFld3.Length > 255)
						return res + $"значение поля ValFld3 не может быть длиннее 255 символов";

					if (m.ValFld4 != null && m.ValFld4.Length > 255)
						return res + $"значение поля ValFld4 не может быть длиннее 255 символов";

					if (m.ValFld5 != null && m.ValFld5.Length > 255)
						return res + $"значение поля ValFld5 не может быть длиннее 255 символов";

					if (m.ValFld6 != null && m.ValFld6.Length > 255)
						return res + $"значение поля ValFld6 не может быть длиннее 255 символов";

					if (m.ValFld7 != null && m.ValFld7.Length > 255)
						return res + $"значение поля ValFld7 не может быть длиннее 255 символов";

					if (m.ValFld8 != null && m.ValFld8.Length > 255)
						return res + $"значение поля ValFld8 не может быть длиннее 255 символов";

					if (m.ValFld9 != null && m.ValFld9.Length > 255)
						return res + $"значение поля ValFld9 не может быть длиннее 255 символов";

					if (m.ValFld10 != null && m.ValFld10.Length > 255)
						return res + $"значение поля ValFld10 не может быть длиннее 255 символов";
				}

			// Destination organization and department follow the same level rules as a person's. A
			// department given without an organization is rejected. In that branch, a
			// whitespace-only department also counts as given, because only null or empty is
			// tested.
			if (!String.IsNullOrWhiteSpace(pass.GoalOrganization))
			{
				var orgarr = pass.GoalOrganization.Replace(" \\ ", "∰").Split('∰');
				foreach (string s in orgarr)
				{
					if (String.IsNullOrEmpty(s))
						return res + $"имя организации назначения не может быть пустым";

					if (s.Length > Consts.OrgDepNameMaxLenght)
						return res + $"имя организации назначения не может быть длиннее {Consts.OrgDepNameMaxLenght} символов";
				}

				var deparr = new string[] { };
				if (!string.IsNullOrWhiteSpace(pass.GoalDepartment))
				{
					deparr = pass.GoalDepartment.Replace(" \\ ", "∰").Split('∰');
					foreach (string s in deparr)
					{
						if (String.IsNullOrEmpty(s))
							return res + $"имя подразделения назначения не может быть пустым";

						if (s.Length > Consts.OrgDepNameMaxLenght)
							return res + $"имя подразделения назначения не может быть длиннее {Consts.OrgDepNameMaxLenght} символов";
					}
				}

				if ((orgarr.Count() + deparr.Count()) > Consts.OrgDepMaxNestLevel)
					return res + $"подразделения не могут иметь уровень вложенности более {Consts.OrgDepMaxNestLevel}";
			}
			else if (!String.IsNullOrEmpty(pass.GoalDepartment))
				return res + $"указано принимающее подразделение, но не указана организация";

			return String.Empty;
		}

		/// <summary>
		/// Проверка входных данных
		/// </summary>
		/// <param name="pass"></param>
		/// <returns></returns>
		public static string Validate(this CarPass pass)
		{
			string res = "Неверные входные данные: ";

			if (pass == null)
				return res + "пустой пропуск";

			if (pass.Pass == null)
				return res + $"отсутствует информация о персональном пропуске";

			if (pass.StartDate == null)
				return res + $"отсутствует дата начала действия пропуска";

			if (pass.StartDate < new DateTime(1899, 1, 1) || pass.StartDate > new DateTime(2100, 1, 1))
				return res + $"начало действия пропуска должно быть в диапазоне \"01.01.1899\" до \"01.01.2100\"";

			if (pass.EndDate < new DateTime(1899, 1, 1) || pass.EndDate > new DateTime(2100, 1, 1))
				return res + $"окончание действия пропуска должно быть в диапазоне \"01.01.1899\" до \"01.01.2100\"";

			// At least one non-null car is required; null entries are then skipped in the loop.
			if (pass.Cars == null || !pass.Cars.Any() || !pass.Cars.Any(c => c != null))
				return res + $"пропуск не содержит транспортных средств";

			if (pass.Cars != null)
				foreach (Car m in pass.Cars)
				{
					if (m == null) continue;

					if (String.IsNullOrEmpty(m.RegNo))
						return res + $"отсутствует значение обязательного поля RegNo";

					// Any non-empty result from Tools.GetRestrictedCyrillicSymbols rejects the
					// registration number and is quoted back in the message.
					var restrictedCyrillicSymbols = Tools.GetRestrictedCyrillicSymbols(m.RegNo);

					if (!String.IsNullOrEmpty(restrictedCyrillicSymbols))
						return res + $"значение поля RegNo '" + m.RegNo + "' содержит недопустимые символы '" + restrictedCyrillicSymbols + "'";

					if (m.CarColorStr != null && m.CarColorStr.Length > 40)
						return res + $"значение поля CarColorStr не может быть длиннее 40 символов";

					if (m.CarDescription != null && m.CarDescription.Length > 255)
						return res + $"значение поля CarDescription не может быть длиннее 255 символов";

					if (m.CarModel != null && m.CarModel.Length > 100)
						return res + $"значение поля CarModel не может быть длиннее 100 символов";

					if (m.CarOwnerStr != null && m.CarOwnerStr.Length > 255)
						return res + $"значение поля CarOwnerStr не может быть длиннее 255 символов";

					if (m.CarTypeStr != null && m.CarTypeStr.Length > 255)
						return res + $"значение поля CarTypeStr не может быть длиннее 255 символов";

					if (m.CarVolume != null && m.CarVolume.Length > 10)
						return res + $"значение поля CarVolume не может быть длиннее 10 символов";

					if (m.CarWeight != null && m.CarWeight.Length > 10)
						return res + $"значение поля CarWeight не может быть длиннее 10 символов";

					// RegNo's length limit is tested after the symbol and other field checks. So
					// an over-long number that also has restricted symbols reports the symbols
					// first.
					if (m.RegNo.Length > 16)
						return res + $"значение поля RegNo не может быть длиннее 16 символов";

					if (!String.IsNullOrEmpty(m.CarPhoto) && !m.CarPhoto.ValidateForCorrectPhoto())
						return res + $"передана некорректная фотография";
				}

			return String.Empty;
		}

		/// <summary>
		/// Returns true only if the string is Base64 that decodes to bytes Image.FromStream can
		/// load. Any exception from decoding or loading yields false, including for null or empty
		/// input. The loaded image is disposed at once, since only loadability matters.
		/// </summary>
		public static bool ValidateForCorrectPhoto(this string fotoStr)
		{
			// повреждено
			if (!String.IsNullOrEmpty(fotoStr) && string.IsNullOrWhiteSpace(fotoStr))
				return false;

			Image image;

			try
			{
				var imageBytes = Convert.FromBase64String(fotoStr);
				using (var ms = new MemoryStream(imageBytes))
				{
					image = Image.FromStream(ms);
					image.Dispose();
				}
			}
			catch
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Валидация организации
		/// </summary>
		/// <param name="org"></param>
		/// <returns></returns>
		public static string Validate(this Org org)
		{
			if (org == null)
				return "Неверные входные данные: отсутствует организация";

			if (String.IsNullOrWhiteSpace(org.OrgName))
				return "Неверные входные данные: имя организации не может быть пустым";

			var orgarr = org.OrgName.Replace(" \\ ", "∰").Split('∰');

			// The level count is checked before the levels themselves. So a name with too many
			// levels reports nesting even if one of its levels is also empty.
			if (orgarr.Count() > Consts.OrgDepMaxNestLevel)
				return $"Неверные входные данные: организация не может иметь уровень вложенности более {Consts.OrgDepMaxNestLevel}";

			foreach (string s in orgarr)
			{
				if (String.IsNullOrEmpty(s))
					return $"Неверные входные данные: невозможно добавить организацию с пустым именем";

				if (s.Length > Consts.OrgDepNameMaxLenght)
					return $"Неверные входные данные: имя организации не может быть длиннее {Consts.OrgDepNameMaxLenght} символов";
			}

			return String.Empty;
		}

		/// <summary>
		/// Валидация подразделения
		/// </summary>
		/// <param name="depart"></param>
		/// <returns></returns>
		public static string Validate(this Depart depart)
		{
			if (depart == null)
				return "Неверные входные данные: отсутствует подразделение";

			if (String.IsNullOrWhiteSpace(depart.OrgName))
				return "Неверные входные данные: имя организации не может быть пустым";

			if (String.IsNullOrWhiteSpace(depart.DepName))
				return "Неверные входные данные: имя подразделения не может быть пустым";

			var orgarr = depart.OrgName.Replace(" \\ ", "∰").Split('∰');
			var deparr = depart.DepName.Replace(" \\ ", "∰").Split('∰');

			// Both names are required, and their combined level count is checked before the
			// individual levels, as for organizations.
			if ((orgarr.Count() + deparr.Count()) > Consts.OrgDepMaxNestLevel)
				return $"Неверные входные данные: уровень вложенности подразделения не может быть более {Consts.OrgDepMaxNestLevel}";

			foreach (string s in orgarr)
			{
				if (String.IsNullOrEmpty(s))
					return "Неверные входные данные: имя организации не может быть пустым";

				if (s.Length > Consts.OrgDepNameMaxLenght)
					return $"Неверные входные данные: имя организации не может быть длиннее {Consts.OrgDepNameMaxLenght} символов";
			}

			foreach (string s in deparr)
			{
				if (String.IsNullOrEmpty(s))
					return "Неверные входные данные: имя подразделения не может быть пустым";

				if (s.Length > Consts.OrgDepNameMaxLenght)
					return $"Неверные входные данные: имя подразделения не может быть длиннее {Consts.OrgDepNameMaxLenght} символов";
			}

			return String.Empty;
		}
	}
}
