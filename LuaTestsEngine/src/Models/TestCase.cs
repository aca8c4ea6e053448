/*
 * Holds the result of one test case and groups of such cases. Equality and hashing are keyed by
 * name, so entries match in sets and lookups.
 */
namespace LuaTestsEngine.Models;

public enum TestState
{
    Default,         // Не прошёл ни одного теста
    Passed,          // УСПЕШНО прошёл все тесты
    PrevPassed,      // Раньше был успешным
    Failed,          // Провальный
    PrevFailed       // Провальный ранее
}

/// <summary>
/// Класс результата тестирования 1 тест кейса
/// </summary>
public class TestCase
{
    public string Name { get; set; } = "";
    public string ErrStr { get; set; } = "";
    public string Traceback { get; set; } = "";
    public int Duration { get; set; }
    public bool IsActive { get; set; } = true;
    public TestState State { get; set; } = TestState.Default;

    public string GroupName { get; set; } = "";

    /// <summary>
    /// Hash and equality use only Name, so two results for the same case with different states
    /// compare equal.
    /// </summary>
    public override int GetHashCode()
    {
        return Name.GetHashCode();
    }

    public override bool Equals(object? obj)
    {
        if (this == obj)
            return true;

        TestCase? tc = obj as TestCase;
        if (tc is null) return false;
        return Name == tc.Name;
    }
}

public class TestCaseGroup
{
    /// <summary>
    /// Reads true when at least one case is active, so an empty group always reads false. Setting
    /// it switches every case in the group on or off.
    /// </summary>
    public bool IsAnyActive
    {
        get => TestCases.Any(t => t.IsActive);
        set
        {
            foreach (var item in TestCases)
            {
                item.IsActive = value;
            }
        }
    }
    public string GroupName { get; set; } = "";
    public List<TestCase> TestCases { get; set; } = [];

    /// <summary>
    /// Groups compare equal by GroupName alone.
    /// </summary>
    public override int GetHashCode()
    {
        return GroupName.GetHashCode();
    }

    public override bool Equals(object? obj)
    {
        if (this == obj)
            return true;

        TestCaseGroup? tc = obj as TestCaseGroup;
        if (tc is null) return false;
        return GroupName == tc.GroupName;
    }
}
