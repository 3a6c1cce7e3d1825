/*
 * Describes a database server connection as a data contract with display and validation
 * attributes; subclasses keep extra settings in AdditionalData. The password travels only in
 * encrypted form: Password encrypts on set and decrypts on get through EncodedPassword, and
 * HiddenPassword masks it for display. Port validation accepts 1 to 65535 with optional leading
 * zeros, so "0080" passes and "65536" fails.
 */
using System;
using TelnoLio.IKS.Utils;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Text;

namespace TelnoLio.IKS.Models
{
    /// <summary>
    /// KnownType lets the data contract serializer accept a BastionPostgreSqlDbServer wherever a
    /// BaseDbServer is declared.
    /// </summary>
    [DataContract, KnownType(typeof(BastionPostgreSqlDbServer))]
    public class BaseDbServer
    {
        [DataMember, Key, Display(AutoGenerateField = false)]
        public Guid Id { get; set; }

        /// <summary>
        /// Имя сервера
        /// </summary>
        [Display(Name = "Наименование сервера", Order = 3)]
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Код сервера
        /// </summary>
        [Display(Name = "Код сервера", Order = 1)]
        [DataMember, Required(ErrorMessage = "Требуется поле Код сервера"),
           RegularExpression("^(?!\\s*$).+", ErrorMessage = "Поле Код сервера не может быть пустой строкой")]
        public string Code { get; set; } //код сервера вводится вручную

        /// <summary>
        /// IP адрес или имя хоста
        /// </summary>
        [Display(Name = "IP-адрес", Order = 4)]
        [DataMember, Required(ErrorMessage = "Требуется поле IP-адрес"),
           RegularExpression("^(([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9\\-]*[a-zA-Z0-9])\\.)*([A-Za-z0-9]|[A-Za-z0-9][A-Za-z0-9\\-]*[A-Za-z0-9])$",
           ErrorMessage = "Требуется корректный IP-адрес или имя хоста")]
        public string IP { get; set; }

        /// <summary>
        /// Порт
        /// </summary>
        [Display(Name = "Порт", Order = 5)]
        [DataMember, Required(ErrorMessage = "Требуется поле Порт"), RegularExpression("^0*(?:6553[0-5]|655[0-2][0-9]|65[0-4][0-9]{2}|6[0-4][0-9]{3}|[1-5][0-9]{4}|[1-9][0-9]{1,3}|[1-9])$",
           ErrorMessage = "Поле Порт должно быть числом в диапазоне [1-65535]")]
        public string Port { get; set; }

        /// <summary>
        /// Имя пользователя
        /// </summary>
        [Display(Name = "Имя пользователя", Order = 7)]
        [DataMember, Required(ErrorMessage = "Требуется поле Имя пользователя"),
           RegularExpression("^(?!\\s*$).+", ErrorMessage = "Поле Имя пользователя не может быть пустой строкой")]
        public string UserName { get; set; }
        
        /// <summary>
        /// Пароль
        /// </summary>
        [DataType(DataType.Password)]
        [Display(Name = "Пароль", Order = 8)]
        [Required(ErrorMessage = "Требуется поле Пароль")]
        public string Password
        {
            // Each read decrypts EncodedPassword again; a null or empty array gives "".
            get
            {
                try
                {
                    return EncodedPassword == null || EncodedPassword.Length == 0
                        ? ""
                        : EncryptionExtensions.Decrypt(EncodedPassword, Encoding.UTF8.GetBytes(Consts.PASSWORDSTRKEY), Consts.PASSWORDIVKEY);
                }
                catch
                {
                    // Any exception during decryption also gives "", so a stored value that cannot
                    // be decrypted looks the same as no password.
                    return "";
                }
            }
            // Setting null or "" stores null, so a null password comes back as "". Only
            // EncodedPassword carries a DataMember, so the clear text is not part of the contract.
            set => EncodedPassword = string.IsNullOrEmpty(value) ? null : EncryptionExtensions.Encrypt(value, Encoding.UTF8.GetBytes(Consts.PASSWORDSTRKEY), Consts.PASSWORDIVKEY);
        }

        /// <summary>  
        /// Скрытый пароль
        /// </summary>
        [ScaffoldColumn(false)]
        public string HiddenPassword
        {
            // Builds one asterisk per character of the decrypted password; for example, "abc"
            // gives "***". The empty setter discards any assigned value.
            get
            {
                string result = "";
                foreach (var s in this.Password)
                {
                    result += "*";
                }
                return result;
            }
            set { }
        }

        /// <summary>
        /// Зашифрованный пароль
        /// </summary>
        [ScaffoldColumn(false)]
        [DataMember]
        public byte[] EncodedPassword { get; set; }
        
        /// <summary>
        /// true - сервер авторизации,
        /// false - не является сервером авторизации.
        /// </summary>
        [Display(Name = "Является сервером авторизации", Order = 2, ShortName = "Сервер авторизации")]
        [DataMember]
        public bool IsAuthenticationServer { get; set; }


        #region для работы с лицензиями

        /// <summary>
        /// The licence fields have no DataMember, so they do not travel with the serialized
        /// contract.
        /// </summary>
        [ScaffoldColumn(false)]
        public bool IsLicensed { get; set; }

        [ScaffoldColumn(false)]
        public string LicenseError { get; set; }

        #endregion

        /// <summary>
        /// This dictionary is protected, so only subclasses can read it, but it is still
        /// serialized. That is how derived settings such as DataBaseName persist without data
        /// members of their own.
        /// </summary>
        [DataMember]
        protected Dictionary<string, string> AdditionalData { get; set; }
    }
}
