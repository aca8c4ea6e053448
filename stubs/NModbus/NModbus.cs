// Replacement for the NModbus package, which no registry here serves: a small ModBus TCP master and
// slave network (MBAP header; function codes 1, 3, 5 and 16) with only the members that
// LuaTestsEngine calls.
using System.Net.Sockets;

namespace NModbus
{
    public interface IModbusMaster : IDisposable
    {
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
        void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);
    }

    public interface IModbusSlaveNetwork : IDisposable
    {
        IModbusSlave GetSlave(byte unitId);
    }

    public interface IModbusTcpSlaveNetwork : IModbusSlaveNetwork
    {
        void AddSlave(IModbusSlave slave);
        /// <summary>
        /// Serves until Dispose, which closes the listener and every connection it accepted.
        /// </summary>
        Task ListenAsync();
    }

    public interface IModbusSlave
    {
        byte UnitId { get; }
        ISlaveDataStore DataStore { get; }
    }

    public interface ISlaveDataStore
    {
        PointSource<ushort> HoldingRegisters { get; }
        PointSource<bool> CoilDiscretes { get; }
    }

    /// <summary>
    /// The whole address space of one table; a range past its end throws ArgumentException.
    /// </summary>
    public class PointSource<T>
    {
        private readonly T[] _points = new T[ushort.MaxValue + 1];

        public T[] ReadPoints(ushort startAddress, ushort numberOfPoints)
        {
            lock (_points)
                return _points[startAddress..(startAddress + numberOfPoints)];
        }

        public void WritePoints(ushort startAddress, T[] points)
        {
            lock (_points)
                points.CopyTo(_points, startAddress);
        }
    }

    public class ModbusFactory
    {
        public IModbusMaster CreateMaster(TcpClient client) => new TcpMaster(client);
        public IModbusTcpSlaveNetwork CreateSlaveNetwork(TcpListener listener) => new TcpSlaveNetwork(listener);
        public IModbusSlave CreateSlave(byte unitId) => new Slave(unitId);
    }

    internal class SlaveDataStore : ISlaveDataStore
    {
        public PointSource<ushort> HoldingRegisters { get; } = new();
        public PointSource<bool> CoilDiscretes { get; } = new();
    }

    internal record Slave(byte UnitId) : IModbusSlave
    {
        public ISlaveDataStore DataStore { get; } = new SlaveDataStore();
    }

    /// <summary>
    /// One ADU: transaction id, protocol id 0, length of what follows, unit id, then the PDU
    /// (function code and data), every word big-endian.
    /// </summary>
    internal static class Mbap
    {
        public static byte[] Words(params ushort[] values) => [.. values.SelectMany(v => new[] { (byte)(v >> 8), (byte)v })];
        public static ushort Word(byte[] bytes, int offset) => (ushort)(bytes[offset] << 8 | bytes[offset + 1]);

        public static void Write(Stream stream, ushort transactionId, byte unitId, byte[] pdu)
            => stream.Write([.. Words(transactionId, 0, (ushort)(pdu.Length + 1)), unitId, .. pdu]);

        /// <summary>
        /// Null when the peer closed the connection before a new ADU.
        /// </summary>
        public static (ushort TransactionId, byte UnitId, byte[] Pdu)? Read(Stream stream)
        {
            var header = new byte[7];
            if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length)
                return null;
            var pdu = new byte[Word(header, 4) - 1];
            stream.ReadExactly(pdu);
            return (Word(header, 0), header[6], pdu);
        }
    }

    internal class TcpMaster : IModbusMaster
    {
        private readonly TcpClient _client;
        private ushort _transactionId;

        public TcpMaster(TcpClient client)
        {
            _client = client;
        }

        /// <summary>
        /// This stub checks no limit on numberOfPoints. NModbus throws ArgumentException when the
        /// count is zero or above the function's maximum, which is 125 registers or 2000 coils.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            var data = Request(slaveAddress, 3, Mbap.Words(startAddress, numberOfPoints));
            return [.. Enumerable.Range(0, numberOfPoints).Select(i => Mbap.Word(data, 1 + 2 * i))];
        }

        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            var data = Request(slaveAddress, 1, Mbap.Words(startAddress, numberOfPoints));
            return [.. Enumerable.Range(0, numberOfPoints).Select(i => (data[1 + i / 8] >> i % 8 & 1) == 1)];
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
            => Request(slaveAddress, 16, [.. Mbap.Words(startAddress, (ushort)data.Length), (byte)(data.Length * 2), .. Mbap.Words(data)]);

        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value)
            => Request(slaveAddress, 5, Mbap.Words(coilAddress, value ? (ushort)0xFF00 : (ushort)0));

        /// <summary>
        /// Returns the reply's data after its function code; an exception reply throws.
        /// </summary>
        private byte[] Request(byte slaveAddress, byte function, byte[] data)
        {
            var stream = _client.GetStream();
            Mbap.Write(stream, ++_transactionId, slaveAddress, [function, .. data]);
            // This stub does not compare the reply's transaction id with the request's. NModbus
            // checks that they match.
            var pdu = (Mbap.Read(stream) ?? throw new IOException("The ModBus slave closed the connection")).Pdu;
            // An exception reply throws IOException with its code in the message in this stub.
            // NModbus throws SlaveException.
            if (pdu[0] == (function | 0x80))
                throw new IOException($"ModBus exception {pdu[1]} to function {function}");
            return pdu[1..];
        }

        public void Dispose() => _client.Dispose();
    }

    internal class TcpSlaveNetwork : IModbusTcpSlaveNetwork
    {
        private readonly TcpListener _listener;
        private readonly Dictionary<byte, IModbusSlave> _slaves = [];
        private readonly CancellationTokenSource _cts = new();

        public TcpSlaveNetwork(TcpListener listener)
        {
            _listener = listener;
        }

        public IModbusSlave GetSlave(byte unitId) => _slaves[unitId];
        public void AddSlave(IModbusSlave slave) => _slaves[slave.UnitId] = slave;

        public async Task ListenAsync()
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync(_cts.Token);
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using var closeOnDispose = _cts.Token.Register(client.Dispose);
            using var stream = client.GetStream();
            while (Mbap.Read(stream) is (var transactionId, var unitId, var pdu))
                Mbap.Write(stream, transactionId, unitId, Answer(unitId, pdu));
        }

        private byte[] Answer(byte unitId, byte[] pdu)
        {
            try
            {
                var store = _slaves[unitId].DataStore;
                ushort address = Mbap.Word(pdu, 1), value = Mbap.Word(pdu, 3);
                switch (pdu[0])
                {
                    case 1:
                        var coils = store.CoilDiscretes.ReadPoints(address, value);
                        var bytes = new byte[(value + 7) / 8];
                        for (var i = 0; i < value; i++)
                            if (coils[i])
                                bytes[i / 8] |= (byte)(1 << i % 8);
                        return [1, (byte)bytes.Length, .. bytes];
                    case 3:
                        return [3, (byte)(value * 2), .. Mbap.Words(store.HoldingRegisters.ReadPoints(address, value))];
                    case 5:
                        store.CoilDiscretes.WritePoints(address, [value == 0xFF00]);
                        return pdu;
                    case 16:
                        store.HoldingRegisters.WritePoints(address, [.. Enumerable.Range(0, value).Select(i => Mbap.Word(pdu, 6 + 2 * i))]);
                        return pdu[..5];
                    default:
                        return [(byte)(pdu[0] | 0x80), 1]; // illegal function
                }
            }
            catch (KeyNotFoundException)
            {
                return [(byte)(pdu[0] | 0x80), 11]; // no such unit behind this gateway
            }
            catch (ArgumentException)
            {
                return [(byte)(pdu[0] | 0x80), 2]; // illegal data address
            }
        }

        public void Dispose()
        {
            _cts.Cancel();
            _listener.Stop();
        }
    }
}

namespace NModbus.Utility
{
    public static class ModbusUtility
    {
        public static uint GetUInt32(ushort highOrderValue, ushort lowOrderValue) => (uint)highOrderValue << 16 | lowOrderValue;
        public static float GetSingle(ushort highOrderValue, ushort lowOrderValue) => BitConverter.UInt32BitsToSingle(GetUInt32(highOrderValue, lowOrderValue));
    }
}
