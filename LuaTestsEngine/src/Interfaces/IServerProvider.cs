using System;

namespace LuaTestsEngine.Interfaces;

/// <summary>
/// Данный интерфейс предоставляет методы для работы с интерфейсом САУО
/// </summary>
public interface IServerProvider : IDisposable
{
    /// <summary>
    /// Returns Lua source that is run to refresh state values.
    /// </summary>
    string UpdateStates();
    void ExecuteCommand(string command);
    event EventHandler<EventArgs> ProviderDisposed;
    int ServerPort { get; }
    string ServerIP { get; }
}
