/*
 * Holds a submitted username, password and remember-me flag. Validation requires both strings,
 * each 1 to 200 characters long.
 */
using System.ComponentModel.DataAnnotations;

namespace AspAuthentication.Core
{
    public class LoginContainer
    {
        [StringLength(200, MinimumLength = 1)]
        [Required(ErrorMessage = "required!")]
        public string Password { get; set; }

        [Required(ErrorMessage = "required!")]
        [StringLength(200, MinimumLength = 1)]
        public string Username { get; set; }

        public bool RememberMe { get; set; }

    }
}
