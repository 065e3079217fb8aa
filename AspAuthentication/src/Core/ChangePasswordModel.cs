/*
 * Defines the change-password form data, with required, length-limited old and new passwords plus
 * a confirmation field that carries no attributes.
 */
using System.Web;
using System.ComponentModel.DataAnnotations;

namespace AspAuthentication.Core
{
    public class ChangePasswordModel
    {
        public string ConfirmPassword { get; set; }

        [StringLength(200, MinimumLength = 1), Required(ErrorMessage = "required!")]
        public string OldPassword { get; set; }

        [Required(ErrorMessage = "required!"), StringLength(200, MinimumLength = 1)]
        public string NewPassword { get; set; }
    }
}
