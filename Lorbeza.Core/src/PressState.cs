namespace Lorbeza.Core;

/// <summary>Состояние машины push-to-talk.</summary>
public enum PressState
{
    Idle,
    RecordingPush,
    RecordingToggle,
}
