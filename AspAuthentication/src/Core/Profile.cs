/*
 * Represents a stored user profile and converts it to and from the System.Configuration settings
 * types used by the profile model. PropertyValues and SettingsContext build new collections from
 * the current fields on every read. Populate and PopulatePropertyData copy incoming settings back
 * into this instance and return it, so calls can be chained. PopulatePropertyData stamps each item
 * with the current Username, so Populate should run first when both are used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Configuration;

namespace AspAuthentication.Core
{
    public class Profile
    {
        [Key]
        public string Username { get; set; }

        [Required]
        [StringLength(250, MinimumLength = 1)]
        public string ApplicationName { get; set; }

        [Required]
        public bool Authenticated { get; set; }

        [Required]
        public DateTime LastActivityDate { get; set; }

        [Required]
        public DateTime LastUpdatedDate { get; set; }

        public IList<ProfileItem> ProfileData { get; set; }

        public SettingsPropertyValueCollection PropertyValues
        {
            get
            {
                var collection = new SettingsPropertyValueCollection();
                // Reads ProfileData as it stands, so it must already be assigned; an empty list
                // yields an empty collection.
                foreach (var item in ProfileData)
                {
                    // Each item's value is a string.
                    var settingsProperty = new SettingsProperty(item.Name) {DefaultValue = "", PropertyType = typeof(string)};
                    var propValue = new SettingsPropertyValue(settingsProperty){PropertyValue = item.Value};
                    collection.Add(propValue);
                }

                return collection;
            }
        }

        public SettingsContext SettingsContext
        {
            get
            {
                // These keys are the same ones Populate reads, so a context built here round-trips
                // through Populate.
                var context = new SettingsContext()
                    {
                        {"UserName", Username},
                        {"IsAuthenticated", Authenticated},
                        {"LastActivityDate", LastActivityDate},
                        {"LastUpdatedDate", LastUpdatedDate}
                    };
                return context;
            }
        }

        public Profile Populate(SettingsContext context)
        {
            // All four keys must be present. A missing key gives null, and calling ToString on
            // null throws.
            Username = context["UserName"].ToString();
            // Convert.ToBoolean accepts a bool or the strings "True" and "False", and it turns
            // null into false.
            Authenticated = Convert.ToBoolean(context["IsAuthenticated"]);
            DateTime dateTime;
            // Dates are parsed from their string form. If parsing fails, the existing value is
            // kept rather than overwritten.
            if (DateTime.TryParse(context["LastActivityDate"].ToString(), out dateTime))
            {
                LastActivityDate = dateTime;
            }

            if (DateTime.TryParse(context["LastUpdatedDate"].ToString(), out dateTime))
            {
                LastUpdatedDate = dateTime;
            }

            return this;
        }

        public Profile PopulatePropertyData(SettingsPropertyValueCollection settingsPropertyValues)
        {
            ProfileData = new List<ProfileItem>();
            foreach (SettingsPropertyValue item in settingsPropertyValues)
            {
                // ToString is called on PropertyValue, so every value must be non-null. Each item
                // is linked back to this profile and to its current Username.
                ProfileData.Add(new ProfileItem(){Name = item.Name,Value = item.PropertyValue.ToString(),Profile = this, ProfileUsername = Username});
            }
            return this;
        }
    }
}
