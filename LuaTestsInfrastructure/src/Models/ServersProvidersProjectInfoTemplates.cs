/*
 * Maps a server provider type name to the ProjectInfo block written at the head of tests.lua,
 * putting in the project name and leaving that type's other settings empty or at their defaults.
 */
namespace LuaTestsInfrastructure.Models;

/// <summary>
/// The ProjectInfo table that heads tests.lua: project name, server provider type and that type's
/// settings.
/// </summary>
public class ServersProvidersProjectInfoTemplates
{
    /// <summary>
    /// Only "PtusaTable" and "PtusaPLC" are known; any other name throws ArgumentException.
    /// </summary>
    public string GetServerProviderInfoTemplate(string providerType, string projectName) => providerType switch
    {
        "PtusaTable" => $$"""
            ProjectInfo = {
                ProjectName = "{{projectName}}",
                ServerProviderType = "PtusaTable",
                PtusaPath = "",
                ProjectPath = "",
                Port = 10000,
            }

            """,
        "PtusaPLC" => $$"""
            ProjectInfo = {
                ProjectName = "{{projectName}}",
                ServerProviderType = "PtusaPLC",
                IP = "",
                Port = 10000,
            }

            """,
        _ => throw new ArgumentException("Неизвестный тип провайдера " + providerType),
    };
}
