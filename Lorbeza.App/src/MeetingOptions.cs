/*
 * Immutable settings for one meeting session: audio source, languages, translation service,
 * speaker side and spoken translation.
 */
namespace Lorbeza.App;

public sealed record MeetingOptions(
    MeetingSourceKind Source,
    string SimulationPath,
    string Language,
    string TranslateFrom,
    string TranslateTo,
    bool TranslateEnabled,
    string TranslationEndpoint,
    string TranslationModel,
    MeetingSpeakerSide Side,
    bool SpeakTranslated);
