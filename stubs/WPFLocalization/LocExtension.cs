// Stand-in for the WPFLocalization library: a string of the program's resources by its key.
using System;
using System.Windows;
using System.Windows.Markup;

namespace WPFLocalization
{
    public class LocExtension : MarkupExtension
    {
        public LocExtension(string key)
        {
            Key = key;
        }

        public string Key { get; set; }

        /// <summary>The program's string resource of the key; the key itself when there is none.</summary>
        public static string GetString(string key)
        {
            return (Application.Current == null ? null : Application.Current.TryFindResource(key) as string) ?? key;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return GetString(Key);
        }
    }
}
