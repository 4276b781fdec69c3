/*
 * Speaks meeting text through the Windows SAPI SpVoice COM object, reached late-bound through
 * dynamic. One voice is created on the first Speak, kept in a field, and reused by every later
 * Speak and Stop. Dispose stops speech, releases the COM object and clears the field.
 */
using System.Runtime.InteropServices;

namespace Lorbeza.App;

public sealed class SapiMeetingSpeechBackend : IMeetingSpeechBackend
{
    private object? _voice;

    public void Speak(string text, string language)
    {
        dynamic voice = GetVoice(language);
        voice.Speak(text, 0);
    }

    public void Stop()
    {
        var voice = _voice;
        if (voice is not null)
            ((dynamic)voice).Speak(string.Empty, 2);
    }

    private object GetVoice(string language)
    {
        // The language is applied only when the voice is first created, so later calls with
        // another language keep the first voice.
        if (_voice is not null)
            return _voice;
        var type = Type.GetTypeFromProgID("SAPI.SpVoice")
                   ?? throw new InvalidOperationException("Windows SAPI.SpVoice недоступен");
        _voice = Activator.CreateInstance(type)
                 ?? throw new InvalidOperationException("Windows SAPI.SpVoice не создан");
        SelectLanguage(_voice, language);
        return _voice;
    }

    private static void SelectLanguage(object voice, string language)
    {
        dynamic sapiVoice = voice;
        dynamic voices = sapiVoice.GetVoices();
        for (var i = 0; i < (int)voices.Count; i++)
        {
            dynamic item = voices.Item(i);
            var description = (string)item.GetDescription();
            // For "ru", a description containing "russian" or "рус" matches; any other language
            // looks for "english". The first match wins, and with no match the default voice
            // stays.
            var match = language.Equals("ru", StringComparison.OrdinalIgnoreCase)
                ? description.Contains("russian", StringComparison.OrdinalIgnoreCase)
                  || description.Contains("рус", StringComparison.OrdinalIgnoreCase)
                : description.Contains("english", StringComparison.OrdinalIgnoreCase);
            if (match)
            {
                sapiVoice.Voice = item;
                break;
            }
        }
    }

    public void Dispose()
    {
        if (_voice is null)
            return;
        Stop();
        if (Marshal.IsComObject(_voice))
            Marshal.ReleaseComObject(_voice);
        // Clearing the field makes a second Dispose return early.
        _voice = null;
    }
}
