using LuaTestsEngine.Interfaces;
using System.Net.Sockets;

namespace LuaTestsInfrastructure.Services.Providers.ptusa;

/// <summary>
/// A connection to a ptusa server, one request a line and one reply a line: "exec &lt;command&gt;" is
/// answered "ok" or "error &lt;message&gt;", "states" with one line of Lua source.
/// </summary>
public class PtusaServerProvider : IServerProvider
{
    private readonly TcpClient _client;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    private bool _disposed;

    public event EventHandler<EventArgs> ProviderDisposed = delegate { };
    public int ServerPort { get; }
    public string ServerIP { get; }

    public PtusaServerProvider(string serverIP, int serverPort)
    {
        ServerIP = serverIP;
        ServerPort = serverPort;
        _client = new TcpClient(serverIP, serverPort);
        _reader = new StreamReader(_client.GetStream());
        _writer = new StreamWriter(_client.GetStream()) { AutoFlush = true };
    }

    public void ExecuteCommand(string command)
    {
        var reply = Request("exec " + command);
        if (reply != "ok")
            throw new InvalidOperationException(reply.StartsWith("error ") ? reply["error ".Length..] : reply);
    }

    public string UpdateStates() => Request("states");

    private string Request(string line)
    {
        _writer.WriteLine(line);
        return _reader.ReadLine() ?? throw new IOException("Сервер ptusa закрыл соединение");
    }

    /// <summary>
    /// Only the first call closes and raises ProviderDisposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _client.Dispose();
        ProviderDisposed(this, EventArgs.Empty);
    }
}
