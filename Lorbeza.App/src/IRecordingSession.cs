/*
 * Contract for a dictation recording session that reports its progress through events, including a
 * finished DictationResult from Lorbeza.Service; the interface itself fixes no call order.
 */
using Lorbeza.Service;

namespace Lorbeza.App
{
    /// <summary>Сессия записи диктовки: выбор микрофона, запуск, остановка и отмена записи, события состояния, уровня и готового текста.</summary>
    public interface IRecordingSession : System.IAsyncDisposable
    {
        event System.Action<string> ModeRequested;
        event System.Action<System.Collections.Generic.IReadOnlyList<string>> MicrophonesEnumerated;
        event System.Action<int> DeviceSelected;
        event System.Action<string> StateChanged;
        event System.Action<double, double> LevelChanged;
        event System.Action<string> TextReady;
        event System.Action<string> Notice;
        event System.Action<DictationResult> DictationFinished;
        event System.Action ChangeModeRequested;
        event System.Action<string> RawKeyPressed;
        /// <summary>
        /// SessionStatePresentation.For maps state strings such as idle, recording, processing,
        /// device_lost and error to display; any other string shows as initialization with
        /// indeterminate progress.
        /// </summary>
        string State { get; }
        bool IsRecording { get; }
        System.Collections.Generic.IReadOnlyList<string> EnumerateMicrophones();
        void SetDevice(int index);
        void Install();
        void StartRecording();
        void StopRecording();
        void CancelRecording();
    }
}
