/*
 * Wraps an NModbus master so Lua test scripts can read and write holding registers and coils on a
 * remote slave, chosen by station ID and address. Float and 32-bit values span two consecutive
 * registers, with the low word at the given address and the high word at address + 1. Disposing
 * the wrapper disposes the master.
 */
using NModbus;

namespace LuaTestsEngine.Models.ModBus;

/// <summary>
/// Представляет собой обертку клиента ModBus
/// </summary>
public class ModBusClient : IDisposable
{
    private readonly IModbusMaster _master;

    public ModBusClient(IModbusMaster master)
    {
        _master = master;
    }

    public float ReadFloat(byte slaveID, ushort address)
    {
        // Reads two registers: res[0] is the low word and res[1] the high word, so they go to
        // GetSingle in high, low order.
        var res = _master.ReadHoldingRegisters(slaveID, address, 2);
        return NModbus.Utility.ModbusUtility.GetSingle(res[1], res[0]);
    }
    public uint ReadUInt32(byte slaveID, ushort address)
    {
        var res = _master.ReadHoldingRegisters(slaveID, address, 2);
        return NModbus.Utility.ModbusUtility.GetUInt32(res[1], res[0]);
    }
    public ushort ReadUInt16(byte slaveID, ushort address) => _master.ReadHoldingRegisters(slaveID, address, 1)[0];
    public bool ReadCoil(byte slaveID, ushort address) => _master.ReadCoils(slaveID, address, 1)[0];

    public void WriteFloat(byte slaveID, ushort address, float value)
    {
        ushort[] arr = new ushort[2];
        // On a little-endian host, BlockCopy puts the low 16 bits in arr[0], which matches the
        // word order the read methods expect.
        Buffer.BlockCopy(BitConverter.GetBytes(value), 0, arr, 0, 4);
        _master.WriteMultipleRegisters(slaveID, address, arr);
    }
    public void WriteUInt32(byte slaveID, ushort address, uint value)
    {
        ushort[] arr = new ushort[2];
        Buffer.BlockCopy(BitConverter.GetBytes(value), 0, arr, 0, 4);
        _master.WriteMultipleRegisters(slaveID, address, arr);
    }
    public void WriteUInt16(byte slaveID, ushort address, ushort value) => _master.WriteMultipleRegisters(slaveID, address, [value]);
    public void WriteCoil(byte slaveID, ushort address, bool value) => _master.WriteSingleCoil(slaveID, address, value);


    public void Dispose()
    {
        _master?.Dispose();
    }
}
