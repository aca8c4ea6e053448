namespace LuaTestsEngine.Models;

/// <summary>
/// Содержимое основного скрипта Lua
/// </summary>
public class LuaContext
{
    /// <summary>
    /// Lua source run before the test script; it must define SetTestScript and StartOneTest.
    /// </summary>
    public string Script { get; set; } = string.Empty;
}
