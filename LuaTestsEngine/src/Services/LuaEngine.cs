/*
 * Hosts one NLua state that loads a main Lua script and a test script, then runs named test cases
 * and turns each Lua result table into a TestCase. The main script must define SetTestScript,
 * which receives the test script text, and StartOneTest, which runs one case by name. Host methods
 * are registered as Lua globals so scripts can send commands through the IServerProvider, pull
 * state updates, sleep and open ModBus connections. All of these are released when the engine is
 * disposed.
 */
using LuaTestsEngine.Interfaces;
using LuaTestsEngine.Models;
using LuaTestsEngine.Models.ModBus;
using NLua;
using NModbus;
using System.Collections.Generic;
using System.Text;

namespace LuaTestsEngine.Services;

public class LuaEngine : IDisposable
{
    private Lua _lua;
    private IServerProvider _serverProvider;
    private ModBusServer? _modbusServer;
    private LuaFunction _startTestFunction;

    /// <summary>
    /// Реализация IServerProvider. Перезаписывать ТОЛЬКО при перезагрузке луа движка
    /// </summary>
    public IServerProvider ServerProvider
    {
        get => _serverProvider;
        // Disposes the previous provider before storing the new one, so assigning null just
        // releases the old provider.
        set
        {
            _serverProvider?.Dispose();
            _serverProvider = value;
        }
    }

    // Диспоузный список для контроля за объектами, привязанными к этому движку
    private readonly List<IDisposable> _disp = [];

    public LuaEngine(LuaContext luaContext, string testScript, IServerProvider? serverProvider)
    {
        if (luaContext is null)
            throw new ArgumentNullException("Lua context не должен быть пустым");
        if (string.IsNullOrWhiteSpace(testScript))
            throw new ArgumentException("Тестовый скрипт не должен быть пустым", nameof(testScript));

        _serverProvider = serverProvider ?? throw new ArgumentNullException("Server provider не должен быть пустым");

        _lua = new();
        // Traceback makes Lua errors carry a stack trace, and UTF-8 is set for non-ASCII text
        // passed between Lua and .NET.
        _lua.UseTraceback = true;
        _lua.State.Encoding = Encoding.UTF8;

        try
        {
            // Any load failure disposes the Lua state before rethrowing as ArgumentException. The
            // provider is left to the caller, which is LuaEngineFactory.GetEngine.
            _lua.DoString(luaContext.Script, "chunk");
        }
        catch (Exception ex)
        {
            _lua.Dispose();
            throw new ArgumentException("Не удалось загрузить основной скрипт Lua. " + ex.Message);
        }

        try
        {
            // A missing global yields null and a non-function value fails the cast. Both end in
            // the catch below as an ArgumentException.
            LuaFunction setTestScript = (LuaFunction)_lua["SetTestScript"];
            if (setTestScript == null)
            {
                throw new ArgumentException("Основной скрипт Lua не содержит функцию SetTestScript");
            }
            setTestScript.Call(testScript);
        }
        catch (Exception ex)
        {
            _lua.Dispose();
            throw new ArgumentException("Не удалось загрузить тестовый скрипт Lua. " + ex.Message);
        }

        _startTestFunction = (LuaFunction)_lua["StartOneTest"];

        if (_startTestFunction == null)
        {
            _lua.Dispose();
            throw new ArgumentException("Основной скрипт луа не содержит функцию StartOneTest");
        }

        // Регистрация всех функций, могущих быть вызвана из луа
        _lua.RegisterFunction("ExecuteCommand", this, typeof(LuaEngine).GetMethod(nameof(ExecuteCommand)));
        // These registrations run only after both scripts have loaded, so top-level script code
        // and SetTestScript cannot call the host functions yet.
        _lua.RegisterFunction("UpdateStates", this, typeof(LuaEngine).GetMethod(nameof(UpdateStates)));
        _lua.RegisterFunction("Sleep", this, typeof(LuaEngine).GetMethod(nameof(Sleep)));
        _lua.RegisterFunction("CreateModBusClient", this, typeof(LuaEngine).GetMethod(nameof(CreateClient)));
        _lua.RegisterFunction("CreateModBusServer", this, typeof(LuaEngine).GetMethod(nameof(CreateServer)));
        _lua.RegisterFunction("GetServerIP", this, typeof(LuaEngine).GetMethod(nameof(GetServerIP)));
        _lua.RegisterFunction("GetServerPort", this, typeof(LuaEngine).GetMethod(nameof(GetServerPort)));
    }

    /// <summary>
    /// Запуск тестового кейса, входные аргументы не используются
    /// </summary>
    /// <param name="testCaseName">Название тестового кейса</param>
    /// <returns><see cref="TestCase"/></returns>
    /// <exception cref="ArgumentException"/>
    /// <exception cref="InvalidOperationException"/>
    public TestCase StartTest(string testCaseName)
    {
        if (string.IsNullOrWhiteSpace(testCaseName))
            throw new ArgumentException("Название тестового кейса не должно быть пустым", nameof(testCaseName));

        try
        {
            // Waits 50 ms before every case, so each StartTest call takes at least that long.
            Sleep(50);
            // Only the first return value of StartOneTest is used, and it must be a table; nil or
            // any other value throws.
            LuaTable? result = _startTestFunction.Call(testCaseName)[0] as LuaTable;

            if (result is null)
                throw new InvalidOperationException("Тестовый кейс вернул пустое значение");

            return CreateResultTestCase(result, testCaseName);
        }
        catch (Exception ex)
        {
            // Every failure, including a Lua error or a bad result, becomes an
            // InvalidOperationException prefixed with the case name, keeping only the inner
            // message.
            throw new InvalidOperationException($"Не удалось выполнить тест {testCaseName}. " + ex.Message);
        }
    }

    /// <summary>
    /// Releases tracked ModBus clients first, then the shared server, the StartOneTest reference,
    /// the Lua state and finally the server provider.
    /// </summary>
    public void Dispose()
    {
        foreach (var item in _disp)
        {
            item?.Dispose();
        }
        _modbusServer?.Dispose();
        _startTestFunction?.Dispose();
        _lua?.Dispose();
        _serverProvider?.Dispose();
    }

    /// <summary>
    /// Walks the result table by key. The status key maps SUCCESS to Passed, and both ERROR and
    /// FAIL to Failed; any other status leaves Default. The msg and stackTrace keys become ErrStr
    /// and Traceback, and unknown keys are skipped.
    /// </summary>
    private TestCase CreateResultTestCase(LuaTable table, string caseName)
    {
        TestCase result = new() { Name = caseName };

        foreach (KeyValuePair<object, object> pair in table)
        {
            switch (pair.Key.ToString())
            {
                case "status":
                    switch (pair.Value.ToString())
                    {
                        case "SUCCESS":
                            result.State = TestState.Passed;
                            break;
                        case "ERROR":
                            result.State = TestState.Failed;
                            break;
                        case "FAIL":
                            result.State = TestState.Failed;
                            break;
                        default:
                            break;
                    }
                    break;
                case "msg":
                    result.ErrStr = (string)pair.Value;
                    break;
                case "stackTrace":
                    result.Traceback = (string)pair.Value;
                    break;
                case "duration":
                    // Duration arrives in seconds as a double and is stored in milliseconds; for
                    // example, 1.25 becomes 1250.
                    result.Duration = Convert.ToInt32((double)pair.Value * 1000);
                    break;
                default:
                    continue;
            }
        }
        return result;
    }

    public void ExecuteCommand(string command) => _serverProvider.ExecuteCommand(command);

    /// <summary>
    /// The provider returns Lua source that runs in this same state, so any globals it sets become
    /// visible to the running test.
    /// </summary>
    public void UpdateStates() => _lua.DoString(_serverProvider.UpdateStates());

    public void Sleep(int ms) => Thread.Sleep(ms);

    public int GetServerPort() => _serverProvider.ServerPort;

    public string GetServerIP() => _serverProvider.ServerIP;

    public ModBusClient CreateClient(string ip, int port)
    {
        ModBusClient ret = ModBusHelper.CreateClient(ip, port);
        // Each client is kept in _disp so its connection is closed when the engine is disposed.
        _disp.Add(ret);
        return ret;
    }

    /// <summary>
    /// Only one server exists per engine: later calls return the first server even when stationID
    /// differs.
    /// </summary>
    public ModBusServer CreateServer(byte stationID) => _modbusServer ??= ModBusHelper.CreateServer(stationID);

}
