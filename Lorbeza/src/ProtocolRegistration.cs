using Microsoft.Win32;

namespace Lorbeza.App;

/// <summary>Регистрирует ссылки lorbeza:// для текущего пользователя: они открывают этот exe.</summary>
public static class ProtocolRegistration
{
    public static void EnsureRegistered()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return;
        try
        {
            using var scheme = Registry.CurrentUser.CreateSubKey(@"Software\Classes\lorbeza");
            scheme.SetValue("", "URL:Lorbeza");
            scheme.SetValue("URL Protocol", "");
            using var command = scheme.CreateSubKey(@"shell\open\command");
            // DeepLink parses the link that arrives as the first argument.
            command.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch (Exception error)
        {
            App.Log("protocol registration failed: " + error.Message);
        }
    }
}
