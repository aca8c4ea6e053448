namespace LuaTestsInfrastructure.Services.ProjectServices;

/// <summary>
/// A project whose ptusa server runs on its own, on a PLC.
/// </summary>
public class PtusaPLCProjectManager : ProjectManager
{
    public string IP { get; private set; } = "";
    public int Port { get; private set; }

    public PtusaPLCProjectManager(LuaFileProvider loader) : base(loader) { }

    public override void UpdateTests()
    {
        base.UpdateTests();
        IP = GetProjectInfoField("IP");
        Port = int.Parse(GetProjectInfoField("Port"));
    }
}
