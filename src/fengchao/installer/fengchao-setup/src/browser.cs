using System.IO;
using Microsoft.Win32;

namespace FengchaoSetup
{
    internal static class Browser
    {
        // The WebBrowser control renders pages as IE7 unless this exe is listed for IE11 document mode.
        public static void EnableModernEngine()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
            {
                // Keyed by the exe file name only and written for the current user, so no
                // elevation is needed.
                key.SetValue(Path.GetFileName(Product.SelfPath), 11001, RegistryValueKind.DWord);
            }
        }
    }
}
