using Lorbeza.Core;

namespace Lorbeza.App;

/// <summary>Состояние обмена локального словаря и глоссария с сервером.</summary>
public enum GlossarySyncState
{
    /// <summary>
    /// Idle is declared first, so default(GlossarySyncState) is Idle.
    /// </summary>
    Idle,
    Ready,
    Offline,
    Conflict,
}
