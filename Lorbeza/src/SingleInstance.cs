using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Lorbeza.App;

/// <summary>
/// Single-instance поведение со сквозным протоколом deep-link.
///
/// Первый процесс захватывает именованный mutex (следующий процесс видит
/// ERROR_ALREADY_EXISTS и становится «пересылатором»). Пересылатор открывает
/// именованный pipe первого процесса, передаёт ему свой argv (JSON-массив
/// аргументов) и завершается с кодом 0. Сервер принимает аргументы и отдаёт
/// их вызову <see cref="ArgsReceived"/> — остальной код не различает «запустил
/// второй процесс» и «deep-link пришёл в уже запущенный первый».
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// The "Local\" prefix limits the mutex to the current session, so each logged-on session gets
    /// its own first instance.
    /// </summary>
    private const string MutexName = "Local\\Lorbeza.App.SingleInstance";
    private static readonly TimeSpan ForwardTimeout = TimeSpan.FromSeconds(4);

    // Привязано к пользователю — разные пользователи машины могут запускать
    // свои независимые экземпляры.
    private static string PipeName => "Lorbeza.App.deep-link." + Environment.UserName;

    private readonly Mutex _mutex;
    private CancellationTokenSource? _stop;

    public SingleInstance(string[] args)
    {
        // initiallyOwned is true, so the first process owns the mutex; created is false when the
        // name already exists, which makes this process the forwarder.
        _mutex = new Mutex(true, MutexName, out var created);
        IsFirstInstance = created;
        if (IsFirstInstance)
        {
            _stop = new CancellationTokenSource();
            _ = Task.Run(() => ListenAsync(_stop.Token));
        }
        else
        {
            // This call never returns, because the process ends inside it.
            ForwardAndExit(args);
        }
    }

    /// <summary>true — этот процесс первый и работает; false — аргументы пересланы
    /// в другой процесс, и этот уже вызывающий-side не должен ничего делать
    /// (он завершается синхронно из конструктора).</summary>
    public bool IsFirstInstance { get; }

    /// <summary>Аргументы, пересланные из второго процесса. Вызывается на
    /// произвольном потоке.</summary>
    public event Action<string[]>? ArgsReceived;

    public void Dispose()
    {
        _stop?.Cancel();
        // ReleaseMutex throws ApplicationException when the calling thread does not own the mutex;
        // that case is ignored so Dispose can still close the handle.
        try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
        _mutex.Dispose();
    }

    private static void ForwardAndExit(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            App.Log($"second instance: connecting to pipe {PipeName}");
            // If no server answers within 4000 ms, Connect throws; the catch below logs it and the
            // process still exits with code 0.
            pipe.Connect((int)ForwardTimeout.TotalMilliseconds);
            App.Log("second instance: connected");
            var json = JsonSerializer.Serialize(args);
            var bytes = Encoding.UTF8.GetBytes(json);
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
            // Waits until the server has read every byte, so exiting right after does not cut the
            // message short.
            pipe.WaitForPipeDrain();
            App.Log("second instance: args forwarded, exiting");
        }
        catch (Exception ex)
        {
            // Не удалось достучаться до сервера — например, первый процесс
            // завис. Считаем, что второго запуска и не было, и просто уходим.
            App.Log($"second instance: forward failed ({ex})");
        }
        Environment.Exit(0);
    }

    private async Task ListenAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Одна копия (maxNumberOfServerInstances: 1) — приложение
                // поддерживает только один активный экземпляр, поэтому дополнительных
                // буферов на будущее не создаём.
                using var pipe = new NamedPipeServerStream(
                    PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(token);
                using var reader = new StreamReader(pipe, Encoding.UTF8);
                // The message has no length prefix; its end is marked by the client closing its
                // end of the pipe.
                var text = await reader.ReadToEndAsync(token);
                string[] args;
                // A literal JSON null or invalid JSON becomes an empty array, and handlers still
                // get called with it.
                try { args = JsonSerializer.Deserialize<string[]>(text) ?? Array.Empty<string>(); }
                catch (JsonException) { args = Array.Empty<string>(); }
                ArgsReceived?.Invoke(args);
                try { pipe.Disconnect(); } catch (InvalidOperationException) { }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                App.Log($"deep-link pipe error: {ex.GetType().Name}: {ex.Message}");
                // The pause keeps a failure that repeats from spinning the loop.
                await Task.Delay(500, token);
            }
        }
    }
}
