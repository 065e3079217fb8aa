/*
 * Stores and loads the domain entities through DomainContext. Every public operation opens its own
 * context and disposes it before returning, so returned objects are no longer tracked and related
 * data must be loaded up front. Create and Update route each object through AddObject or
 * UpdateObject, which pick the set by runtime type, then through ApplyChangesToDatabase. Search
 * and RetrieveDomainObject dispatch the same way for queries. The constructor can first provision
 * the database, tables and stored procedures.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.Entity;
using System.Linq.Expressions;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Configuration;
using System.Text;
using AspAuthentication.Core;
using AspAuthentication.Exceptions;
using AspAuthentication.Persistence.DatabaseScripts;

namespace AspAuthentication.Persistence
{
	public class UnitOfWork : IUnitOfWork
	{
		private string ConnectionString { get; set; }

		/// <summary>
		/// The database is created first so the table and procedure scripts have somewhere to run.
		/// DomainContext gets the name, while TableCreator gets the string resolved from
		/// configuration. A name absent from configuration makes that lookup return null and the
		/// constructor fail.
		/// </summary>
		public UnitOfWork(string connectionStringName, bool createDatabaseObjects)
		{
			if (createDatabaseObjects)
			{
				CreateDatabaseIfNotExist(connectionStringName);

				var connectionString =
					ConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString;

				// DomainUsers is the table Entity Framework gives the DomainUser entity; the two
				// join tables carry the names set in DomainContext.
				var domainTables = new List<string> { "DomainUsers", "Applications", "DomainRoles", "Profiles", "ProfileItems", "DomainRoleDomainUsers", "ApplicationDomainUsers" };
				var domainStoredProcedures = new List<string>
					{
						"InsertDomainRoleDomainUsers",
						"DeleteDomainRoleDomainUsers",
						"InsertApplicationDomainUsers",
						"DeleteApplicationDomainUsers",
						"DeleteProfiles"
					};

				TableCreator.CreateTablesIfNotExist(connectionString, domainTables);
				TableCreator.CreateStoredProcedure(connectionString, domainStoredProcedures);
			}

			ConnectionString = connectionStringName;
		}

		public T Create<T>(T baseObject) where T: class
		{
			using (var context = new DomainContext(ConnectionString))
			{
				AddObject(baseObject, context);
				ApplyChangesToDatabase(context);
			}
			return baseObject;
		}

		/// <summary>
		/// All objects are saved in one SaveChanges call, so a validation failure saves none of
		/// them; an empty list saves nothing and comes back unchanged.
		/// </summary>
		public IList<T> Create<T>(IList<T> baseObjects)
			where T: class
		{
			using (var context = new DomainContext(ConnectionString))
			{
				foreach (var baseObject in baseObjects)
				{
					AddObject(baseObject, context);
				}
				ApplyChangesToDatabase(context);
			}
			return baseObjects;
		}

		/// <summary>
		/// The object is attached and marked Modified, so every mapped column is written back, not
		/// only the changed ones.
		/// </summary>
		public T Update<T>(T domainBaseObject)
			where T: class
		{
			using (var dbContext = new DomainContext(ConnectionString))
			{
				UpdateObject(domainBaseObject, dbContext);
				ApplyChangesToDatabase(dbContext);
			}
			return domainBaseObject;
		}

		public IList<T> Update<T>(IList<T> domainBaseObjects)
			where T: class
		{
			using (var dbContext = new DomainContext(ConnectionString))
			{
				foreach (var domainBaseObject in domainBaseObjects)
				{
					UpdateObject(domainBaseObject, dbContext);
				}
				ApplyChangesToDatabase(dbContext);
			}
			return domainBaseObjects;
		}

		/// <summary>
		/// Search loads every match into a list and the first is returned. An empty result raises
		/// InvalidOperationException, which becomes EntityNotFoundException only when its message
		/// is exactly the text checked here. Any other InvalidOperationException is rethrown as is,
		/// and so is the Exception Search throws for an unsupported type.
		/// </summary>
		public T RetrieveDomainObject<T>(Expression<Func<T, bool>> predicate = null)
			where T : class
		{
			try
			{
				return Search(predicate).First();
			}
			catch (InvalidOperationException ex)
			{
				if (ex.Message.Equals("Sequence contains no elements"))
				{
					throw new EntityNotFoundException(string.Format("Could not find {0} with supplied criteria", typeof(T).Name), ex);
				}
				throw;
			}
		}

		/// <summary>
		/// First throws InvalidOperationException when no user has that name, not
		/// EntityNotFoundException; DeleteDomainRole behaves the same.
		/// </summary>
		public void DeleteDomainUser(string username)
		{
			using (var dbContext = new DomainContext(ConnectionString))
			{
				var domainUser = dbContext.MembershipUsers.First(u => u.UserName == username);
				dbContext.MembershipUsers.Remove(domainUser);
				ApplyChangesToDatabase(dbContext);
			}
		}

		public void DeleteDomainRole(string rolename)
		{
			using (var dbContext = new DomainContext(ConnectionString))
			{
				var domainRole = dbContext.DomainRoles.First(r => r.RoleName == rolename);
				dbContext.DomainRoles.Remove(domainRole);
				ApplyChangesToDatabase(dbContext);
			}
		}

		/// <summary>
		/// Contains on the array becomes an IN list in the query, so only profiles of this
		/// application whose user is listed are removed; with no match nothing changes.
		/// </summary>
		public void DeleteProfiles(string[] userNames, string applicationName)
		{
			using (var dbContext = new DomainContext(ConnectionString))
			{
				var profilesToDelete = dbContext.Profiles.Where(p => userNames.Contains(p.Username) && p.ApplicationName == applicationName);

				foreach (var profile in profilesToDelete)
				{
					dbContext.Profiles.Remove(profile);
				}

				ApplyChangesToDatabase(dbContext);
			}
		}

		/// <summary>
		/// Each supported type has its own branch because each has its own set and related data.
		/// Without a predicate a branch filters on its key column. The as-cast to List&lt;T&gt;
		/// succeeds because T is exactly that branch's type.
		/// </summary>
		public IList<T> Search<T>(Expression<Func<T, bool>> predicate = null) where T: class

		{
			using (var context = new DomainContext(ConnectionString))
			{
				if (typeof(T).Equals(typeof(DomainUser)))
				{

					Expression<Func<DomainUser, bool>> filter = u => u.UserName != "";

					if (predicate != null)
					{
						// Convert keeps the caller's body and parameter but types the lambda for
						// DomainUser, which works only because T is DomainUser in this branch.
						filter = Convert<T, DomainUser, bool>(predicate);
					}

					// Roles and applications are included eagerly because the context is disposed
					// before the caller reads them.
					return context.MembershipUsers.Include("DomainRoles").Include("Applications").Where(filter).ToList() as List<T>;
				}

				if (typeof(T).Equals(typeof(DomainRole)))
				{
					Expression<Func<DomainRole, bool>> filter = c => c.RoleName != "";

					if (predicate != null)
					{
						filter = Convert<T, DomainRole, bool>(predicate);
					}

					return context.DomainRoles.Where(filter).ToList() as List<T>;
				}
				
				if (typeof(T).Equals(typeof(Application)))
				{
					Expression<Func<Application, bool>> filter = c => c.ApplicationName != "";

					if (predicate != null)
					{
						filter = Convert<T, Application, bool>(predicate);
					}

					return context.Applications.Where(filter).ToList() as List<T>;
				}

				if (typeof(T).Equals(typeof(Profile)))
				{
					Expression<Func<Profile, bool>> filter = c => c.Username != "";

					if (predicate != null)
					{
						filter = Convert<T, Profile, bool>(predicate);
					}

					// Profiles come with their ProfileData; the role and application branches load
					// no related data.
					return context.Profiles.Include("ProfileData").Where(filter).ToList() as List<T>;
				}
			}

			throw new Exception(string.Format("The supplied type {0} is not supported", typeof(T).FullName));
		}

		public int ExecuteSql(string sqlCommand, params object[] parameters)
		{
			using (var dbContext = new DomainContext(ConnectionString))
			{
				return dbContext.Database.ExecuteSqlCommand(sqlCommand, parameters);
			}
		}

		/// <summary>
		/// SqlQuery runs lazily, so AddRange enumerates it inside the using block; the rows become
		/// T objects the context does not track.
		/// </summary>
		public IList<T> RetrieveEntitiesFromDatabase<T>(string sqlCommand) where T: class
		{
			var entities = new List<T>();

			using (var dbContext = new DomainContext(ConnectionString))
			{
				entities.AddRange(dbContext.Database.SqlQuery<T>(sqlCommand));
			}

			return entities;
		}

		/// <summary>
		/// The exact runtime type is compared, so a subclass of a supported type is rejected.
		/// Attaching two objects with the same key to one context, as a list with duplicates would,
		/// makes Entity Framework throw.
		/// </summary>
		private static void UpdateObject<T>(T domainBaseObject, DomainContext context)
		{
			if (domainBaseObject.GetType().Equals(typeof(DomainUser)))
			{
				var domainUser = domainBaseObject as DomainUser;
				context.MembershipUsers.Attach(domainUser);
				context.Entry(domainUser).State = EntityState.Modified;
				return;
			}
			
			if (domainBaseObject.GetType().Equals(typeof(DomainRole)))
			{
				var domainRole = domainBaseObject as DomainRole;
				context.DomainRoles.Attach(domainRole);
				context.Entry(domainRole).State = EntityState.Modified;
				return;
			}
			
			if (domainBaseObject.GetType().Equals(typeof(Application)))
			{
				var application = domainBaseObject as Application;
				context.Applications.Attach(application);
				context.Entry(application).State = EntityState.Modified;
				return;
			}

			if (domainBaseObject.GetType().Equals(typeof(Profile)))
			{
				var profile = domainBaseObject as Profile;
				context.Profiles.Attach(profile);
				context.Entry(profile).State = EntityState.Modified;
				return;
			}

			throw new Exception(string.Format("The supplied type {0} is not supported", domainBaseObject.GetType().FullName));
		}

		private static void AddObject<T>(T domainBaseObject, DomainContext context)
		{
			if (domainBaseObject.GetType().Equals(typeof(DomainUser)))
			{
				context.MembershipUsers.Add(domainBaseObject as DomainUser);
				return;
			}
			
			if (domainBaseObject.GetType().Equals(typeof(DomainRole)))
			{
				context.DomainRoles.Add(domainBaseObject as DomainRole);
				return;
			}
			
			if (domainBaseObject.GetType().Equals(typeof(Application)))
			{
				context.Applications.Add(domainBaseObject as Application);
				return;
			}
			
			// A profile replaces any stored profile of the same username. The first match is
			// loaded with its ProfileData and removed, then the new one is added, so both land in
			// the one SaveChanges that follows. Matching is by username only, whatever the
			// application name.
			if (domainBaseObject.GetType().Equals(typeof(Profile)))
			{
				var username = (domainBaseObject as Profile).Username;
				var profiles = context.Profiles.Include("ProfileData").Where(p => p.Username == username).ToList();
				var profile = profiles.FirstOrDefault();
				if (profile != null)
				{
					context.Profiles.Remove(profile);
				}
				context.Profiles.Add(domainBaseObject as Profile);
				return;
			}

			throw new Exception(string.Format("The supplied type {0} is not supported", domainBaseObject.GetType().FullName));
		}

		/// <summary>
		/// Rebuilds the lambda around the same body and parameters with a new delegate type,
		/// wrapping the body in a conversion to TResult. Expression.Lambda checks parameter types,
		/// so TInput must match TOutput.
		/// </summary>
		private static Expression<Func<TOutput, TResult>> Convert<TInput, TOutput, TResult>(Expression<Func<TInput, TResult>> expression)
		{
			var unaryExpression = Expression.Convert(expression.Body, typeof(TResult));

			return Expression.Lambda<Func<TOutput, TResult>>(unaryExpression, expression.Parameters);
		}


		/// <summary>
		/// Validation failures are rethrown with a message naming each failing entity type and each
		/// property error, with the original as inner exception. A DomainUser without an email adds
		/// its type name with "failed validation", then "- Email : " and the attribute's message.
		/// Other exceptions pass through unchanged.
		/// </summary>
		private static void ApplyChangesToDatabase(DbContext context)
		{
			try
			{
				context.SaveChanges();
			}
			catch (DbEntityValidationException dbEx)
			{
				var exceptionMessage = new StringBuilder();
				foreach (var validationErrors in dbEx.EntityValidationErrors)
				{
					exceptionMessage.AppendFormat("{0} failed validation\n", validationErrors.Entry.Entity.GetType());
					foreach (var validationError in validationErrors.ValidationErrors)
					{
						exceptionMessage.AppendFormat("- {0} : {1}\n", validationError.PropertyName, validationError.ErrorMessage);
					}
				}

				throw new DbEntityValidationException(exceptionMessage.ToString(), dbEx.EntityValidationErrors, dbEx);
			}
		}

		/// <summary>
		/// The initializer applies to every DomainContext in the process. CreateIfNotExists builds
		/// the database from the model only when it is absent. The argument is the connection
		/// string name.
		/// </summary>
		private static void CreateDatabaseIfNotExist(string connectionString)
		{
			System.Data.Entity.Database.SetInitializer(new CreateDatabaseIfNotExists<DomainContext>());
			using (var context = new DomainContext(connectionString))
			{
				context.Database.CreateIfNotExists();
			}
		}
	}
}
