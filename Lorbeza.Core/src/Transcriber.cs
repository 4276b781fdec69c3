/*
 * Runs transcription through one long-lived Python worker process, one request at a time.
 * TranscribeAsync launches the worker if needed and queues a request; Pump sends the head of the
 * queue only once the worker has reported ready and nothing is in flight. Each request's samples
 * go to a temp WAV file whose path is written as one JSON line to the worker's stdin, and stdout
 * lines come back to HandleLine, which matches them to the in-flight request by id. The mutable
 * fields are read and changed under _sync, and stopping, worker exit, a fatal report or a failed
 * start fail both the in-flight and the queued requests.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Lorbeza.Core;

public sealed class Transcriber : IAsyncDisposable
{
    /// <summary>
    /// Starting means launched but not yet ready; Failed follows a fatal report or a failed launch,
    /// and makes Pump fail requests until EnsureStartedAsync launches a new worker.
    /// </summary>
    private enum WorkerState { Stopped, Starting, Ready, Failed }
    private sealed record Request(int Id, float[] Samples, TaskCompletionSource<string> Completion);

    private readonly string _pythonPath;
    private readonly string _workerPath;
    private readonly WorkerPreferences _preferences;
    private readonly string _tempDirectory;
    private Process? _process;
    /// <summary>
    /// The one request sent to the worker and not yet answered; null lets Pump send the next.
    /// </summary>
    private Request? _current;
    private WorkerState _state = WorkerState.Stopped;
    private readonly object _sync = new();
    private readonly Queue<Request> _queue = new();
    private int _nextId = 1;

    public Transcriber(string pythonPath, string workerPath, WorkerPreferences preferences)
    {
        _pythonPath = pythonPath;
        _workerPath = workerPath;
        _preferences = preferences;
        _tempDirectory = Path.Combine(Path.GetTempPath(), "lorbeza-dotnet");
        Directory.CreateDirectory(_tempDirectory);
    }

    public async Task<string> TranscribeAsync(float[] samples, CancellationToken cancellationToken = default)
    {
        if (samples.Length == 0) return string.Empty;
        if (!File.Exists(_pythonPath)) throw new TranscriptionException("Python not found: " + _pythonPath);
        if (!File.Exists(_workerPath)) throw new TranscriptionException("Worker not found: " + _workerPath);
        if (!Directory.Exists(_preferences.ModelDirectory)) throw new TranscriptionException("Model not found: " + _preferences.ModelDirectory);
        // This only launches the worker; requests wait in the queue until it reports ready.
        await EnsureStartedAsync();

        Request request;
        lock (_sync)
        {
            // Ids come from _nextId under the lock, so each request of this instance gets a
            // distinct id and temp file name; asynchronous continuations keep callers' code from
            // running inline while the completing thread holds _sync.
            request = new Request(_nextId++, samples, new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously));
            _queue.Enqueue(request);
            Pump();
        }
        // Cancellation completes only the caller's task; the request stays queued or in flight,
        // and its later TrySet calls find the task already finished.
        await using var registration = cancellationToken.Register(() => request.Completion.TrySetCanceled(cancellationToken));
        return await request.Completion.Task;
    }

    public async Task RestartAsync()
    {
        await StopAsync();
        await EnsureStartedAsync();
    }

    private Task EnsureStartedAsync()
    {
        lock (_sync)
        {
            // Stopped and Failed fall through to a fresh launch; Starting or Ready reuse the
            // current worker.
            if (_state is WorkerState.Starting or WorkerState.Ready) return Task.CompletedTask;
            // A worker that reported fatal still runs until it exits by itself; it is ended before
            // a new one takes its place.
            if (_process is not null)
            {
                try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                _process.Dispose();
                _process = null;
            }
            var startInfo = new ProcessStartInfo
            {
                FileName = _pythonPath,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // Stdout is decoded as UTF-8, so the worker is told to write UTF-8 too.
            startInfo.Environment["PYTHONIOENCODING"] = "utf-8";
            startInfo.ArgumentList.Add(_workerPath);
            startInfo.ArgumentList.Add("--model-dir");
            startInfo.ArgumentList.Add(_preferences.ModelDirectory);
            startInfo.ArgumentList.Add("--model-type");
            startInfo.ArgumentList.Add(_preferences.ModelType);
            startInfo.ArgumentList.Add("--language");
            startInfo.ArgumentList.Add(_preferences.Language);
            // A missing hotwords file starts the worker without the option instead of failing.
            if (!string.IsNullOrWhiteSpace(_preferences.HotwordsFile) && File.Exists(_preferences.HotwordsFile))
            {
                startInfo.ArgumentList.Add("--hotwords");
                startInfo.ArgumentList.Add(_preferences.HotwordsFile);
            }

            var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            process.OutputDataReceived += (_, eventArgs) => { if (eventArgs.Data is not null) HandleLine(eventArgs.Data); };
            // Stderr is read and discarded so the worker does not block on a full pipe.
            process.ErrorDataReceived += (_, _) => { };
            process.Exited += (_, _) => HandleDeath(process, new TranscriptionException("Worker unavailable"));
            try
            {
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                _process = process;
                _state = WorkerState.Starting;
                _ = StartWatchdog();
                return Task.CompletedTask;
            }
            catch (Exception error)
            {
                process.Dispose();
                _state = WorkerState.Failed;
                // Both the queued callers and this method's caller see the start failure.
                FailAll(new TranscriptionException("Worker start failed: " + error.Message));
                throw new TranscriptionException("Worker start failed: " + error.Message);
            }
        }
    }

    private async Task StartWatchdog()
    {
        // Example: a worker not ready 40 seconds after launch is stopped, failing everything
        // queued; the next call launches a new one.
        await Task.Delay(TimeSpan.FromSeconds(40));
        lock (_sync) { if (_state != WorkerState.Starting) return; }
        await StopAsync();
    }

    private void Pump()
    {
        if (_state == WorkerState.Failed) { FailAll(new TranscriptionException("Worker unavailable")); return; }
        // With these checks, at most one request is ever at the worker.
        if (_state != WorkerState.Ready || _current is not null || _queue.Count == 0) return;
        _current = _queue.Dequeue();
        // Started without awaiting, since Pump runs inside a lock where await is not allowed;
        // failures are handled inside SendCurrentAsync.
        _ = SendCurrentAsync(_current);
    }

    private async Task SendCurrentAsync(Request request)
    {
        var wavPath = Path.Combine(_tempDirectory, $"req_{request.Id}.wav");
        try
        {
            await WavWriter.WriteAsync(request.Samples, 16000, wavPath);
            var json = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["id"] = request.Id,
                ["wav"] = wavPath,
                ["decode_mode"] = _preferences.DecodeMode,
            });
            Process? process;
            // Read under the lock because StopAsync or HandleDeath may clear it meanwhile.
            lock (_sync) process = _process;
            if (process is null) throw new TranscriptionException("Worker unavailable");
            await process.StandardInput.WriteLineAsync(json);
            await process.StandardInput.FlushAsync();
            // The timeout starts only after the request is written, so WAV writing is not counted.
            _ = RequestWatchdogAsync(request);
        }
        catch (Exception error)
        {
            // A write or send failure fails only this request; the next queued one is then tried.
            Complete(request, new TranscriptionException(error.Message));
            lock (_sync)
            {
                if (_current == request) _current = null;
                Pump();
            }
        }
    }

    private async Task RequestWatchdogAsync(Request request)
    {
        // If no matching reply cleared _current within 45 seconds, the request fails and the whole
        // worker is stopped, which fails everything still queued.
        await Task.Delay(TimeSpan.FromSeconds(45));
        lock (_sync) { if (_current != request) return; }
        Complete(request, new TranscriptionException("STT request timeout"));
        await StopAsync();
    }

    private void HandleLine(string line)
    {
        // Lines for which the parser returns null are ignored.
        var message = WorkerMessageParser.Parse(line);
        if (message is null) return;
        lock (_sync)
        {
            switch (message)
            {
                case WorkerEvent.Ready:
                    _state = WorkerState.Ready;
                    Pump();
                    break;
                case WorkerEvent.Fatal fatal:
                    _state = WorkerState.Failed;
                    FailAll(new TranscriptionException(fatal.Message));
                    break;
                // A result or error whose id does not match the in-flight request, such as a late
                // reply after a timeout, matches no case and is dropped.
                case WorkerEvent.Result result when _current?.Id == result.Id:
                    Complete(_current, result.Text);
                    _current = null;
                    Pump();
                    break;
                case WorkerEvent.Error error when _current?.Id == error.Id:
                    Complete(_current, new TranscriptionException(error.Message));
                    _current = null;
                    Pump();
                    break;
            }
        }
    }

    private void Complete(Request request, string text)
    {
        try { File.Delete(Path.Combine(_tempDirectory, $"req_{request.Id}.wav")); } catch (IOException) { }
        request.Completion.TrySetResult(text);
    }

    private void Complete(Request request, TranscriptionException error)
    {
        try { File.Delete(Path.Combine(_tempDirectory, $"req_{request.Id}.wav")); } catch (IOException) { }
        request.Completion.TrySetException(error);
    }

    private void FailAll(Exception error)
    {
        // Callers hold _sync; the in-flight request fails first, then the queue drains in order.
        if (_current is not null) { _current.Completion.TrySetException(error); _current = null; }
        while (_queue.Count > 0) _queue.Dequeue().Completion.TrySetException(error);
    }

    private void HandleDeath(Process process, Exception error)
    {
        lock (_sync)
        {
            // The Exited event from a process killed by StopAsync finds Stopped here, and one from
            // a worker already replaced finds another process; both do nothing.
            if (_state == WorkerState.Stopped || _process != process) return;
            _state = WorkerState.Stopped;
            _process = null;
            FailAll(error);
        }
        process.Dispose();
    }

    public async Task StopAsync()
    {
        Process? process;
        lock (_sync)
        {
            process = _process;
            _process = null;
            // Stopped is set before the kill, so HandleDeath ignores the resulting Exited event.
            _state = WorkerState.Stopped;
            FailAll(new TranscriptionException("Worker stopped"));
        }
        if (process is not null)
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); await process.WaitForExitAsync(); }
            catch (InvalidOperationException) { }
            process.Dispose();
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}
