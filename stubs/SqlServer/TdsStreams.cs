// Stands in for SQL Server so that the Readiness report library can run here: reading the values a TDS client
// sends and writing the tokens it reads back (MS-TDS 2.2.5 data types, 2.2.7 tokens).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Reads the fields of one TDS request message
    /// </summary>
    internal sealed class TdsReader
    {
        private readonly byte[] _data;
        private int _position;

        public TdsReader(byte[] data)
        {
            _data = data;
        }

        public int Remaining => _data.Length - _position;

        public byte Byte() => _data[_position++];

        public ushort UShort() => BitConverter.ToUInt16(Take(2));

        public byte[] Rest() => Take(Remaining);

        public string Unicode(int characters) => Encoding.Unicode.GetString(Take(2 * characters));

        public void SkipAllHeaders() => Take(BitConverter.ToInt32(_data, _position));

        /// <summary>
        /// Reads a TYPE_INFO and the value that follows it, as a parameter of an RPC carries them
        /// </summary>
        public object TypedValue()
        {
            var type = Byte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6F: // DATETIMN
                    Byte();
                    var value = Take(Byte());
                    if (value.Length == 0)
                    {
                        return null;
                    }

                    return type switch
                    {
                        0x68 => value[0] != 0,
                        0x6F => TdsWriter.SqlEpoch.AddDays(BitConverter.ToInt32(value)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(value, 4) * 10 / 3.0)),
                        _ => value.Length == 4 ? BitConverter.ToInt32(value) : BitConverter.ToInt64(value),
                    };
                case 0x2A: // DATETIME2N: time in units of 10^-scale seconds, then days since 0001-01-01
                    var scale = Byte();
                    var time = Take(Byte());
                    if (time.Length == 0)
                    {
                        return null;
                    }

                    var units = 0L;
                    for (var i = time.Length - 4; i >= 0; i--)
                    {
                        units = (units << 8) | time[i];
                    }

                    return DateTime.MinValue.AddDays(time[^3] | (time[^2] << 8) | (time[^1] << 16)).AddTicks(units * (long)Math.Pow(10, 7 - scale));
                case 0xE7: // NVARCHAR
                    var maximumLength = UShort();
                    Take(5);
                    var bytes = maximumLength == 0xFFFF ? PartiallyLengthPrefixed() : VariableBytes();
                    return bytes == null ? null : Encoding.Unicode.GetString(bytes);
                default:
                    // Parameters of any other TDS type, such as FLOAT, DECIMAL or VARBINARY, are
                    // refused here with error 50000, whereas SQL Server accepts them.
                    throw new SqlStandInException(50000, $"The SQL Server stand-in does not take parameters of TDS type 0x{type:X2}");
            }
        }

        private byte[] VariableBytes()
        {
            var length = UShort();
            return length == 0xFFFF ? null : Take(length);
        }

        private byte[] PartiallyLengthPrefixed()
        {
            if (BitConverter.ToUInt64(Take(8)) == ulong.MaxValue)
            {
                return null;
            }

            var value = new MemoryStream();
            for (var chunk = BitConverter.ToInt32(Take(4)); chunk != 0; chunk = BitConverter.ToInt32(Take(4)))
            {
                value.Write(Take(chunk));
            }

            return value.ToArray();
        }

        private byte[] Take(int count)
        {
            var bytes = _data.AsSpan(_position, count).ToArray();
            _position += count;
            return bytes;
        }
    }

    /// <summary>
    /// Builds the token stream of one reply
    /// </summary>
    internal sealed class TdsWriter
    {
        public static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);
        /// <summary>
        /// Every nvarchar column is sent with this one fixed collation, whereas SQL Server sends
        /// each column's own collation.
        /// </summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly MemoryStream _buffer = new MemoryStream();

        public static byte[] BVarChar(string text) => Prefixed((byte)text.Length, Encoding.Unicode.GetBytes(text));

        public byte[] ToArray() => _buffer.ToArray();

        public void Byte(byte value) => _buffer.WriteByte(value);

        public void Bytes(params byte[] values) => _buffer.Write(values);

        public void UShort(ushort value) => Bytes(BitConverter.GetBytes(value));

        public void Int(int value) => Bytes(BitConverter.GetBytes(value));

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Byte(0xE3);
            UShort((ushort)(1 + newValue.Length + oldValue.Length + (type == 1 || type == 4 ? 0 : 2)));
            Byte(type);
            Bytes(type == 1 || type == 4 ? newValue : Prefixed((byte)newValue.Length, newValue));
            Bytes(type == 1 || type == 4 ? oldValue : Prefixed((byte)oldValue.Length, oldValue));
        }

        public void Error(int number, string message, byte errorClass = 16)
        {
            var server = BVarChar("SqlServerStandIn");
            Byte(0xAA);
            UShort((ushort)(4 + 1 + 1 + 2 + (2 * message.Length) + server.Length + 1 + 4));
            Int(number);
            Bytes(1, errorClass);
            UShort((ushort)message.Length);
            Bytes(Encoding.Unicode.GetBytes(message));
            Bytes(server);
            Byte(0);
            Int(1);
        }

        public void Done(byte token, ushort status, ushort command, long rowCount)
        {
            Byte(token);
            UShort(status);
            UShort(command);
            Bytes(BitConverter.GetBytes(rowCount));
        }

        /// <summary>
        /// Writes COLMETADATA and a ROW token for each row
        /// </summary>
        public void Result(IReadOnlyList<Column> columns, IEnumerable<object[]> rows)
        {
            Byte(0x81);
            UShort((ushort)columns.Count);
            foreach (var column in columns)
            {
                // Each column goes out with user type 0 and flags 1, marking it nullable only,
                // whereas SQL Server sends the column's real flags, such as identity, updateable
                // or not null.
                Int(0);
                UShort(1);
                switch (column.Type)
                {
                    case SqlType.Int: Bytes(0x26, 4); break;
                    case SqlType.BigInt: Bytes(0x26, 8); break;
                    case SqlType.Bit: Bytes(0x68, 1); break;
                    case SqlType.DateTime: Bytes(0x6F, 8); break;
                    case SqlType.NVarChar: Bytes(0xE7, 0xFF, 0xFF); Bytes(Collation); break;
                    default: Bytes(0xA5, 0xFF, 0xFF); break;
                }

                Bytes(BVarChar(column.Name));
            }

            foreach (var row in rows)
            {
                Byte(0xD1);
                for (var i = 0; i < columns.Count; i++)
                {
                    Value(columns[i].Type, row[i]);
                }
            }
        }

        private void Value(SqlType type, object value)
        {
            if (type == SqlType.NVarChar || type == SqlType.VarBinary)
            {
                var bytes = value == null ? null : value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                Bytes(BitConverter.GetBytes(bytes == null ? ulong.MaxValue : (ulong)bytes.Length));
                if (bytes != null && bytes.Length > 0)
                {
                    Int(bytes.Length);
                    Bytes(bytes);
                }

                if (bytes != null)
                {
                    Int(0);
                }

                return;
            }

            var data = value == null ? Array.Empty<byte>() : type switch
            {
                SqlType.Int => BitConverter.GetBytes(Convert.ToInt32(value)),
                SqlType.BigInt => BitConverter.GetBytes(Convert.ToInt64(value)),
                SqlType.Bit => new[] { Convert.ToInt64(value) != 0 ? (byte)1 : (byte)0 },
                _ => DateTimeBytes((DateTime)value),
            };
            Byte((byte)data.Length);
            Bytes(data);
        }

        private static byte[] DateTimeBytes(DateTime value)
        {
            var days = (int)(value.Date - SqlEpoch).TotalDays;
            var ticks = (uint)Math.Round(value.TimeOfDay.TotalMilliseconds * 0.3);
            var bytes = new byte[8];
            BitConverter.TryWriteBytes(bytes, days);
            BitConverter.TryWriteBytes(bytes.AsSpan(4), ticks);
            return bytes;
        }

        private static byte[] Prefixed(byte length, byte[] data)
        {
            var bytes = new byte[data.Length + 1];
            bytes[0] = length;
            data.CopyTo(bytes, 1);
            return bytes;
        }
    }
}
