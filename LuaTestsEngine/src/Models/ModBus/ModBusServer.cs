/*
 * Gives direct access to the local data store of one slave in an NModbus slave network, so code
 * can read and change the registers and coils that remote masters see without going over the
 * network. The constructor looks up the slave by ID once and keeps its data store. Disposing the
 * server disposes the whole network.
 */
using NModbus;

namespace LuaTestsEngine.Models.ModBus;

public class ModBusServer : IDisposable
{
    private readonly IModbusSlaveNetwork _slaveNetwork;
    private ISlaveDataStore _ds;

    public ModBusServer(IModbusSlaveNetwork slaveNetwork, byte slaveID)
    {
        _slaveNetwork = slaveNetwork;
        _ds = _slaveNetwork.GetSlave(slaveID).DataStore;
    }

    public float GetFloat(ushort address)
    {
        // Two single-point reads: address + 1 holds the high word and address holds the low word,
        // the same layout the Set methods write and ModBusClient uses.
        var hi = _ds.HoldingRegisters.ReadPoints((ushort)(address + 1), 1)[0];
        var lo = _ds.HoldingRegisters.ReadPoints(address, 1)[0];
        return NModbus.Utility.ModbusUtility.GetSingle(hi, lo);
    }
    public uint GetUInt32(ushort address)
    {
        var hi = _ds.HoldingRegisters.ReadPoints((ushort)(address + 1), 1)[0];
        var lo = _ds.HoldingRegisters.ReadPoints(address, 1)[0];
        return NModbus.Utility.ModbusUtility.GetUInt32(hi, lo);
    }
    public ushort GetUInt16(ushort address) => _ds.HoldingRegisters.ReadPoints(address, 1)[0];
    public bool GetCoil(ushort address) => _ds.CoilDiscretes.ReadPoints(address, 1)[0];

    public void SetFloat(ushort address, float value)
    {
        ushort[] arr = new ushort[2];
        // The float's four bytes become two words; on a little-endian host the low word lands at
        // address.
        Buffer.BlockCopy(BitConverter.GetBytes(value), 0, arr, 0, 4);
        _ds.HoldingRegisters.WritePoints(address, arr);
    }
    public void SetUInt32(ushort address, uint value)
    {
        ushort[] arr = new ushort[2];
        Buffer.BlockCopy(BitConverter.GetBytes(value), 0, arr, 0, 4);
        _ds.HoldingRegisters.WritePoints(address, arr);
    }
    public void SetUInt16(ushort address, ushort value) => _ds.HoldingRegisters.WritePoints(address, [value]);
    public void SetCoil(ushort address, bool value) => _ds.CoilDiscretes.WritePoints(address, [value]);

    public void Dispose()
    {
        _slaveNetwork?.Dispose();
    }
}
