/*
 * Carries an operator login and password as plain strings, both required by validation attributes;
 * unlike BaseDbServer, the password here is neither encrypted nor masked.
 */
using System.ComponentModel.DataAnnotations;

using TelnoLio.IKS.Utils;

namespace TelnoLio.IKS.Models
{
    [IKSBastionObject("Оператор Бастиона")]
    public class BastionOperator
    {
        [IKSBastionObjectField]
        [Required(ErrorMessage = "Требуется поле логин оператора")]
        [Display(Name = "Логин оператора")]
        public string Opername { get; set; }
        [IKSBastionObjectField]
        [Required(ErrorMessage = "Требуется поле пароль оператора")]
        [DataType(DataType.Password)]
        [Display(Name = "Пароль оператора")]
        public string Password { get; set; }
    }
}
