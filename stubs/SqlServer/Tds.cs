// SQL Server stand-in (see Program.cs): TDS framing, the values RPC calls carry and the tokens of replies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    /// <summary>An error the stand-in reports to the client as a TDS ERROR token.</summary>
    public class TdsError : Exception
    {
        public TdsError(int number, string message, byte severity = 16) : base(message)
        {
            Number = number;
            Severity = severity;
        }

        public int Number { get; }
        public byte Severity { get; }
    }

    /// <summary>A value received in an RPC call; a null Type means text (sent to PostgreSQL as citext).</summary>
    public record Param(string Name, object Value, NpgsqlDbType? Type);

    /// <summary>TDS packets: messages split into packets of the negotiated size.</summary>
    public sealed class TdsStream
    {
        private readonly Stream mStream;
        private byte mPacketId;

        public TdsStream(Stream stream)
        {
            mStream = stream;
        }

        public int PacketSize { get; set; } = 4096;

        /// <summary>Returns null when the client has gone.</summary>
        public (byte Type, byte Status, byte[] Data)? Read()
        {
            var data = new MemoryStream();
            var header = new byte[8];
            byte type = 0, status = 0;
            for (bool first = true; ; first = false)
            {
                if (!Fill(header))
                {
                    return null;
                }
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Fill(body))
                {
                    return null;
                }
                if (first)
                {
                    type = header[0];
                    status = header[1];
                }
                data.Write(body);
                if ((header[1] & 1) != 0)
                {
                    return (type, status, data.ToArray());
                }
            }
        }

        public void Send(byte type, byte[] data)
        {
            int chunk = PacketSize - 8, offset = 0;
            do
            {
                int length = Math.Min(chunk, data.Length - offset);
                bool last = offset + length == data.Length;
                var packet = new byte[length + 8];
                packet[0] = type;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[5] = 51;
                packet[6] = ++mPacketId;
                Array.Copy(data, offset, packet, 8, length);
                mStream.Write(packet);
                offset += length;
            }
            while (offset < data.Length);
            mStream.Flush();
        }

        private bool Fill(byte[] buffer)
        {
            try
            {
                mStream.ReadExactly(buffer);
                return true;
            }
            catch (Exception e) when (e is EndOfStreamException || e is IOException)
            {
                return false;
            }
        }
    }

    /// <summary>Reads the little-endian fields of a client message.</summary>
    public sealed class TdsReader
    {
        private readonly byte[] mData;

        public TdsReader(byte[] data, int position = 0)
        {
            mData = data;
            Position = position;
        }

        public int Position { get; set; }
        public bool End => Position >= mData.Length;

        public byte B() => mData[Position++];
        public int U16() => B() | B() << 8;
        public int I32() => U16() | U16() << 16;
        public long I64() => (uint)I32() | (long)I32() << 32;

        public byte[] Bytes(int count)
        {
            var result = mData.AsSpan(Position, count).ToArray();
            Position += count;
            return result;
        }

        public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

        public string BVarChar() => Unicode(B());

        /// <summary>Skips ALL_HEADERS and returns the transaction descriptor it carries.</summary>
        public long Headers()
        {
            int end = Position + I32();
            long descriptor = 0;
            while (Position < end)
            {
                int next = Position + I32();
                if (U16() == 2)
                {
                    descriptor = I64();
                }
                Position = next;
            }
            return descriptor;
        }

        /// <summary>One RPC parameter: name, status, TYPE_INFO and value.</summary>
        public Param Parameter()
        {
            string name = BVarChar();
            B();
            byte type = B();
            switch (type)
            {
                case 0x26: // INTN
                {
                    int size = B(), length = B();
                    var pgType = size == 8 ? NpgsqlDbType.Bigint : size == 4 ? NpgsqlDbType.Integer : NpgsqlDbType.Smallint;
                    object value = length switch { 0 => null, 1 => (short)B(), 2 => (short)U16(), 4 => I32(), _ => I64() };
                    return new Param(name, value, pgType);
                }
                case 0x68: // BITN
                    B();
                    return new Param(name, B() == 0 ? null : B() != 0, NpgsqlDbType.Boolean);
                case 0x6D: // FLTN
                {
                    int size = B(), length = B();
                    object value = length == 0 ? null : length == 4 ? BitConverter.Int32BitsToSingle(I32()) : BitConverter.Int64BitsToDouble(I64());
                    return new Param(name, value, size == 4 ? NpgsqlDbType.Real : NpgsqlDbType.Double);
                }
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                {
                    B();
                    B();
                    int scale = B(), length = B();
                    if (length == 0)
                    {
                        return new Param(name, null, NpgsqlDbType.Numeric);
                    }
                    bool positive = B() == 1;
                    var mantissa = new BigInteger(Bytes(length - 1), isUnsigned: true);
                    // A value with more digits than .NET decimal holds (about 28, or a scale above
                    // 28) throws OverflowException here, whereas SQL Server accepts numeric
                    // parameters of up to 38 digits.
                    var value = (decimal)mantissa / (decimal)BigInteger.Pow(10, scale);
                    return new Param(name, positive ? value : -value, NpgsqlDbType.Numeric);
                }
                case 0x6E: // MONEYN
                {
                    B();
                    int length = B();
                    object value = length == 0 ? null : length == 4 ? I32() / 10000m : ((long)I32() << 32 | (uint)I32()) / 10000m;
                    return new Param(name, value, NpgsqlDbType.Numeric);
                }
                case 0x6F: // DATETIMN
                {
                    B();
                    int length = B();
                    object value = length switch
                    {
                        0 => null,
                        4 => new DateTime(1900, 1, 1).AddDays(U16()).AddMinutes(U16()),
                        _ => new DateTime(1900, 1, 1).AddDays(I32()).AddTicks((long)Math.Round((uint)I32() * (TimeSpan.TicksPerSecond / 300.0))),
                    };
                    return new Param(name, value, NpgsqlDbType.Timestamp);
                }
                case 0x28: // DATEN
                    return new Param(name, B() == 0 ? null : DateTime.MinValue.AddDays(Integer(3)), NpgsqlDbType.Date);
                case 0x29: // TIMEN
                {
                    int scale = B(), length = B();
                    return new Param(name, length == 0 ? null : new TimeSpan(Time(length, scale)), NpgsqlDbType.Time);
                }
                case 0x2A: // DATETIME2N
                case 0x2B: // DATETIMEOFFSETN
                {
                    int scale = B(), length = B();
                    if (length == 0)
                    {
                        return new Param(name, null, type == 0x2A ? NpgsqlDbType.Timestamp : NpgsqlDbType.TimestampTz);
                    }
                    int timeLength = length - (type == 0x2A ? 3 : 5);
                    var value = DateTime.MinValue.AddTicks(Time(timeLength, scale)).AddDays(Integer(3));
                    if (type == 0x2A)
                    {
                        return new Param(name, value, NpgsqlDbType.Timestamp);
                    }
                    // The offset in minutes is read and dropped, so the parameter keeps only the
                    // UTC instant, unlike SQL Server, which stores the offset as part of a
                    // datetimeoffset value.
                    U16();
                    return new Param(name, DateTime.SpecifyKind(value, DateTimeKind.Utc), NpgsqlDbType.TimestampTz);
                }
                case 0x24: // GUID
                    B();
                    return new Param(name, B() == 0 ? null : new Guid(Bytes(16)), NpgsqlDbType.Uuid);
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                case 0xA7: // BIGVARCHAR
                case 0xAF: // BIGCHAR
                {
                    int size = U16();
                    // The five collation bytes are skipped and single-byte text is always decoded
                    // as Latin-1, whereas SQL Server decodes varchar data with the code page of
                    // the collation the client sent.
                    Bytes(5);
                    var bytes = size == 0xFFFF ? Plp() : Short();
                    var encoding = type >= 0xE7 ? Encoding.Unicode : Encoding.Latin1;
                    return new Param(name, bytes == null ? null : encoding.GetString(bytes), null);
                }
                case 0xA5: // BIGVARBINARY
                case 0xAD: // BIGBINARY
                    return new Param(name, U16() == 0xFFFF ? Plp() : Short(), NpgsqlDbType.Bytea);
                case 0x63: // NTEXT
                case 0x23: // TEXT
                case 0x22: // IMAGE
                {
                    I32();
                    if (type != 0x22)
                    {
                        Bytes(5);
                    }
                    int length = I32();
                    var bytes = length == -1 ? null : Bytes(length);
                    if (type == 0x22)
                    {
                        return new Param(name, bytes, NpgsqlDbType.Bytea);
                    }
                    var encoding = type == 0x63 ? Encoding.Unicode : Encoding.Latin1;
                    return new Param(name, bytes == null ? null : encoding.GetString(bytes), null);
                }
                default:
                    // Parameter types not listed here, such as sql_variant, xml or table-valued
                    // parameters, are refused with error 8016, while SQL Server accepts them.
                    throw new TdsError(8016, $"The stand-in does not read parameter type 0x{type:X2} (parameter {name}).");
            }
        }

        private long Integer(int bytes)
        {
            long value = 0;
            for (int i = 0; i < bytes; i++)
            {
                value |= (long)B() << (8 * i);
            }
            return value;
        }

        private long Time(int bytes, int scale) => Integer(bytes) * (long)Math.Pow(10, 7 - scale);

        private byte[] Short()
        {
            int length = U16();
            return length == 0xFFFF ? null : Bytes(length);
        }

        private byte[] Plp()
        {
            if (I64() == -1)
            {
                return null;
            }
            var data = new MemoryStream();
            for (int chunk = I32(); chunk != 0; chunk = I32())
            {
                data.Write(Bytes(chunk));
            }
            return data.ToArray();
        }
    }

    /// <summary>The tokens of a server reply.</summary>
    public sealed class TdsWriter
    {
        public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;

        /// <summary>SQL_Latin1_General_CP1_CI_AS, the collation the stand-in announces for text.</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly MemoryStream mData = new MemoryStream();

        public byte[] ToArray() => mData.ToArray();

        public void B(int value) => mData.WriteByte((byte)value);
        public void U16(int value) { B(value); B(value >> 8); }
        public void I32(int value) { U16(value); U16(value >> 16); }
        public void I64(long value) { I32((int)value); I32((int)(value >> 32)); }
        public void Bytes(byte[] value) => mData.Write(value);

        public void BVarChar(string value)
        {
            B(value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            B(0xE3);
            U16(3 + newValue.Length + oldValue.Length);
            B(type);
            B(newValue.Length);
            Bytes(newValue);
            B(oldValue.Length);
            Bytes(oldValue);
        }

        /// <summary>ENVCHANGE whose values are B_VARCHAR text (database, language, packet size).</summary>
        public void EnvChange(byte type, string newValue, string oldValue)
        {
            var n = Encoding.Unicode.GetBytes(newValue);
            var o = Encoding.Unicode.GetBytes(oldValue);
            B(0xE3);
            U16(3 + n.Length + o.Length);
            B(type);
            B(newValue.Length);
            Bytes(n);
            B(oldValue.Length);
            Bytes(o);
        }

        public void LoginAck()
        {
            var name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
            B(0xAD);
            U16(1 + 4 + 1 + name.Length + 4);
            B(1);
            Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            B(name.Length / 2);
            Bytes(name);
            Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
        }

        public void Message(bool error, int number, byte severity, string text)
        {
            var message = Encoding.Unicode.GetBytes(text.Length > 4000 ? text.Substring(0, 4000) : text);
            var server = Encoding.Unicode.GetBytes("STANDIN");
            B(error ? 0xAA : 0xAB);
            U16(4 + 1 + 1 + 2 + message.Length + 1 + server.Length + 1 + 4);
            I32(number);
            // The state here and the line number below are always 1, and the procedure name is
            // empty, unlike SQL Server, which reports the real state, procedure and line within
            // the batch.
            B(1);
            B(severity);
            U16(message.Length / 2);
            Bytes(message);
            B(server.Length / 2);
            Bytes(server);
            B(0);
            I32(1);
        }

        public void Done(byte token, int status, int command, long rows)
        {
            B(token);
            U16(status);
            U16(command);
            I64(rows);
        }

        /// <summary>COLMETADATA and the rows of one result set.</summary>
        public void Rows(IReadOnlyList<Column> columns, List<object[]> rows)
        {
            B(0x81);
            U16(columns.Count);
            foreach (var column in columns)
            {
                I32(0);
                // Every column is announced with only the nullable flag set, whereas SQL Server
                // sets the nullability, identity and updatability flags from the column itself.
                U16(1);
                B(column.Type);
                switch (column.Type)
                {
                    case 0x6A:
                        // Decimal results always claim precision 38, and datetime2 and time
                        // results claim scale 7, while SQL Server reports the declared precision
                        // and scale of the column.
                        B(17);
                        B(38);
                        B(column.Scale);
                        break;
                    case 0x2A:
                    case 0x29:
                        B(7);
                        break;
                    case 0x28:
                        break;
                    case 0xE7:
                        // Text and binary columns are always announced as nvarchar(max) and
                        // varbinary(max) and sent as PLP, where SQL Server gives the declared
                        // maximum length.
                        U16(0xFFFF);
                        Bytes(Collation);
                        break;
                    case 0xA5:
                        U16(0xFFFF);
                        break;
                    default:
                        B(column.Size);
                        break;
                }
                BVarChar(column.Name);
            }
            foreach (var row in rows)
            {
                B(0xD1);
                for (int i = 0; i < columns.Count; i++)
                {
                    Value(columns[i], row[i]);
                }
            }
        }

        private void Value(Column column, object value)
        {
            if (value == null || value is DBNull)
            {
                if (column.Type == 0xE7 || column.Type == 0xA5)
                {
                    I64(-1);
                }
                else
                {
                    B(0);
                }
                return;
            }
            switch (column.Type)
            {
                case 0x26:
                    B(column.Size);
                    long integer = Convert.ToInt64(value);
                    if (column.Size == 2) U16((int)integer);
                    else if (column.Size == 4) I32((int)integer);
                    else I64(integer);
                    break;
                case 0x68:
                    B(1);
                    B((bool)value ? 1 : 0);
                    break;
                case 0x6D:
                    B(column.Size);
                    if (column.Size == 4) I32(BitConverter.SingleToInt32Bits((float)value));
                    else I64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(value)));
                    break;
                case 0x6A:
                    var number = Math.Round((decimal)value, column.Scale);
                    var bits = decimal.GetBits(number);
                    var mantissa = (uint)bits[0] | (BigInteger)(uint)bits[1] << 32 | (BigInteger)(uint)bits[2] << 64;
                    var scaled = mantissa * BigInteger.Pow(10, column.Scale - ((bits[3] >> 16) & 0xFF));
                    var bytes = new byte[16];
                    scaled.TryWriteBytes(bytes, out _, isUnsigned: true);
                    B(17);
                    B(number < 0 ? 0 : 1);
                    Bytes(bytes);
                    break;
                case 0x2A:
                    var time = (DateTime)value;
                    B(8);
                    Integer(time.TimeOfDay.Ticks, 5);
                    Integer(time.Date.Ticks / TimeSpan.TicksPerDay, 3);
                    break;
                case 0x28:
                    B(3);
                    Integer(((DateTime)value).Ticks / TimeSpan.TicksPerDay, 3);
                    break;
                case 0x29:
                    B(5);
                    Integer(((TimeSpan)value).Ticks, 5);
                    break;
                case 0x24:
                    B(16);
                    Bytes(((Guid)value).ToByteArray());
                    break;
                default:
                    var data = value as byte[] ?? Encoding.Unicode.GetBytes(value as string ?? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                    I64(data.Length);
                    if (data.Length > 0)
                    {
                        I32(data.Length);
                        Bytes(data);
                    }
                    I32(0);
                    break;
            }
        }

        private void Integer(long value, int bytes)
        {
            for (int i = 0; i < bytes; i++)
            {
                B((int)(value >> (8 * i)));
            }
        }
    }

    /// <summary>A result column: its name and the TDS type it is sent as.</summary>
    public record Column(string Name, byte Type, byte Size, byte Scale)
    {
        /// <summary>Picks the TDS type for a PostgreSQL result column from its .NET type.</summary>
        public static Column For(string name, Type type, string pgType, IEnumerable<object> values)
        {
            if (type == typeof(int)) return new Column(name, 0x26, 4, 0);
            if (type == typeof(long) || type == typeof(uint)) return new Column(name, 0x26, 8, 0);
            if (type == typeof(short)) return new Column(name, 0x26, 2, 0);
            if (type == typeof(bool)) return new Column(name, 0x68, 1, 0);
            if (type == typeof(double)) return new Column(name, 0x6D, 8, 0);
            if (type == typeof(float)) return new Column(name, 0x6D, 4, 0);
            if (type == typeof(Guid)) return new Column(name, 0x24, 16, 0);
            if (type == typeof(TimeSpan)) return new Column(name, 0x29, 5, 0);
            if (type == typeof(DateTime)) return new Column(name, pgType == "date" ? (byte)0x28 : (byte)0x2A, 8, 0);
            if (type == typeof(byte[])) return new Column(name, 0xA5, 0, 0);
            if (type == typeof(decimal))
            {
                int scale = 0;
                foreach (var value in values)
                {
                    if (value is decimal d)
                    {
                        scale = Math.Max(scale, d.Scale);
                    }
                }
                return new Column(name, 0x6A, 17, (byte)scale);
            }
            return new Column(name, 0xE7, 0, 0);
        }
    }
}
