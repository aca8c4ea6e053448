using LuaTestsEngine.Models;

namespace LuaTestsInfrastructure.Services.ProjectServices;

/// <summary>
/// The tests of one project as tests.lua holds them; each server provider type reads its own
/// settings from ProjectInfo.
/// </summary>
public abstract class ProjectManager
{
    public LuaFileProvider Loader { get; }
    public List<TestCaseGroup> Tests { get; private set; } = [];
    public string TestsScript { get; private set; } = "";
    public string ProjectName { get; private set; } = "";

    protected ProjectManager(LuaFileProvider loader)
    {
        Loader = loader;
    }

    /// <summary>
    /// Reads tests.lua again. A case that stays keeps IsActive and its result, a Passed or Failed one
    /// becoming PrevPassed or PrevFailed.
    /// </summary>
    public virtual void UpdateTests()
    {
        var script = Loader.GetTestsScript();
        var tests = Loader.GetTests(script);
        ProjectName = Loader.GetProjectInfoField(script, "ProjectName");

        foreach (var group in tests)
        {
            var oldGroup = Tests.Find(group.Equals);
            for (var i = 0; i < group.TestCases.Count; i++)
            {
                var oldCase = oldGroup?.TestCases.Find(group.TestCases[i].Equals);
                if (oldCase is null)
                    continue;
                oldCase.State = oldCase.State switch
                {
                    TestState.Passed => TestState.PrevPassed,
                    TestState.Failed => TestState.PrevFailed,
                    var state => state,
                };
                group.TestCases[i] = oldCase;
            }
        }
        TestsScript = script;
        Tests = tests;
    }

    protected string GetProjectInfoField(string fieldName) => Loader.GetProjectInfoField(TestsScript, fieldName);
}
