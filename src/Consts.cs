/*
 * Holds the application-wide settings used across the code: the version string, key strings and
 * 16-byte initialization vectors for license and password encryption, the names of the license,
 * license-data and server-configuration files, and the role names. It also holds the nesting and
 * name-length limits for the organisational structure, and the cookie scheme name that Startup
 * uses to register cookie authentication and that authorized controllers rely on. These are public
 * static fields rather than constants, so any code can reassign them at run time.
 */
namespace TelnoLio.IKS
{
    /// <summary>
    /// Статичный класс для хранения констант Системы
    /// </summary>
    public static class Consts
    {
        /// <summary>
        /// Версия системы
        /// </summary>
        public static string Version = "2.5.9";
        /// <summary>
        /// Секретная строка для шифрования лицензии
        /// </summary>
        public static string LICENSESTRKEY = "LICENSE_STR_KEY_PLACEHOLDER_0000";
        /// <summary>
        /// Вектор инициализации шифрования лицензии
        /// </summary>
        public static byte[] LICENSEIVKEY = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        /// <summary>
        /// Key string and vector for password encryption, the same kind of pair as the license key
        /// string and vector above.
        /// </summary>
        public static string PASSWORDSTRKEY = "PASSWORD_KEY_PLACEHOLDER";
        public static byte[] PASSWORDIVKEY = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Имя файла с лицензией
        /// </summary>
        public static string LicenseFileName = "ikslicense.dat";
        /// <summary>
        /// Имя файла для построения лицензии
        /// </summary>
        public static string InfoForLicenseFileName = "IKSDataForLicense.dat";
        /// <summary>
        /// Имя файла с конфигурацией серверов
        /// </summary>
        public static string ServersFileName = "servers.xml";
        /// <summary>
        /// Имя схемы авторизации
        /// </summary>
        public static string CookieSchemeName = "iksAuthScheme";
        /// <summary>
        /// Роль администратора Системы
        /// </summary>
        public static string RoleOperator = "Operator";
        /// <summary>
        /// Роль анонимного пользователя
        /// </summary>
        public static string RoleAnonymous = "Anonymous";
        /// <summary>
        /// Максимальная вложенность оргструктуры
        /// </summary>
        public static int OrgDepMaxNestLevel = 8;
        /// <summary>
        /// Максимальная длина наименования структуры
        /// </summary>
        public static int OrgDepNameMaxLenght = 255;
    }
}
