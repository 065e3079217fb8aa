<%@ WebHandler Language="C#" Class="AccountHandler" %>

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Profile;
using System.Web.Security;
using AspAuthentication;
using AspAuthentication.Core;
using AspAuthentication.Providers;

/// <summary>
/// What a web application's own code does with the providers: one operation per call, named by
/// "op", its input from the query string or form, answered in plain text, one line per item.
/// </summary>
public class AccountHandler : IHttpHandler
{
    private HttpContext _context;

    public bool IsReusable
    {
        get { return false; }
    }

    private string Arg(string name)
    {
        return _context.Request[name];
    }

    private string[] List(string name)
    {
        return (Arg(name) ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
    }

    private bool Flag(string name)
    {
        return string.Equals(Arg(name), "true", StringComparison.OrdinalIgnoreCase);
    }

    private ProfileAuthenticationOption Option
    {
        get { return (ProfileAuthenticationOption)Enum.Parse(typeof(ProfileAuthenticationOption), Arg("option") ?? "All", true); }
    }

    private DateTime Date
    {
        get { return DateTime.Parse(Arg("date")); }
    }

    private void Write(object line)
    {
        _context.Response.Write(line + "\n");
    }

    private void WriteUsers(IEnumerable<MembershipUser> users)
    {
        foreach (var user in users)
        {
            Write(user.UserName + " " + user.Email);
        }
    }

    private void WriteProfiles(ProfileInfoCollection profiles)
    {
        foreach (ProfileInfo profile in profiles)
        {
            Write(profile.UserName + " authenticated=" + !profile.IsAnonymous + " lastActivity=" + profile.LastActivityDate.ToString("s") + " settings=" + profile.Size);
        }
    }

    public void ProcessRequest(HttpContext context)
    {
        _context = context;
        context.Response.ContentType = "text/plain";
        var cop = new SecurityCop();
        var membership = (PortalMembershipProvider)cop.PortalMembershipProvider;
        var roles = (PortalRoleProvider)cop.PortalRoleProvider;
        var profiles = (PortalProfileProvider)cop.PortalProfileProvider;
        int total;
        try
        {
            switch ((Arg("op") ?? "").ToLowerInvariant())
            {
                case "login":
                    cop.FormsGateKeeper.Login(new LoginContainer { Username = Arg("user"), Password = Arg("password"), RememberMe = Flag("remember") });
                    Write("signed in " + Arg("user"));
                    break;
                case "logout":
                    cop.FormsGateKeeper.Logout();
                    Write("signed out");
                    break;
                case "me":
                    Write(context.User.Identity.IsAuthenticated ? context.User.Identity.Name : "(anonymous)");
                    if (context.User.Identity.IsAuthenticated)
                    {
                        foreach (var role in Roles.GetRolesForUser()) Write(role);
                    }
                    break;

                case "createuser":
                    MembershipCreateStatus status;
                    membership.CreateUser(Arg("user"), Arg("password"), Arg("email"), Arg("question"), Arg("answer"), true, Arg("user"), out status);
                    Write(status);
                    break;
                case "getuser":
                    var found = (DomainUser)membership.GetUser(Arg("user"), Flag("online"));
                    Write(found.UserName + " " + found.Email + " online=" + Flag("online") + " lockedOut=" + found.IsLockedOut + " comment=" + found.Comment);
                    break;
                case "getusernamebyemail":
                    Write(membership.GetUserNameByEmail(Arg("email")));
                    break;
                case "updateuser":
                    var user = (DomainUser)membership.GetUser(Arg("user"), Flag("online"));
                    user.Comment = Arg("comment");
                    user.Email = Arg("email");
                    membership.UpdateUser(user);
                    Write("updated " + user.UserName);
                    break;
                case "unlockuser":
                    Write(membership.UnlockUser(Arg("user")));
                    break;
                case "deleteuser":
                    Write(membership.DeleteUser(Arg("user"), true));
                    break;
                case "getallusers":
                    WriteUsers(membership.GetAllUsers(0, int.MaxValue, out total).Cast<MembershipUser>());
                    break;
                case "findusersbyname":
                    WriteUsers(membership.FindUsersByName(Arg("match"), 0, int.MaxValue, out total).Cast<MembershipUser>());
                    break;
                case "findusersbyemail":
                    WriteUsers(membership.FindUsersByEmail(Arg("match"), 0, int.MaxValue, out total).Cast<MembershipUser>());
                    break;
                case "getnumberofusersonline":
                    Write(membership.GetNumberOfUsersOnline());
                    break;
                case "validateuser":
                    Write(membership.ValidateUser(Arg("user"), Arg("password")));
                    break;
                case "changepassword":
                    var model = new ChangePasswordModel { OldPassword = Arg("old"), NewPassword = Arg("new"), ConfirmPassword = Arg("confirm") };
                    var errors = new List<ValidationResult>();
                    if (!Validator.TryValidateObject(model, new ValidationContext(model, null, null), errors, true))
                    {
                        foreach (var error in errors) Write(string.Join(",", error.MemberNames) + ": " + error.ErrorMessage);
                        break;
                    }
                    Write(membership.ChangePassword(context.User.Identity.Name, model.OldPassword, model.NewPassword));
                    break;
                case "changepasswordquestionandanswer":
                    Write(membership.ChangePasswordQuestionAndAnswer(Arg("user"), Arg("password"), Arg("question"), Arg("answer")));
                    break;
                case "getpassword":
                    Write(membership.GetPassword(Arg("user"), Arg("answer")));
                    break;
                case "resetpassword":
                    Write(membership.ResetPassword(Arg("user"), Arg("answer")));
                    break;

                case "createapplication":
                    membership.CreateApplication(Arg("application"));
                    Write("created " + Arg("application"));
                    break;
                case "adduserstoapplications":
                    membership.AddUsersToApplications(List("users"), List("applications"));
                    Write("added");
                    break;
                case "isuserinapplication":
                    Write(membership.IsUserInApplication(Arg("user"), Arg("application")));
                    break;
                case "getapplicationsforuser":
                    foreach (var application in membership.GetApplicationsForUser(Arg("user"))) Write(application);
                    break;

                case "createrole":
                    roles.CreateRole(Arg("role"));
                    Write("created " + Arg("role"));
                    break;
                case "deleterole":
                    Write(roles.DeleteRole(Arg("role"), false));
                    break;
                case "roleexists":
                    Write(roles.RoleExists(Arg("role")));
                    break;
                case "adduserstoroles":
                    roles.AddUsersToRoles(List("users"), List("roles"));
                    Write("added");
                    break;
                case "removeusersfromroles":
                    roles.RemoveUsersFromRoles(List("users"), List("roles"));
                    Write("removed");
                    break;
                case "getrolesforuser":
                    foreach (var role in roles.GetRolesForUser(Arg("user"))) Write(role);
                    break;
                case "getusersinrole":
                    foreach (var name in roles.GetUsersInRole(Arg("role"))) Write(name);
                    break;
                case "findusersinrole":
                    foreach (var name in roles.FindUsersInRole(Arg("role"), Arg("match"))) Write(name);
                    break;
                case "getallroles":
                    foreach (var role in roles.GetAllRoles()) Write(role);
                    break;

                case "setpropertyvalues":
                    var reserved = new[] { "op", "user", "authenticated" };
                    var query = context.Request.HttpMethod == "POST" ? context.Request.Form : context.Request.QueryString;
                    var items = query.AllKeys.Where(k => k != null && !reserved.Contains(k.ToLowerInvariant()))
                        .Select(k => new ProfileItem { Name = k, Value = query[k] }).ToList();
                    var saved = new Profile { Username = Arg("user"), Authenticated = Flag("authenticated"), ProfileData = items };
                    profiles.SetPropertyValues(saved.SettingsContext, saved.PropertyValues);
                    Write("saved " + items.Count + " settings");
                    break;
                case "getpropertyvalues":
                    var wanted = new Profile { Username = Arg("user"), Authenticated = Flag("authenticated") };
                    foreach (SettingsPropertyValue value in profiles.GetPropertyValues(wanted.SettingsContext, new SettingsPropertyCollection()))
                    {
                        Write(value.Name + "=" + value.PropertyValue);
                    }
                    break;
                case "getallprofiles":
                    WriteProfiles(profiles.GetAllProfiles(Option, 0, int.MaxValue, out total));
                    break;
                case "getallinactiveprofiles":
                    WriteProfiles(profiles.GetAllInactiveProfiles(Option, Date, 0, int.MaxValue, out total));
                    break;
                case "findprofilesbyusername":
                    WriteProfiles(profiles.FindProfilesByUserName(Option, Arg("match"), 0, int.MaxValue, out total));
                    break;
                case "findinactiveprofilesbyusername":
                    WriteProfiles(profiles.FindInactiveProfilesByUserName(Option, Arg("match"), Date, 0, int.MaxValue, out total));
                    break;
                case "getnumberofinactiveprofiles":
                    Write(profiles.GetNumberOfInactiveProfiles(Option, Date));
                    break;
                case "deleteprofiles":
                    Write(profiles.DeleteProfiles(List("users")));
                    break;
                case "deleteprofileinfos":
                    var infos = new ProfileInfoCollection();
                    infos.Add(new ProfileInfo(Arg("user"), !Flag("authenticated"), DateTime.Now, DateTime.Now, 0));
                    Write(profiles.DeleteProfiles(infos));
                    break;
                case "deleteinactiveprofiles":
                    Write(profiles.DeleteInactiveProfiles(Option, Date));
                    break;

                default:
                    context.Response.StatusCode = 400;
                    Write("unknown op");
                    break;
            }
        }
        catch (Exception e)
        {
            context.Response.StatusCode = 500;
            Write(e.GetType().Name + ": " + e.Message);
        }
    }
}
