namespace LuaTestsInfrastructure.Services.ProjectServices;

/// <summary>
/// A project whose ptusa server is launched on this machine for each run.
/// </summary>
public class PtusaTableProjectManager : ProjectManager
{
    public string PtusaPath { get; private set; } = "";
    public string ProjectPath { get; private set; } = "";
    public int Port { get; private set; }

    public PtusaTableProjectManager(LuaFileProvider loader) : base(loader) { }

    public override void UpdateTests()
    {
        base.UpdateTests();
        PtusaPath = GetProjectInfoField("PtusaPath");
        ProjectPath = GetProjectInfoField("ProjectPath");
        Port = int.Parse(GetProjectInfoField("Port"));
    }
}
