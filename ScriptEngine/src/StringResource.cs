/*
 * Loads a WPF string resource dictionary into the running application's merged resources on first
 * use and looks strings up by key. Without a running application each lookup returns the key;
 * otherwise Get throws on a missing key and TryGet returns null.
 */
using System;
using System.Linq;
using System.Windows;

namespace ScriptEngine
{
    public static class StringResource
    {
        /// <summary>
        /// Runs once before the first lookup, so the dictionary is merged before any key is
        /// searched.
        /// </summary>
        static StringResource()
        {
            try
            {
                var resource = new ResourceDictionary();
                resource.Source = new Uri("ScriptEngine;component/StringConstants.xaml", UriKind.RelativeOrAbsolute);
                if (Application.Current != null)
                {
                    Application.Current.Resources.MergedDictionaries.Add(resource);
                }
            }
            catch (Exception)
            {
                //сюда мы попадаем если не удается загрузить ресурсы к примеру из тестов
            }
        }
        public static string Get(string key)
        {
            if (Application.Current == null)
            {
                return key;
            }

            return (string)Application.Current.FindResource(key);
        }
        public static string Get(string key, params object[] parameters)
        {
            if (Application.Current == null)
            {
                return key;
            }

            var str = (string)Application.Current.FindResource(key);
            // With no parameters the text is returned as is, so braces in it are not read as
            // placeholders.
            if (parameters != null && parameters.Count() > 0)
            {
                return String.Format(str, parameters);
            }
            return str;
        }

        public static string TryGet(string key, params object[] parameters)
        {
            if (Application.Current == null)
            {
                return key;
            }

            var str = (string)Application.Current.TryFindResource(key);
            // A missing key gives null here, which is returned without formatting.
            if (!String.IsNullOrEmpty(str) && parameters != null && parameters.Count() > 0)
            {
                return String.Format(str, parameters);
            }
            return str;
        }
    }

}
