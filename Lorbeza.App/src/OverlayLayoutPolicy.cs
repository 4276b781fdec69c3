namespace Lorbeza.App;

/// Which dictation overlay surface, if any, should be shown for a state transition.
public sealed record OverlayDecision(OverlaySurface Surface, bool HideMainWindow, bool RestoreMainWindow);

/// Keeps the lightweight overlays visually stable across repeated in-flight backend status events.
public static class OverlayLayoutPolicy
{
    private static readonly string[] ActiveStates = ["recording", "processing"];

    public static OverlayDecision Evaluate(string? previousState, string? currentState, bool mainWasVisible)
    {
        // Only the transition into recording hides the main window; a repeated recording event
        // falls through to the final return.
        if (currentState == "recording" && previousState != "recording")
        {
            return new(OverlaySurface.Recording, HideMainWindow: true, RestoreMainWindow: false);
        }

        if (currentState == "processing" && previousState == "recording")
        {
            return new(OverlaySurface.Processing, HideMainWindow: false, RestoreMainWindow: false);
        }

        // Restores the main window only when leaving recording or processing, and only if it was
        // visible beforehand.
        if ((currentState is "idle" or "error" or "device_lost") && WasActive(previousState))
        {
            return new(OverlaySurface.Hidden, HideMainWindow: false, RestoreMainWindow: mainWasVisible);
        }

        return new(OverlaySurface.Hidden, HideMainWindow: false, RestoreMainWindow: false);
    }

    private static bool WasActive(string? state) => state is not null && Array.IndexOf(ActiveStates, state) >= 0;
}
