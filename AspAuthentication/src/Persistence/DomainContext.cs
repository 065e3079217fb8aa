/*
 * Entity Framework context for users, roles, profiles, profile items and applications. The string
 * passed in goes straight to DbContext, which accepts a connection string or its name. The model
 * setup fixes the table names of the user-role and user-application links.
 */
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
			// The join tables keep the names their scripts, stored procedures and callers use.
			modelBuilder.Entity<DomainUser>().HasMany(u => u.DomainRoles).WithMany(r => r.DomainUsers).Map(m => m.ToTable("DomainRoleDomainUsers"));
			modelBuilder.Entity<Application>().HasMany(a => a.DomainUsers).WithMany(u => u.Applications).Map(m => m.ToTable("ApplicationDomainUsers"));
		}
	}
}
