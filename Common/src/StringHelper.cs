/*
 * Gets string resources by key from the running WPF application. Before the first lookup, the
 * static constructor merges a XAML dictionary into the application's resources.
 */
using System;
using System.Windows;

namespace Common
{
    internal static class StringHelper
    {
        static StringHelper()
        {
            var dictionary = new ResourceDictionary();
            dictionary.Source = new Uri(@"ATADevices;component/StringConstants.xaml", UriKind.RelativeOrAbsolute);
            // This needs Application.Current to exist, and it runs once, before the first Get
            // call.
            Application.Current.Resources.MergedDictionaries.Add(dictionary);
        }

        internal static string Get(string resourceName)
        {
            return (string)Application.Current.FindResource(resourceName);
        }

        internal static string Get(string resourceName, params object[] args)
        {
            // Formats the resource with string.Format. For example, a resource "{0} of {1}" with
            // args 3 and 5 gives "3 of 5".
            return string.Format((string)Application.Current.FindResource(resourceName), args);
        }
    }
}
