// Stand-in for ARSoft.Tools.Net.Dns's messages: the header, the four sections and the wire format
// (RFC 1035 with name compression on read, RFC 6891 for EDNS).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ARSoft.Tools.Net.Dns
{
    public abstract class DnsMessageBase
    {
        public ushort TransactionID { get; set; }
        public bool IsQuery { get; set; }
        public OperationCode OperationCode { get; set; }
        public ReturnCode ReturnCode { get; set; }
        public List<DnsRecordBase> AdditionalRecords { get; } = new List<DnsRecordBase>();

        public OptRecord EDnsOptions
        {
            get => AdditionalRecords.OfType<OptRecord>().FirstOrDefault();
            set
            {
                AdditionalRecords.RemoveAll(o => o is OptRecord);
                if (value != null)
                {
                    AdditionalRecords.Add(value);
                }
            }
        }

        public bool IsEDnsEnabled
        {
            get => EDnsOptions != null;
            set
            {
                if (value && EDnsOptions == null)
                {
                    EDnsOptions = new OptRecord();
                }
                else if (!value)
                {
                    EDnsOptions = null;
                }
            }
        }
    }

    public class DnsMessage : DnsMessageBase
    {
        public DnsMessage()
        {
            IsQuery = true;
        }

        public List<DnsQuestion> Questions { get; } = new List<DnsQuestion>();
        public List<DnsRecordBase> AnswerRecords { get; } = new List<DnsRecordBase>();
        public List<DnsRecordBase> AuthorityRecords { get; } = new List<DnsRecordBase>();
        public bool IsAuthoritiveAnswer { get; set; }
        public bool IsTruncated { get; set; }
        public bool IsRecursionDesired { get; set; }
        public bool IsRecursionAllowed { get; set; }
        public bool IsAuthenticData { get; set; }
        public bool IsCheckingDisabled { get; set; }

        /// <summary>
        /// A response to this query: same id, opcode, questions and recursion flags; EDNS kept
        /// when the query used it.
        /// </summary>
        public DnsMessage CreateResponseInstance()
        {
            var response = new DnsMessage
            {
                TransactionID = TransactionID,
                IsQuery = false,
                OperationCode = OperationCode,
                IsRecursionDesired = IsRecursionDesired,
                IsRecursionAllowed = true,
                IsCheckingDisabled = IsCheckingDisabled
            };
            response.Questions.AddRange(Questions);
            if (IsEDnsEnabled)
            {
                response.EDnsOptions = new OptRecord { UdpPayloadSize = EDnsOptions.UdpPayloadSize };
            }
            return response;
        }

        public byte[] Encode()
        {
            using var stream = new MemoryStream();
            var flags = (IsQuery ? 0 : 0x8000) | ((int)OperationCode & 0xF) << 11 | (IsAuthoritiveAnswer ? 0x400 : 0) |
                        (IsTruncated ? 0x200 : 0) | (IsRecursionDesired ? 0x100 : 0) | (IsRecursionAllowed ? 0x80 : 0) |
                        (IsAuthenticData ? 0x20 : 0) | (IsCheckingDisabled ? 0x10 : 0) | ((int)ReturnCode & 0xF);
            foreach (var value in new[] { TransactionID, flags, Questions.Count, AnswerRecords.Count, AuthorityRecords.Count, AdditionalRecords.Count })
            {
                WriteUShort(stream, value);
            }
            foreach (var question in Questions)
            {
                WriteName(stream, question.Name);
                WriteUShort(stream, (int)question.RecordType);
                WriteUShort(stream, (int)question.RecordClass);
            }
            foreach (var record in AnswerRecords.Concat(AuthorityRecords).Concat(AdditionalRecords))
            {
                var data = record.EncodeData();
                WriteName(stream, record.Name);
                WriteUShort(stream, (int)record.RecordType);
                WriteUShort(stream, (int)record.RecordClass);
                WriteUShort(stream, record.TimeToLive >> 16);
                WriteUShort(stream, record.TimeToLive);
                WriteUShort(stream, data.Length);
                stream.Write(data, 0, data.Length);
            }
            return stream.ToArray();
        }

        public static DnsMessage Parse(byte[] data)
        {
            var offset = 0;
            var message = new DnsMessage { TransactionID = ReadUShort(data, ref offset) };
            var flags = ReadUShort(data, ref offset);
            message.IsQuery = (flags & 0x8000) == 0;
            message.OperationCode = (OperationCode)(flags >> 11 & 0xF);
            message.IsAuthoritiveAnswer = (flags & 0x400) != 0;
            message.IsTruncated = (flags & 0x200) != 0;
            message.IsRecursionDesired = (flags & 0x100) != 0;
            message.IsRecursionAllowed = (flags & 0x80) != 0;
            message.IsAuthenticData = (flags & 0x20) != 0;
            message.IsCheckingDisabled = (flags & 0x10) != 0;
            message.ReturnCode = (ReturnCode)(flags & 0xF);
            var counts = Enumerable.Range(0, 4).Select(i => ReadUShort(data, ref offset)).ToArray();
            for (var i = 0; i < counts[0]; i++)
            {
                var name = ReadName(data, ref offset);
                message.Questions.Add(new DnsQuestion(name, (RecordType)ReadUShort(data, ref offset), (RecordClass)ReadUShort(data, ref offset)));
            }
            foreach (var (section, count) in new[] { (message.AnswerRecords, counts[1]), (message.AuthorityRecords, counts[2]), (message.AdditionalRecords, counts[3]) })
            {
                for (var i = 0; i < count; i++)
                {
                    var name = ReadName(data, ref offset);
                    var type = (RecordType)ReadUShort(data, ref offset);
                    var recordClass = ReadUShort(data, ref offset);
                    var ttl = ReadUShort(data, ref offset) << 16 | ReadUShort(data, ref offset);
                    var length = ReadUShort(data, ref offset);
                    if (offset + length > data.Length)
                    {
                        throw new FormatException("Record data past the end of the message");
                    }
                    section.Add(DnsRecordBase.Create(name, type, recordClass, ttl, data, offset, length));
                    offset += length;
                }
            }
            // An extended return code keeps its upper bits in the OPT record's TTL.
            if (message.EDnsOptions != null)
            {
                message.ReturnCode = (ReturnCode)((int)message.ReturnCode | (message.EDnsOptions.TimeToLive >> 24 & 0xFF) << 4);
            }
            return message;
        }

        private static void WriteUShort(Stream stream, int value)
        {
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)value);
        }

        /// <summary>
        /// Writes every name in full, with no pointers to names written earlier, unlike
        /// ARSoft.Tools.Net, which compresses repeated names; a label longer than 63 bytes is cut
        /// to 63 here without an error.
        /// </summary>
        private static void WriteName(Stream stream, DomainName name)
        {
            foreach (var label in name.Labels)
            {
                var bytes = Encoding.UTF8.GetBytes(label);
                stream.WriteByte((byte)Math.Min(bytes.Length, 63));
                stream.Write(bytes, 0, Math.Min(bytes.Length, 63));
            }
            stream.WriteByte(0);
        }

        private static ushort ReadUShort(byte[] data, ref int offset)
        {
            if (offset + 2 > data.Length)
            {
                throw new FormatException("Message too short");
            }
            var value = (ushort)(data[offset] << 8 | data[offset + 1]);
            offset += 2;
            return value;
        }

        private static DomainName ReadName(byte[] data, ref int offset)
        {
            var labels = new List<string>();
            var position = offset;
            var jumps = 0;
            while (true)
            {
                if (position >= data.Length)
                {
                    throw new FormatException("Name past the end of the message");
                }
                var length = data[position];
                if ((length & 0xC0) == 0xC0)
                {
                    if (jumps++ == 0)
                    {
                        offset = position + 2;
                    }
                    if (jumps > 64 || position + 1 >= data.Length)
                    {
                        throw new FormatException("Bad name pointer");
                    }
                    position = (length & 0x3F) << 8 | data[position + 1];
                    continue;
                }
                if (length == 0)
                {
                    if (jumps == 0)
                    {
                        offset = position + 1;
                    }
                    return new DomainName(labels.ToArray());
                }
                if (position + 1 + length > data.Length)
                {
                    throw new FormatException("Label past the end of the message");
                }
                labels.Add(Encoding.UTF8.GetString(data, position + 1, length));
                position += 1 + length;
            }
        }
    }

    /// <summary>
    /// The flags and EDNS options a client puts on the query it builds.
    /// </summary>
    public class DnsQueryOptions
    {
        public bool IsRecursionDesired { get; set; } = true;
        public bool IsCheckingDisabled { get; set; }
        public OptRecord EDnsOptions { get; set; }

        public bool IsEDnsEnabled
        {
            get => EDnsOptions != null;
            set
            {
                if (value && EDnsOptions == null)
                {
                    EDnsOptions = new OptRecord();
                }
                else if (!value)
                {
                    EDnsOptions = null;
                }
            }
        }
    }
}
