/*
 * An entity keyed by a required name of 1 to 50 characters, which holds a list of DomainUser
 * objects.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace AspAuthentication.Core
{
    public class Application
    {
        [Key]
        [Required]
        [StringLength(50, MinimumLength = 1)]
        public string ApplicationName { get; set; }

        public IList<DomainUser> DomainUsers { get; set; }
    }
}
