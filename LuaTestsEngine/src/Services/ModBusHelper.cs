/*
 * Creates NModbus TCP endpoints for LuaEngine: a client connected to a given host and port, and a
 * slave server listening on port 502 on all interfaces.
 */
using LuaTestsEngine.Models.ModBus;
using NModbus;
using System.Net;
using System.Net.Sockets;

namespace LuaTestsEngine.Services;

public static class ModBusHelper
{
    public static ModBusClient CreateClient(string ip, int port)
    {
        var factory = new ModbusFactory();
        // One-second send and receive timeouts stop a silent peer from blocking a test without
        // end.
        TcpClient client = new()
        {
            ReceiveTimeout = 1000,
            SendTimeout = 1000
        };
        try
        {
            client.Connect(ip, port);
        }
        catch
        {
            // A failed connect disposes the socket before the exception propagates.
            client.Dispose();
            throw;
        }

        IModbusMaster master = factory.CreateMaster(client);
        return new(master);
    }

    public static ModBusServer CreateServer(byte stationID)
    {
        var factory = new ModbusFactory();
        TcpListener tcpListener = new(IPAddress.Any, 502);
        tcpListener.Start();

        IModbusTcpSlaveNetwork tcpSlaveNetwork = factory.CreateSlaveNetwork(tcpListener);

        IModbusSlave slave = factory.CreateSlave(stationID);
        tcpSlaveNetwork.AddSlave(slave);
        tcpSlaveNetwork.ListenAsync();

        return new(tcpSlaveNetwork, stationID);
    }
}
