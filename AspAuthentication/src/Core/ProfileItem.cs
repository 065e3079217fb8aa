/*
 * Holds a single name and value pair, each 1 to 250 characters, tied to one Profile through the
 * ProfileUsername foreign key, which must also be set.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AspAuthentication.Core
{
    public class ProfileItem
    {
        public int Id { get; set; }

        [Required]
        [StringLength(250, MinimumLength = 1)]
        public string Name { get; set; }

        [StringLength(250, MinimumLength = 1)]
        [Required]
        public string Value { get; set; }

        [Required]
        [ForeignKey("ProfileUsername")]
        public Profile Profile { get; set; }

        [Required]
        public string ProfileUsername { get; set; }
    }
}
