using System.Data.Entity;
using AspAuthentication.Core;

namespace AspAuthentication.Persistence
{
	public class DomainContext : DbContext
	{
		public DomainContext(string connection)
			: base(connection)
		{
		}

		public DbSet<DomainUser> MembershipUsers { get; set; }

		public DbSet<DomainRole> DomainRoles { get; set; }

		public DbSet<Profile> Profiles { get; set; }

		public DbSet<ProfileItem> ProfileItems { get; set; }

		public DbSet<Application> Applications { get; set; }

		protected override void OnModelCreating(DbModelBuilder modelBuilder)
		{
			base.OnModelCreating(modelBuilder);
		}
	}
}
