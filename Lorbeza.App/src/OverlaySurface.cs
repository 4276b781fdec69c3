namespace Lorbeza.App;

/// <summary>Состояние поверхности оверлея.</summary>
public enum OverlaySurface
{
    /// <summary>
    /// Hidden is declared first, so a default OverlaySurface is Hidden.
    /// </summary>
    Hidden,
    Recording,
    Processing,
}
