/*
 * Keeps one WebSocket open to the server's squad endpoint and reconnects after growing delays
 * until it is stopped or rejected. Start runs RunAsync once. RunAsync connects, stores the open
 * socket in _socket for Send, and hands it to ReceiveAsync, which joins frames into JSON objects
 * and raises Received with each one. Send drops messages while no socket is open, and _sendGate
 * lets only one SendAsync run at a time. Dispose cancels _stop, which ends the loop, any waiting
 * sends and the backoff delay, then tries a normal close.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace RenroLor.Desktop.Services.Squad;

// Canal en direct jusqu'au serveur. On garde la création de clips et la
// diffusion indépendantes : aucun clip n'attend la connexion.
internal sealed class SquadConnection : ISquadChannel, IDisposable
{
    // Calé sur le réseau, pas sur l'oreille : un site qui dort une minute ne
    // fait pas patienter ses camarades.
    private static readonly TimeSpan[] Backoff =
    {
        TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60),
    };

    private readonly string _server, _squad, _token;
    /// <summary>
    /// Only Dispose cancels this token, and it is shared by connect, receive, send and the backoff
    /// delay.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// This single permit keeps writes one at a time, because ClientWebSocket allows only one send
    /// in progress.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    /// <summary>
    /// This is non-null only between a successful connect and the end of that session.
    /// </summary>
    private ClientWebSocket? _socket;
    private Task? _loop;

    public SquadConnection(string server, string squad, string token)
    {
        _server = server;
        _squad = squad;
        _token = token;
    }

    public event Action<JsonObject>? Received;
    public event Action<bool>? ConnectedChanged;
    public event Action? Rejected;          // jeton effacé, code expiré : on arrête d'insister

    public bool Connected { get; private set; }

    /// <summary>
    /// Because of ??=, a second Start call reuses the running loop instead of opening another
    /// connection.
    /// </summary>
    public void Start() => _loop ??= Task.Run(RunAsync);

    // Fire-and-forget : un battement perdu n'est pas grave, le prochain arrive.
    public void Send(JsonObject message)
    {
        // The socket is read once into a local, so a send queued before a reconnect still targets
        // the socket it saw.
        var socket = _socket;
        if (socket is not { State: WebSocketState.Open })
        {
            return;
        }

        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        _ = Task.Run(async () =>
        {
            await _sendGate.WaitAsync(_stop.Token);
            try
            {
                await socket.SendAsync(bytes, WebSocketMessageType.Text, true, _stop.Token);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
            {
            }
            finally
            {
                _sendGate.Release();
            }
        });
    }

    private async Task RunAsync()
    {
        var attempt = 0;
        var url = new Uri((_server.Replace("https://", "wss://").Replace("http://", "ws://"))
                          + "/v1/squads/" + _squad + "/socket");
        while (!_stop.IsCancellationRequested)
        {
            using var socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("Authorization", "Bearer " + _token);
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
            try
            {
                await socket.ConnectAsync(url, _stop.Token);
                _socket = socket;
                // Resetting the attempt count makes the next drop after a working session wait 2 s
                // again rather than continuing the longer delays.
                attempt = 0;
                SetConnected(true);
                await ReceiveAsync(socket);
            }
            catch (WebSocketException ex) when (ex.Message.Contains("401") || ex.Message.Contains("404"))
            {
                Rejected?.Invoke();
                break;
            }
            catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException or HttpRequestException)
            {
                // Réseau coupé ou serveur redémarré : on reviendra.
            }
            finally
            {
                // This is cleared before using disposes the socket, so Send never picks up a
                // disposed socket.
                _socket = null;
                SetConnected(false);
            }

            // A server close with status 4001 is handled like a rejection: listeners are told and
            // no reconnect follows.
            if (socket.CloseStatus == (WebSocketCloseStatus)4001)
            {
                Rejected?.Invoke();
                break;
            }
            if (_stop.IsCancellationRequested)
            {
                break;
            }
            try
            {
                // Attempt 0 waits 2 s, attempt 1 waits 5 s, then 15 s and 30 s; attempt 4 and
                // every later one waits 60 s.
                await Task.Delay(Backoff[Math.Min(attempt++, Backoff.Length - 1)], _stop.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task ReceiveAsync(ClientWebSocket socket)
    {
        // A message larger than 16 KiB arrives over several reads and is joined in the stream.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open && !_stop.IsCancellationRequested)
        {
            var received = await socket.ReceiveAsync(buffer, _stop.Token);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                return;
            }
            message.Write(buffer, 0, received.Count);
            // The size is checked after every frame. Returning ends the session, and RunAsync then
            // reconnects after a backoff delay.
            if (message.Length > 1_000_000)       // un message anormalement gros : on raccroche, reconnexion propre
            {
                return;
            }
            if (!received.EndOfMessage)
            {
                continue;
            }
            try
            {
                if (JsonNode.Parse(message.ToArray()) is JsonObject obj)
                {
                    Received?.Invoke(obj);
                }
            }
            catch (JsonException)
            {
                // message illisible : ignoré, le fil continue
            }
            // The stream is emptied after each complete message, whether or not it parsed.
            message.SetLength(0);
        }
    }

    private void SetConnected(bool connected)
    {
        // Listeners are only told about real changes, so a failed connect does not raise false
        // twice in a row.
        if (Connected == connected)
        {
            return;
        }
        Connected = connected;
        ConnectedChanged?.Invoke(connected);
    }

    public void Dispose()
    {
        _stop.Cancel();
        if (_socket is { State: WebSocketState.Open } s)
        {
            // Wait(1000) keeps Dispose from blocking more than about a second on a server that
            // does not answer.
            try { s.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).Wait(1000); }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or AggregateException) { }
        }
    }
}
