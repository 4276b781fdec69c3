namespace Lorbeza.Core;

/// <summary>Контекст записи: push пишет до отпускания, toggle — до второго нажатия.</summary>
public enum PressContext
{
    Push,
    Toggle,
}

public enum PressAction
{
    None,
    /// <summary>Начать запись (push-to-talk, держим кнопку).</summary>
    StartRecording,
    /// <summary>Остановить запись и распознать.</summary>
    StopAndTranscribe,
    /// <summary>Запись продолжается в режиме toggle.</summary>
    BecameToggle,
    /// <summary>Запись отменена.</summary>
    Cancel,
}

/// <summary>
/// Чистая машина состояний push-to-talk. Не привязана ко времени, вводу ОС и аудио —
/// только решения текущее состояние → действие. Вызывающий код выполняет
/// возвращаемые действия (таймер, начало/конец записи).
/// </summary>
public sealed class PressStateMachine
{
    /// <summary>
    /// Same unit as the duration passed to OnToggleUp.
    /// </summary>
    private readonly double _tapThreshold;

    public PressState State { get; private set; } = PressState.Idle;

    public bool IsRecording => State != PressState.Idle;

    public PressContext? Context => State switch
    {
        PressState.RecordingPush => PressContext.Push,
        PressState.RecordingToggle => PressContext.Toggle,
        _ => null,
    };

    public PressStateMachine(double tapThreshold = 0.3)
    {
        _tapThreshold = tapThreshold;
    }

    /// <summary>Нажатие хоткея: из покоя начинает запись, в режиме toggle — останавливает.</summary>
    public PressAction OnToggleDown()
    {
        // A press during push recording is ignored, because the release decides how push ends.
        switch (State)
        {
            case PressState.Idle:
                // Every recording starts as push. Only the release turns it into toggle.
                State = PressState.RecordingPush;
                return PressAction.StartRecording;
            case PressState.RecordingToggle:
                State = PressState.Idle;
                return PressAction.StopAndTranscribe;
            default:
                return PressAction.None;
        }
    }

    /// <summary>
    /// Отпускание хоткея.
    /// <paramref name="duration"/> — время удержания. Короткий тап (менее порога)
    /// включает режим toggle. Обычное отпускание: push — остановить, toggle — игнорировать.
    /// </summary>
    public PressAction OnToggleUp(double duration, bool tapEnabled = true, bool holdEnabled = true)
    {
        // Releases in Idle or Toggle do nothing. This also covers the release that follows the
        // press that stopped a toggle recording.
        if (State != PressState.RecordingPush)
        {
            return PressAction.None;
        }

        // A duration equal to the threshold counts as a hold, not a tap.
        if (duration < _tapThreshold)
        {
            // With taps disabled, a short press discards the recording instead of switching mode.
            if (!tapEnabled)
            {
                State = PressState.Idle;
                return PressAction.Cancel;
            }

            State = PressState.RecordingToggle;
            return PressAction.BecameToggle;
        }

        if (holdEnabled)
        {
            // push: полноценное удержание остановило запись.
            State = PressState.Idle;
            return PressAction.StopAndTranscribe;
        }

        // Полное удержание отключено: переключаемся в режим toggle, запись продолжается.
        State = PressState.RecordingToggle;
        return PressAction.BecameToggle;
    }

    public PressAction OnEscape()
    {
        if (!IsRecording)
        {
            return PressAction.None;
        }

        // Escape cancels from either recording state and discards the audio.
        State = PressState.Idle;
        return PressAction.Cancel;
    }

    /// <summary>Таймаут записи — диктовка не может тянуться вечно.</summary>
    public PressAction OnTimeout()
    {
        if (!IsRecording)
        {
            return PressAction.None;
        }

        // Unlike Escape and Reset, a timeout keeps what was recorded and transcribes it.
        State = PressState.Idle;
        return PressAction.StopAndTranscribe;
    }

    /// <summary>
    /// Returns Cancel so the caller can discard a recording in progress. Returns None when idle.
    /// </summary>
    public PressAction Reset()
    {
        if (!IsRecording)
        {
            return PressAction.None;
        }

        State = PressState.Idle;
        return PressAction.Cancel;
    }
}
