using System.IO;
using System.IO.Pipes;
using System.Text.Json;

namespace NcCodeEditor.Services;

/// <summary>
/// Keeps one NCEdit process per user: the first owns a named mutex and listens on a named pipe,
/// every later one hands its start arguments to it and ends.
/// </summary>
internal static class SingleInstanceService
{
    private static readonly string InstanceName = "NcCodeEditor.SingleInstance." + Environment.UserName;
    private static Mutex? _mutex;
    private static CancellationTokenSource? _listening;

    /// <summary>
    /// Set when a later process could not hand its arguments to the running one.
    /// </summary>
    public static string? ForwardingError { get; private set; }

    /// <summary>
    /// Returns true for the first process, whose onArguments then receives the arguments of later
    /// ones on a worker thread. A later process sends its arguments and gets false.
    /// </summary>
    public static bool StartOrForward(string[] args, Action<string[]> onArguments)
    {
        var mutex = new Mutex(true, InstanceName, out var createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            ForwardingError = Forward(args);
            return false;
        }

        _mutex = mutex;
        _listening = new CancellationTokenSource();
        _ = ListenAsync(onArguments, _listening.Token);
        return true;
    }

    public static void Stop()
    {
        _listening?.Cancel();
        _listening = null;
        if (_mutex is null) return;
        _mutex.ReleaseMutex();
        _mutex.Dispose();
        _mutex = null;
    }

    private static string? Forward(string[] args)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
            client.Connect(5000);
            // The running instance has its own working folder, so a path of an existing file is
            // sent as this process resolves it; switches and anything else go as they are.
            JsonSerializer.Serialize(client, args.Select(arg => File.Exists(arg) ? Path.GetFullPath(arg) : arg).ToArray());
            return null;
        }
        catch (Exception exception)
        {
            return "NCEdit läuft bereits, die Startargumente konnten aber nicht übergeben werden.\n\n" + exception.Message;
        }
    }

    private static async Task ListenAsync(Action<string[]> onArguments, CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(InstanceName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(cancellation);
                var args = await JsonSerializer.DeserializeAsync<string[]>(server, cancellationToken: cancellation);
                onArguments(args ?? []);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception exception) when (exception is IOException or JsonException)
            {
                // A sender that broke off or sent something else is dropped; listening goes on.
            }
        }
    }
}
