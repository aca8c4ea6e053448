using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LuaTester.Tests;

/// <summary>
/// The built server, started as the editor extension starts it: Start on a project folder, JSON
/// requests on standard input, replies read from standard output.
/// </summary>
internal sealed class Server : IDisposable
{
    public static readonly string Bin = AppContext.BaseDirectory;
    private static readonly string ServerPath = Path.Combine(Bin, "LuaTester_VSCode_Extension_Server");

    private readonly Process _process;
    private readonly BlockingCollection<JsonElement> _replies = [];
    public ConcurrentQueue<string> Errors { get; } = new();
    /// <summary>
    /// Lines that came while a reply was awaited, such as testingSessionResult.
    /// </summary>
    public List<JsonElement> Others { get; } = [];

    public Server(string folder)
    {
        _process = Process.Start(new ProcessStartInfo(ServerPath, ["Start", folder])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) _replies.Add(JsonDocument.Parse(e.Data).RootElement); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) Errors.Enqueue(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public void Send(string id, string command, object? data = null)
        => _process.StandardInput.WriteLine(JsonSerializer.Serialize(new { id, command, data }));

    public JsonElement Reply(string id)
    {
        while (_replies.TryTake(out var reply, TimeSpan.FromSeconds(60)))
        {
            if (reply.GetProperty("id").GetString() == id)
                return reply;
            Others.Add(reply);
        }
        throw new TimeoutException("No reply " + id);
    }

    public JsonElement Request(string id, string command, object? data = null)
    {
        Send(id, command, data);
        return Reply(id);
    }

    /// <summary>
    /// getTests as a map of "Group.case" to that case.
    /// </summary>
    public Dictionary<string, JsonElement> Cases()
        => Request("cases", "getTests").GetProperty("result").EnumerateArray()
            .SelectMany(group => group.GetProperty("testCases").EnumerateArray()
                .Select(testCase => (group.GetProperty("groupName").GetString() + "." + testCase.GetProperty("name").GetString(), testCase)))
            .ToDictionary();

    public void Dispose() => _process.Kill(entireProcessTree: true);

    /// <summary>
    /// Runs the server to its end and returns its standard output.
    /// </summary>
    public static string Run(params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo(ServerPath, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>
    /// A project folder made as the README makes one: NewProject, ProjectInfo's settings filled in for
    /// this machine, the tests appended, tests_sys copied beside tests.lua, and a ptusa project file.
    /// </summary>
    public static string NewProject(string providerType, string tests, int port = 0)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Run("NewProject", folder, providerType, "Demo");
        var testsFile = Path.Combine(folder, "tests.lua");
        File.WriteAllText(testsFile, File.ReadAllText(testsFile)
            .Replace("PtusaPath = \"\"", $"PtusaPath = \"{Path.Combine(Bin, "ptusa")}\"")
            .Replace("ProjectPath = \"\"", $"ProjectPath = \"{Path.Combine(folder, "main.plua")}\"")
            .Replace("IP = \"\"", "IP = \"127.0.0.1\"")
            .Replace("Port = 10000", $"Port = {(port == 0 ? FreePort() : port)}") + tests);
        File.WriteAllText(Path.Combine(folder, "main.plua"), "V1 = {ST = 0, M = 0}\n");
        Directory.CreateDirectory(Path.Combine(folder, "tests_sys"));
        foreach (var file in Directory.GetFiles(Path.Combine(Bin, "tests_sys")))
            File.Copy(file, Path.Combine(folder, "tests_sys", Path.GetFileName(file)));
        return folder;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
