/*
 * Keeps the selected language and looks up UI strings for that culture from the embedded Strings
 * resources. SetLanguage also switches the calling thread's cultures. GetString returns the key
 * itself when a string is missing or the lookup throws, so untranslated entries show their key
 * instead of failing.
 */
using System.Globalization;
using System.Resources;

namespace EFT_FPS_PLZ;

public static class LocalizationManager
{
    public static string CurrentLanguage { get; private set; } = "en";

    private static ResourceManager _resourceManager = new ResourceManager("EFT_FPS_PLZ.Resources.Strings", typeof(LocalizationManager).Assembly);
    private static CultureInfo _currentCulture = CultureInfo.GetCultureInfo("en");

    public static void SetLanguage(string languageCode)
    {
        CurrentLanguage = languageCode;
        _currentCulture = CultureInfo.GetCultureInfo(languageCode);

        System.Threading.Thread.CurrentThread.CurrentCulture = _currentCulture;
        System.Threading.Thread.CurrentThread.CurrentUICulture = _currentCulture;
    }

    public static string GetString(string key)
    {
        try
        {
            return _resourceManager.GetString(key, _currentCulture) ?? key;
        }
        catch
        {
            return key;
        }
    }
}
