using LuaTestsEngine.Models;
using LuaTestsInfrastructure.Models;
using NLua;
using System.Text;
using System.Text.RegularExpressions;

namespace LuaTestsInfrastructure.Services.ProjectServices;

/// <summary>
/// Reads and rewrites tests.lua. Scripts are read by the loader script in a Lua state of their own,
/// so nothing they define reaches the engine.
/// </summary>
public partial class LuaFileProvider
{
    private readonly string _loaderScript;
    private readonly string _testsFilePath;
    private readonly ServersProvidersProjectInfoTemplates _templates;

    public LuaFileProvider(string loaderScript, string testsFilePath, ServersProvidersProjectInfoTemplates templates)
    {
        _loaderScript = loaderScript;
        _testsFilePath = testsFilePath;
        _templates = templates;
    }

    public string GetTestsScript() => File.ReadAllText(_testsFilePath);

    /// <summary>
    /// The field of ProjectInfo as a string, "" when absent.
    /// </summary>
    public string GetProjectInfoField(string script, string fieldName)
    {
        using var lua = OpenLoader();
        return (string)((LuaFunction)lua["GetProjectInfoField"]).Call(script, fieldName)[0];
    }

    /// <summary>
    /// Groups and cases as LuaUnit finds them; bare test functions make the group NoGroupTests.
    /// </summary>
    public List<TestCaseGroup> GetTests(string script)
    {
        using var lua = OpenLoader();
        var groups = (LuaTable)((LuaFunction)lua["GetTests"]).Call(script)[0];
        return [.. groups.Values.Cast<LuaTable>().Select(group => new TestCaseGroup
        {
            GroupName = (string)group["name"],
            TestCases = [.. ((LuaTable)group["cases"]).Values.Cast<string>()
                .Select(name => new TestCase { Name = name, GroupName = (string)group["name"] })],
        })];
    }

    /// <summary>
    /// Puts the new type's ProjectInfo, with the same ProjectName, in place of the old one; the rest
    /// of the file stays as it is.
    /// </summary>
    public void ChangeProviderType(string newProviderType)
    {
        var script = GetTestsScript();
        var projectInfo = _templates.GetServerProviderInfoTemplate(newProviderType, GetProjectInfoField(script, "ProjectName")).TrimEnd();
        File.WriteAllText(_testsFilePath, ProjectInfoTable().Replace(script, _ => projectInfo, 1));
    }

    private Lua OpenLoader()
    {
        var lua = new Lua();
        lua.State.Encoding = Encoding.UTF8;
        lua.DoString(_loaderScript, "tests.loader.lua");
        return lua;
    }

    [GeneratedRegex(@"ProjectInfo\s*=\s*\{[^}]*\}")]
    private static partial Regex ProjectInfoTable();
}
