// Stand-in for the WPFLocalization library: the culture of the user interface.
using System.Globalization;
using System.Threading;

namespace WPFLocalization
{
    public static class LocalizationManager
    {
        private static CultureInfo uiCulture = CultureInfo.CurrentUICulture;

        public static CultureInfo UICulture
        {
            get { return uiCulture; }
            set
            {
                uiCulture = value;
                Thread.CurrentThread.CurrentUICulture = value;
            }
        }
    }
}
