/*
 * Declares one method that hands out an IServerProvider instance.
 */
namespace LuaTestsEngine.Interfaces;

public interface IServerProviderFactory
{
    IServerProvider GetServerProvider();
}
