/*
 * Loads localized string tables into the WPF application's resources and looks strings up by key.
 * When no WPF application exists, every lookup returns the key unchanged. Lookups find nothing
 * until InitializeStringConstantsDictionary has merged the tables. Get throws on a missing key,
 * while TryGet returns null.
 */
using System;
using System.Linq;
using System.Windows;

namespace Common
{
    public static class Str
    {
        /// <summary>
        /// The override language becomes a file suffix, so "de-DE" also loads
        /// StringConstants-de-DE.xaml; "en-US" or a blank override loads only the base file. WPF
        /// searches later merged dictionaries first, so locale entries win over base ones. Any
        /// failure, such as a missing locale file, is swallowed and leaves whatever was already
        /// merged.
        /// </summary>
        public static void InitializeStringConstantsDictionary()
        {
            try
            {
                string localeLocator = "";
                string overridenLanguage = LanguageOverride.Language;
                if (!string.IsNullOrWhiteSpace(overridenLanguage) && overridenLanguage != "en-US")
                {
                    localeLocator = "-" + overridenLanguage;
                }

                var resourceDictionary = new ResourceDictionary();
                resourceDictionary.Source = new Uri("pack://application:,,,/Common;component/StringConstants.xaml", UriKind.RelativeOrAbsolute);
                Application.Current.Resources.MergedDictionaries.Add(resourceDictionary);

                if (!string.IsNullOrEmpty(localeLocator))
                {
                    var localeResourceDictionary = new ResourceDictionary();
                    localeResourceDictionary.Source = new Uri("pack://application:,,,/Common;component/StringConstants" + localeLocator + ".xaml", UriKind.RelativeOrAbsolute);
                    Application.Current.Resources.MergedDictionaries.Add(localeResourceDictionary);
                }

            }
            catch (Exception)
            {
            }
        }

        public static string Get(string resName)
        {
            Check.Requires(!string.IsNullOrWhiteSpace(resName), nameof(resName));

            if (NoApplication)
            {
                //
                // Сборка Service
                //
                return resName;
            }

            // With orNull false this calls Application.FindResource, which throws when the key is
            // absent; the cast throws if the resource is not a string.
            return (string)FindResource(resName, false);
        }

        public static string Get(string resName, params object[] args)
        {
            Check.Requires(!string.IsNullOrWhiteSpace(resName), nameof(resName));

            if (NoApplication)
            {
                //
                // Сборка Service
                //
                return resName;
            }

            string res = (string)FindResource(resName, false);
            // With null or empty args the resource text is returned unformatted, so braces in it
            // stay literal.
            if (args != null && args.Any())
            {
                return string.Format(res, args);
            }
            return res;
        }

        public static string TryGet(string key, params object[] parameters)
        {
            if (NoApplication)
            {
                //
                // Сборка Service
                //
                return key;
            }

            var res = (string)FindResource(key, true);
            // Formatting is skipped for a missing key, so TryGet returns null instead of failing
            // in string.Format.
            if (!string.IsNullOrEmpty(res) && parameters != null && parameters.Any())
            {
                return string.Format(res, parameters);
            }

            return res;
        }

        /// <summary>
        /// True when no WPF application runs, and also where WPF itself is absent (Mono has no
        /// PresentationFramework, and a method that names Application throws there). So only
        /// the two methods below name it.
        /// </summary>
        static bool NoApplication
        {
            get
            {
                try { return CurrentApplication() == null; }
                catch (System.IO.FileNotFoundException) { return true; }
            }
        }

        /// <summary>
        /// NoInlining keeps the reference to Application inside this method, so the JIT resolves
        /// WPF only when the method is called from within NoApplication's try block.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static object CurrentApplication() => Application.Current;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static object FindResource(string key, bool orNull) =>
            orNull ? Application.Current.TryFindResource(key) : Application.Current.FindResource(key);
    }
}
