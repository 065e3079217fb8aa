/*
 * Reads named entries from a NameValueCollection of settings. When an entry is missing it returns
 * a default supplied by the caller. The int and bool readers also return that default when the
 * text cannot be parsed.
 */
using System.Collections.Specialized;

namespace AspAuthentication.Core
{
    public class ConfigHelper
    {
        public static string SafeConfigRead(string entryName, NameValueCollection config)
        {
            return SafeConfigRead(entryName, config, null);
        }

        public static string SafeConfigRead(string entryName, NameValueCollection config, string defaultValue)
        {
            string result = defaultValue;
            if (config[entryName] != null)
            {
                result = config[entryName];
            }

            return result;
        }

        /// <summary>
        /// A value of "42" yields 42. A missing entry becomes the empty string, which fails
        /// TryParse, and so do "abc" and out-of-range text such as "99999999999"; each of these
        /// returns defaultValue.
        /// </summary>
        public static int SafeConfigIntRead(string entryName, NameValueCollection config, int defaultValue)
        {
            string result = "";
            if (config[entryName] != null)
            {
                result = config[entryName];
            }

            int intresult;
            if (! int.TryParse(result,out intresult))
            {
                intresult = defaultValue;
            }

            return intresult;
        }

        /// <summary>
        /// bool.TryParse accepts only "true" or "false", in any letter case, so "1" or "yes" also
        /// returns defaultValue.
        /// </summary>
        public static bool SafeConfigBooleanRead(string entryName, NameValueCollection config, bool defaultValue)
        {
            string result = "";
            if (config[entryName] != null)
            {
                result = config[entryName];
            }

            bool boolresult;
            if (!bool.TryParse(result, out boolresult))
            {
                boolresult = defaultValue;
            }

            return boolresult;
        }
    }
}
