// Stand-in for ARSoft.Tools.Net.Dns's records and EDNS options, with their wire format.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace ARSoft.Tools.Net.Dns
{
    public class DnsQuestion
    {
        public DnsQuestion(DomainName name, RecordType recordType, RecordClass recordClass = RecordClass.INet)
        {
            Name = name;
            RecordType = recordType;
            RecordClass = recordClass;
        }

        public DomainName Name { get; }
        public RecordType RecordType { get; }
        public RecordClass RecordClass { get; }
    }

    public abstract class DnsRecordBase
    {
        protected DnsRecordBase(DomainName name, RecordType recordType, RecordClass recordClass, int timeToLive)
        {
            Name = name;
            RecordType = recordType;
            RecordClass = recordClass;
            TimeToLive = timeToLive;
        }

        public DomainName Name { get; }
        public RecordType RecordType { get; }
        public RecordClass RecordClass { get; protected set; }
        public int TimeToLive { get; protected set; }

        internal abstract byte[] EncodeData();

        /// <summary>
        /// Decodes only A, AAAA, TXT and OPT, with A and AAAA only at their exact lengths; every
        /// other type, MX, NS and CNAME included, becomes an UnknownRecord holding the raw bytes,
        /// where the library builds its own typed record classes for them.
        /// </summary>
        internal static DnsRecordBase Create(DomainName name, RecordType type, ushort recordClass, int ttl, byte[] message, int offset, int length)
        {
            var data = new byte[length];
            Buffer.BlockCopy(message, offset, data, 0, length);
            switch (type)
            {
                case RecordType.A when length == 4:
                    return new ARecord(name, ttl, new IPAddress(data));
                case RecordType.Aaaa when length == 16:
                    return new AaaaRecord(name, ttl, new IPAddress(data));
                case RecordType.Txt:
                    return new TxtRecord(name, ttl, TxtRecord.DecodeParts(data));
                case RecordType.Opt:
                    return OptRecord.Decode(recordClass, ttl, data);
                default:
                    return new UnknownRecord(name, type, (RecordClass)recordClass, ttl, data);
            }
        }

        public override string ToString() => $"{Name} {TimeToLive} {RecordClass} {RecordType}";
    }

    public class ARecord : DnsRecordBase
    {
        public ARecord(DomainName name, int timeToLive, IPAddress address)
            : base(name, RecordType.A, RecordClass.INet, timeToLive)
        {
            Address = address;
        }

        public IPAddress Address { get; }

        internal override byte[] EncodeData() => Address.GetAddressBytes();

        public override string ToString() => $"{base.ToString()} {Address}";
    }

    public class AaaaRecord : DnsRecordBase
    {
        public AaaaRecord(DomainName name, int timeToLive, IPAddress address)
            : base(name, RecordType.Aaaa, RecordClass.INet, timeToLive)
        {
            Address = address;
        }

        public IPAddress Address { get; }

        internal override byte[] EncodeData() => Address.GetAddressBytes();

        public override string ToString() => $"{base.ToString()} {Address}";
    }

    public class TxtRecord : DnsRecordBase
    {
        public TxtRecord(DomainName name, int timeToLive, string textData)
            : this(name, timeToLive, new[] { textData ?? string.Empty })
        {
        }

        public TxtRecord(DomainName name, int timeToLive, IEnumerable<string> textParts)
            : base(name, RecordType.Txt, RecordClass.INet, timeToLive)
        {
            TextParts = textParts.ToList();
        }

        public IEnumerable<string> TextParts { get; }

        public string TextData => string.Join(string.Empty, TextParts);

        internal static IEnumerable<string> DecodeParts(byte[] data)
        {
            var parts = new List<string>();
            for (var i = 0; i < data.Length; i += data[i] + 1)
            {
                parts.Add(Encoding.UTF8.GetString(data, i + 1, Math.Min(data[i], data.Length - i - 1)));
            }
            return parts;
        }

        internal override byte[] EncodeData()
        {
            var result = new List<byte>();
            foreach (var part in TextParts)
            {
                var bytes = Encoding.UTF8.GetBytes(part);
                // A character-string holds at most 255 bytes, so longer text is cut into several.
                for (var i = 0; i == 0 || i < bytes.Length; i += 255)
                {
                    var length = Math.Min(255, bytes.Length - i);
                    result.Add((byte)length);
                    result.AddRange(bytes.Skip(i).Take(length));
                }
            }
            return result.ToArray();
        }

        public override string ToString() => $"{base.ToString()} \"{TextData}\"";
    }

    public class UnknownRecord : DnsRecordBase
    {
        public UnknownRecord(DomainName name, RecordType recordType, RecordClass recordClass, int timeToLive, byte[] recordData)
            : base(name, recordType, recordClass, timeToLive)
        {
            RecordData = recordData;
        }

        public byte[] RecordData { get; }

        internal override byte[] EncodeData() => RecordData;
    }

    /// <summary>
    /// The EDNS pseudo-record: the class holds the UDP payload size and the TTL the extended flags.
    /// </summary>
    public class OptRecord : DnsRecordBase
    {
        public OptRecord()
            : base(DomainName.Root, RecordType.Opt, (RecordClass)4096, 0)
        {
        }

        public ushort UdpPayloadSize
        {
            get => (ushort)RecordClass;
            set => RecordClass = (RecordClass)value;
        }

        public List<EDnsOptionBase> Options { get; } = new List<EDnsOptionBase>();

        internal static OptRecord Decode(ushort payloadSize, int flags, byte[] data)
        {
            var record = new OptRecord { UdpPayloadSize = payloadSize, TimeToLive = flags };
            for (var i = 0; i + 4 <= data.Length;)
            {
                var code = (ushort)(data[i] << 8 | data[i + 1]);
                var length = Math.Min(data[i + 2] << 8 | data[i + 3], data.Length - i - 4);
                // Every option becomes an UnknownOption here, while the library decodes known
                // codes such as client subnet into their own option classes.
                record.Options.Add(new UnknownOption((EDnsOptionType)code, data.Skip(i + 4).Take(length).ToArray()));
                i += 4 + length;
            }
            return record;
        }

        internal override byte[] EncodeData()
        {
            var result = new List<byte>();
            foreach (var option in Options)
            {
                var data = option.Data ?? new byte[0];
                result.Add((byte)((ushort)option.Type >> 8));
                result.Add((byte)option.Type);
                result.Add((byte)(data.Length >> 8));
                result.Add((byte)data.Length);
                result.AddRange(data);
            }
            return result.ToArray();
        }
    }

    public abstract class EDnsOptionBase
    {
        protected EDnsOptionBase(EDnsOptionType type)
        {
            Type = type;
        }

        public EDnsOptionType Type { get; }

        public abstract byte[] Data { get; }
    }

    public class UnknownOption : EDnsOptionBase
    {
        private readonly byte[] _data;

        public UnknownOption(EDnsOptionType type, byte[] data)
            : base(type)
        {
            _data = data;
        }

        public override byte[] Data => _data;
    }
}
