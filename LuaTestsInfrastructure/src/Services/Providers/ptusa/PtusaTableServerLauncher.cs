using LuaTestsEngine.Interfaces;
using LuaTestsInfrastructure.Services.ProjectServices;
using System.Diagnostics;
using System.Net.Sockets;

namespace LuaTestsInfrastructure.Services.Providers.ptusa;

/// <summary>
/// Starts ProjectInfo's PtusaPath with ProjectPath and Port, and ends that process when its provider
/// is disposed, so the next case gets a fresh server on the same port.
/// </summary>
public class PtusaTableServerLauncher
{
    private const string SERVER_IP = "127.0.0.1";
    private readonly PtusaTableProjectManager _projectManager;

    public PtusaTableServerLauncher(PtusaTableProjectManager projectManager)
    {
        _projectManager = projectManager;
    }

    /// <summary>
    /// Waits up to ten seconds for the server to accept a connection.
    /// </summary>
    public IServerProvider Launch()
    {
        var port = _projectManager.Port;
        var process = Process.Start(new ProcessStartInfo(_projectManager.PtusaPath, [_projectManager.ProjectPath, port.ToString()])
        {
            // Standard output carries only JSON, so the server's own output goes to standard error.
            RedirectStandardOutput = true,
        })!;
        process.OutputDataReceived += (_, e) => Console.Error.WriteLine(e.Data);
        process.BeginOutputReadLine();

        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var provider = new PtusaServerProvider(SERVER_IP, port);
                provider.ProviderDisposed += (_, _) => Stop(process);
                return provider;
            }
            catch (SocketException) when (attempt < 100 && !process.HasExited)
            {
                Thread.Sleep(100);
            }
            catch
            {
                Stop(process);
                throw;
            }
        }
    }

    private static void Stop(Process process)
    {
        process.Kill();
        process.WaitForExit();
        process.Dispose();
    }
}
