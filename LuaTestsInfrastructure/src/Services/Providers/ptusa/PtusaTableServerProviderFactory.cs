using LuaTestsEngine.Interfaces;

namespace LuaTestsInfrastructure.Services.Providers.ptusa;

/// <summary>
/// Each provider comes with a ptusa server of its own, launched on this machine.
/// </summary>
public class PtusaTableServerProviderFactory : IServerProviderFactory
{
    private readonly PtusaTableServerLauncher _launcher;

    public PtusaTableServerProviderFactory(PtusaTableServerLauncher launcher)
    {
        _launcher = launcher;
    }

    public IServerProvider GetServerProvider() => _launcher.Launch();
}
