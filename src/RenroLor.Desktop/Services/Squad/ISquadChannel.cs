/*
 * Defines a JSON message channel: Start begins it, Send posts objects, and events report received
 * messages, connection changes and rejection.
 */
using System.Text.Json.Nodes;

namespace RenroLor.Desktop.Services.Squad;

internal interface ISquadChannel : IDisposable
{
    event Action<JsonObject> Received;
    event Action<bool> ConnectedChanged;
    event Action Rejected;
    bool Connected { get; }
    void Start();
    void Send(JsonObject message);
}
