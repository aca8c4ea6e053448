/*
 * Builds LuaEngine instances that share one LuaContext and the current TestsScript, each with a
 * provider requested from the factory. It can also swap the provider of an existing engine.
 */
using LuaTestsEngine.Interfaces;
using LuaTestsEngine.Models;

namespace LuaTestsEngine.Services;

public class LuaEngineFactory
{
    private readonly LuaContext _luaContext;
    private readonly IServerProviderFactory _spFactory;

    /// <summary>
    /// Текст тестового скрипта
    /// </summary>
    public string TestsScript { get; set; } = string.Empty;

    public LuaEngineFactory(IServerProviderFactory spFactory, LuaContext luaContext)
    {
        _spFactory = spFactory;
        _luaContext = luaContext;
    }

    /// <summary>
    /// TestsScript must be set first; an empty value throws before any provider is requested.
    /// </summary>
    public LuaEngine GetEngine()
    {
        if (string.IsNullOrEmpty(TestsScript))
            throw new InvalidOperationException("Тестовый скрипт не должен быть пустым");

        IServerProvider serverProvider = _spFactory.GetServerProvider();

        try
        {
            return new LuaEngine(_luaContext, TestsScript, serverProvider);
        }
        catch
        {
            // If the engine constructor throws, the provider never passes to an engine, so it is
            // disposed here.
            serverProvider.Dispose();
            throw;
        }
    }

    public void ReloadLuaEngine(LuaEngine engine)
    {
        // The setter disposes the old provider; it is released before the new one is requested.
        engine.ServerProvider = null!;
        engine.ServerProvider = _spFactory.GetServerProvider();
    }
}
