using System.IO.Pipes;
using System.Text;

namespace RenroLor.Desktop.Services;

/// <summary>Lets a second launch hand its message off to the one already running.</summary>
internal static class InstanceChannel
{
    /// <summary>
    /// Including the user name keeps each user on one machine on their own pipe.
    /// </summary>
    private static readonly string PipeName = "RenroLor.Desktop." + Environment.UserName;

    /// <summary>Deliver a message to the running instance. False when nobody is listening — a
    /// crashed instance or a stale pipe — so the caller knows to start one itself.</summary>
    public static bool TrySend(string message)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Waits up to two seconds, then a TimeoutException turns into false.
            pipe.Connect(2000);
            var bytes = Encoding.UTF8.GetBytes(message);
            // There is no framing: the server reads until this end closes the pipe, so the message
            // ends when the pipe is disposed.
            pipe.Write(bytes);
            return true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Serve messages until cancelled. Each message may carry several lines.</summary>
    public static void Listen(Action<string> onMessage, CancellationToken cancel)
    {
        // onMessage runs on a thread-pool thread, not the UI thread.
        _ = Task.Run(async () =>
        {
            while (!cancel.IsCancellationRequested)
            {
                try
                {
                    // With a limit of one instance, a second sender waits for the next loop's
                    // server within its own two-second connect window.
                    var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    await using (server)
                    {
                        // One at a time is plenty — these are human-rate operations.
                        await server.WaitForConnectionAsync(cancel);
                        using var reader = new StreamReader(server, Encoding.UTF8);
                        var text = await reader.ReadToEndAsync(cancel);
                        onMessage(text);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (IOException)
                {
                    // Pausing keeps a lasting pipe error from spinning the loop, and the loop
                    // condition still sees cancellation afterwards.
                    await Task.Delay(500, CancellationToken.None);
                }
            }
        }, CancellationToken.None);
    }
}
