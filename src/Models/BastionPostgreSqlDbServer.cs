/*
 * Adds a database name to BaseDbServer without a DataMember of its own. The value is stored in the
 * inherited AdditionalData dictionary under the key "DataBaseName", so it is serialized with the
 * base contract.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace TelnoLio.IKS.Models
{
    [DataContract]
    public class BastionPostgreSqlDbServer : BaseDbServer
    {
        /// <summary>
        /// Имя базы данных
        /// </summary>
        [Display(Name = "База данных", Order = 6)]
        [Required(ErrorMessage = "Требуется поле База данных"),
           RegularExpression("^(?!\\s*$).+", ErrorMessage = "Поле База данных не может быть пустой строкой")]
        public string DataBaseName
        {
            get
            {
                // A null dictionary or an absent key reads as an empty string.
                if (this.AdditionalData != null && AdditionalData.TryGetValue("DataBaseName", out string dbName))
                {
                    return dbName;
                }
                return string.Empty;
            }
            set
            {
                // The dictionary is created on the first set, for example after deserializing data
                // that had none.
                if (this.AdditionalData == null)
                {
                    AdditionalData = new System.Collections.Generic.Dictionary<string, string>();
                }
                AdditionalData["DataBaseName"] = value;
            }
        }
    }
}
