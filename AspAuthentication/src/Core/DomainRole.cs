/*
 * Describes a role keyed by a name of 1 to 50 characters, holding the users assigned to it.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace AspAuthentication.Core
{
    public class DomainRole
    {
        [Key, StringLength(50, MinimumLength = 1)]
        public string RoleName { get; set; }

        public IList<DomainUser> DomainUsers { get; set; }
    }
}
