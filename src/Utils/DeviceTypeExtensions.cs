/*
 * Maps numeric device type codes from the DeviceTypes enumeration to Russian display names. It
 * uses a static lookup table built once, when the class is first used, and exposes the lookup as
 * an extension method on int. Callers either cast an enumeration value to int or pass a raw code.
 * Codes missing from the table yield null rather than an error.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TelnoLio.IKS.Utils
{
	/// <summary>
	/// Расширения для поддержки типов устройств IKS
	/// </summary>
	public static class DeviceTypeExtensions
	{
		#region internal data

        /// <summary>
        /// The collection initializer calls Add for each entry. If two DeviceTypes members shared
        /// one numeric value, type initialization would throw and every later use of the class
        /// would fail. A new device type has no name until its entry is added here.
        /// </summary>
        private static readonly Dictionary<int, string> DeviceTypeNamesMap = new Dictionary<int, string>
        {
            {(int) DeviceTypes.System, "Система"},
            {(int) DeviceTypes.TV, "Телекамера"},
            {(int) DeviceTypes.TVGroup, "Группа телекамер"},
            {(int) DeviceTypes.Door, "Дверь"},
            {(int) DeviceTypes.Gate, "Ворота"},
            {(int) DeviceTypes.Controller, "Контроллер"},
            {(int) DeviceTypes.GuardShleif, "Охранный шлейф"},
            {(int) DeviceTypes.MetalDetector, "Металлодетектор"},
            {(int) DeviceTypes.FireShleif, "Пожарный шлейф"},
            {(int) DeviceTypes.PanicButton, "Тревожная кнопка"},
            {(int) DeviceTypes.Relay, "Реле"},
            {(int) DeviceTypes.Plan, "План"},
            {(int) DeviceTypes.PanicIn, "Тревожный вход"},
            {(int) DeviceTypes.Section, "Раздел"},
            {(int) DeviceTypes.AddrSmokeD, "Адресный дымовой датчик"},
            {(int) DeviceTypes.AddrTermoD, "Адресный тепловой датчик"},
            {(int) DeviceTypes.AddrFireButton, "Адресная пожарная кнопка"},
            {(int) DeviceTypes.AddrShleif, "Адресный подшлейф"},
            {(int) DeviceTypes.FireGroup, "Пожарная группа"},
            {(int) DeviceTypes.Reader, "Считыватель"},
            {(int) DeviceTypes.Keyboard, "Клавиатура"},
            {(int) DeviceTypes.DayGuard, "Круглосуточная охрана"},
            {(int) DeviceTypes.Prohod, "Турникет"},
            {(int) DeviceTypes.MndModule, "Модуль мониторинга"},
            {(int) DeviceTypes.ControlModule, "Модуль управления"},
            {(int) DeviceTypes.Agent, "Шлюз"},
            {(int) DeviceTypes.Server, "Сервер"},
            {(int) DeviceTypes.SectionsGroup, "Группа разделов"},
            {(int) DeviceTypes.Ksk, "КСК"},
            {(int) DeviceTypes.Operator, "Оператор ОПС"},
            {(int) DeviceTypes.User, "Пользователь ОПС"},
            {(int) DeviceTypes.LocalSection, "Локальный раздел"},
            {(int) DeviceTypes.AddrDevice, "Адресное устройство"},
            {(int) DeviceTypes.AddrNetDevice, "Радиорасширитель"},
            {(int) DeviceTypes.GlobalSection, "Глобальный раздел"},
            {(int) DeviceTypes.Marshrut, "Маршрут"},
            {(int) DeviceTypes.ControlPoint, "Контрольная точка"},
            {(int) DeviceTypes.UPR4X4, "Виртуальное устройство 1"},
            {(int) DeviceTypes.STRELEC, "Виртуальное устройство 2"},
            {(int) DeviceTypes.PROPISKA, "Виртуальное устройство 3"},
            {(int) DeviceTypes.NetGroup, "Сетевая группа"},
            {(int) DeviceTypes.ELSYSMB, "Контроллер Elsys-MB-IP"},
            {(int) DeviceTypes.SerialPort, "Последовательный порт"},
            {(int) DeviceTypes.Group, "Группа"},
            {(int) DeviceTypes.ESAPanel, "Панель Esa"},
            {(int) DeviceTypes.MESAPanel, "Панель Mesa"},
            {(int) DeviceTypes.Scenario, "Сценарий"},
            {(int) DeviceTypes.OPSGroup, "Группа ОПС"},
            {(int) DeviceTypes.Light, "Светильник"}
        };

		#endregion

		#region public functions

        public static string GetDeviceTypeName(this int deviceType)
        {
            string deviceTypeName;
            // TryGetValue leaves deviceTypeName null when the code is absent. Callers must
            // therefore handle a null name, for example before calling methods on it.
            DeviceTypeNamesMap.TryGetValue(deviceType, out deviceTypeName);
            return deviceTypeName;
        }

		#endregion
	}
}
