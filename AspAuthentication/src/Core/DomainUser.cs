/*
 * A membership user that Entity Framework can store. It extends MembershipUser and redeclares most
 * of its members as settable properties with validation attributes. It adds the password, the
 * password answer and many-to-many lists of roles and applications. ToMembershipUser turns a
 * stored user back into a plain MembershipUser.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Security;

namespace AspAuthentication.Core
{
	public class DomainUser : MembershipUser
	{
		public DomainUser(){}

		/// <summary>
		/// Values go both to the base constructor and into the redeclared properties, because the
		/// redeclared ones hide the base members rather than read through to them. Password and
		/// answer have no base slot and are kept only here.
		/// </summary>
		public DomainUser(string providerName, string username, object providerUserKey, string email, string passwordQuestion, 
			string comment, bool isApproved, bool isLockedOut, DateTime creationDate, DateTime lastLoginDate, DateTime lastActivityDate, 
			DateTime lastPasswordChangedDate, DateTime lastLockoutDate, string password, string passwordAnswer)
			: base(providerName, username, providerUserKey, email, passwordQuestion, comment, isApproved, isLockedOut, creationDate, lastLoginDate, lastActivityDate, lastPasswordChangedDate, lastLockoutDate)
		{
			UserName = username;
			PasswordQuestion = passwordQuestion;
			IsLockedOut = isLockedOut;
			LastLockoutDate = lastLockoutDate;
			CreationDate = creationDate;
			LastPasswordChangedDate = lastPasswordChangedDate;
			ProviderName = providerName;
			Password = password;
			PasswordAnswer = passwordAnswer;
		}

		public MembershipUser ToMembershipUser
		{
			get
			{
				return new MembershipUser(ProviderName, UserName, UserName, Email, PasswordQuestion, Comment, IsApproved, IsLockedOut, CreationDate, LastLoginDate, LastActivityDate, LastPasswordChangedDate, LastLockoutDate);
			}
		}

		/// <summary>
		/// UserName is the primary key, 1 to 50 characters, and is also what ProviderUserKey and
		/// ToMembershipUser hand out as the provider key.
		/// </summary>
		[Required]
		[Key]
		[StringLength(50, MinimumLength = 1)]
		public string UserName { get; set; }

		public string ProviderUserKey
		{
			get
			{
				return UserName;
			}
		}

		public string PasswordQuestion { get; set; }
		
		public bool IsLockedOut { get; set; }
		
		public DateTime LastLockoutDate { get; set; }
		
		[Required]
		public DateTime CreationDate { get; set; }
		
		public DateTime LastPasswordChangedDate { get; set; }
		
		[Required]
		public bool IsOnline { get; set; }

		[Required]
		[StringLength(250, MinimumLength = 1)]
		public string ProviderName { get; set; }
		
		[Required]
		[StringLength(50, MinimumLength = 1)]
		public string Password { get; set; }
		
		public string PasswordAnswer { get; set; }

		[StringLength(50, MinimumLength = 1)]
		[Required]
		public override string Email
		{
			get
			{
				return base.Email;
			}
			set
			{
				base.Email = value;
			}
		}

		public IList<DomainRole> DomainRoles { get; set; }

		public IList<Application> Applications { get; set; }
	}
}
