using LuaTestsEngine.Interfaces;
using LuaTestsInfrastructure.Services.ProjectServices;

namespace LuaTestsInfrastructure.Services.Providers.ptusa;

/// <summary>
/// Connects to the ptusa server that runs on its own at ProjectInfo's IP and Port.
/// </summary>
public class PtusaPLCServerProviderFactory : IServerProviderFactory
{
    private readonly PtusaPLCProjectManager _projectManager;

    public PtusaPLCServerProviderFactory(PtusaPLCProjectManager projectManager)
    {
        _projectManager = projectManager;
    }

    public IServerProvider GetServerProvider() => new PtusaServerProvider(_projectManager.IP, _projectManager.Port);
}
