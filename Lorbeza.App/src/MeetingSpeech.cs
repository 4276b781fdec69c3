/*
 * Speaks text through a backend on one background task so callers never block, keeping only the
 * newest phrase. Each request drops anything still queued and interrupts what is playing. Dispose
 * stops speech, ends the pump and releases the backend.
 */
using System.Collections.Concurrent;

namespace Lorbeza.App;

public sealed class MeetingSpeech : IDisposable {
    readonly BlockingCollection<string> _queue = new();
    readonly CancellationTokenSource _cts = new();
    readonly Task _pump;
    readonly IMeetingSpeechBackend _backend;
    /// <summary>
    /// Read by the pump when a phrase starts, so the language of the latest Speak call is the one
    /// used.
    /// </summary>
    string _language = "ru";
    int _generation;
    bool _disposed;

    public MeetingSpeech(IMeetingSpeechBackend backend) {
        _backend = backend;
        _pump = Task.Run(Pump);
    }

    public void Speak(string text, string language) {
        if (_disposed || string.IsNullOrWhiteSpace(text)) return;
        _language = language;
        Interlocked.Increment(ref _generation);
        while (_queue.TryTake(out _)) { }
        // Stop runs before the add, so it interrupts the old phrase and never the new one that an
        // idle pump picks up at once.
        _backend.Stop();
        _queue.Add(text);
    }

    /// <summary>
    /// Ends quietly when Dispose cancels the token or completes the queue.
    /// </summary>
    void Pump() {
        try {
            foreach (var phrase in _queue.GetConsumingEnumerable(_cts.Token)) {
                _backend.Speak(phrase, _language);
            }
        } catch (OperationCanceledException) {
        } catch (InvalidOperationException) {
        }
    }

    public void Stop() {
        Interlocked.Increment(ref _generation);
        while (_queue.TryTake(out _)) { }
        _backend.Stop();
    }

    public void Dispose() {
        if (_disposed) return;
        _disposed = true;
        Stop();
        _cts.Cancel();
        _queue.CompleteAdding();
        // Gives a phrase in progress up to two seconds to end before the queue the pump reads is
        // disposed.
        try { _pump.Wait(TimeSpan.FromSeconds(2)); } catch { }
        _queue.Dispose();
        _cts.Dispose();
        _backend.Dispose();
    }
}
