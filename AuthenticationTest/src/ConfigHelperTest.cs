/*
 * Unit test that fixes when ConfigHelper's reads hand back the caller's default. A missing key
 * always does. An empty string does not for the plain string read. Integer and boolean reads fall
 * back whenever the text does not parse as their type.
 */
using System.Collections.Specialized;
using AspAuthentication.Core;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace AuthenticationTest
{
    [TestClass]
    public class ConfigHelperTest
    {
        [TestMethod]
        public void ConfigReadsFallBackToTheDefaultOnlyWhereTheirRulesSay()
        {
            var config = new NameValueCollection
                             {
                                 { "empty", "" }, { "text", "abc" }, { "tooBig", "99999999999" }, { "number", "42" },
                                 { "upperCase", "TRUE" }, { "one", "1" }
                             };
            Assert.AreEqual("default", ConfigHelper.SafeConfigRead("missing", config, "default"));
            Assert.AreEqual("", ConfigHelper.SafeConfigRead("empty", config, "default"));
            Assert.AreEqual(7, ConfigHelper.SafeConfigIntRead("missing", config, 7));
            Assert.AreEqual(7, ConfigHelper.SafeConfigIntRead("text", config, 7));
            // 99999999999 is above Int32.MaxValue (2147483647), so it counts as unparsable and 7
            // comes back.
            Assert.AreEqual(7, ConfigHelper.SafeConfigIntRead("tooBig", config, 7));
            Assert.AreEqual(42, ConfigHelper.SafeConfigIntRead("number", config, 7));
            // Casing is ignored: "TRUE" reads as true even with false as the default.
            Assert.IsTrue(ConfigHelper.SafeConfigBooleanRead("upperCase", config, false));
            // This and the next assertion show that "1" is not read as true: the result just
            // follows whichever default is passed.
            Assert.IsTrue(ConfigHelper.SafeConfigBooleanRead("one", config, true));
            Assert.IsFalse(ConfigHelper.SafeConfigBooleanRead("one", config, false));
        }
    }
}
