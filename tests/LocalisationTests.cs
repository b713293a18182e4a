/*
 * Checks that translated strings follow the locale. Localisation.Initialise takes the locale from
 * the registry language tag or from a /locale switch, SetLocale changes it afterwards, and Locales
 * maps any locale string to a supported one. The registry tag and the current locale are shared by
 * the whole process, so the test resets both in finally.
 */
using System.Collections.Generic;
using Dawn;
using Microsoft.Win32;
using Xunit;

namespace VelviVo.Tests
{
    public class LocalisationTests
    {
        /// <summary>
        /// Body passes fb.t the English source, a translator note and a value for {newline}. The
        /// assertions below therefore also show the token replaced by \n in each language.
        /// </summary>
        private static string Body() => fb.t("We’ll start by installing Oculus software. " +
                                             "Then you can create an Oculus account and set up your Rift.{newline}" +
                                             "You’ll need internet access and about 30–60 minutes to get set up.",
            "Body text on the first screen displayed when starting the installer. " +
            "{newline} is a substitution token and will be replaced by a line break.",
            new Dictionary<string, string> { { "newline", "\n" } });

        private static void SetLanguageTag(string tag)
        {
            // Uses the 32-bit registry view, the same view SetInstalledValue writes the product's
            // values to.
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(@"SOFTWARE\Oculus VR, LLC\Oculus\Config"))
            {
                if (tag == null)
                    key.DeleteValue("LanguageTag", false);
                else
                    key.SetValue("LanguageTag", tag);
            }
        }

        [Fact]
        public void WelcomeTextFollowsTheLocale()
        {
            try
            {
                SetLanguageTag("fr-FR");
                // With no /locale switch, the fr-FR registry tag decides the language.
                Localisation.Initialise(new Flags(new string[0]));
                Assert.StartsWith("Nous allons commencer par installer le logiciel Oculus. Vous pourrez ensuite créer un compte Oculus et configurer votre Rift.\nIl vous faudra", Body());
                Assert.Equal("Annuler", L10n.Cancel);

                // The /locale switch wins over the registry tag, which still reads fr-FR at this
                // point.
                Localisation.Initialise(new Flags(new[] { "/locale=en-US" }));
                Assert.StartsWith("We’ll start by installing Oculus software. Then you can create an Oculus account and set up your Rift.\nYou’ll need", Body());

                Localisation.SetLocale("fr-FR");
                // An unsupported locale falls back to English rather than keeping the French
                // strings set just before.
                Localisation.SetLocale("xx-XX");
                Assert.Equal("Cancel", L10n.Cancel);
            }
            finally
            {
                SetLanguageTag(null);
                Localisation.SetLocale("en-US");
            }
        }

        [Fact]
        public void LocaleStringsMapToSupportedLocales()
        {
            // A regional variant maps to the supported locale of its language, and the match
            // ignores case. Unsupported and null input both yield en-US.
            Assert.Equal("fr-FR", Locales.GetSupportedLocaleForLocaleString("fr-CA"));
            Assert.Equal("fr-FR", Locales.GetSupportedLocaleForLocaleString("FR-fr"));
            Assert.Equal("en-US", Locales.GetSupportedLocaleForLocaleString("de-DE"));
            Assert.Equal("en-US", Locales.GetSupportedLocaleForLocaleString(null));
        }
    }
}
