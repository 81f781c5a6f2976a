// Stand-in for ARSoft.Tools.Net.Dns's protocol enums (values from the DNS RFCs).
namespace ARSoft.Tools.Net.Dns
{
    /// <summary>
    /// Names fewer types than the library does; other wire codes stay unnamed numbers.
    /// </summary>
    public enum RecordType : ushort
    {
        Invalid = 0, A = 1, Ns = 2, CName = 5, Soa = 6, Ptr = 12, Mx = 15, Txt = 16, Aaaa = 28, Srv = 33,
        Naptr = 35, Opt = 41, Ds = 43, RrSig = 46, NSec = 47, DnsKey = 48, Https = 65, Any = 255
    }

    public enum RecordClass : ushort
    {
        Invalid = 0, INet = 1, Chaos = 3, Hesiod = 4, None = 254, Any = 255
    }

    public enum ReturnCode : ushort
    {
        NoError = 0, FormatError = 1, ServerFailure = 2, NxDomain = 3, NotImplemented = 4, Refused = 5
    }

    public enum EDnsOptionType : ushort
    {
        NsId = 3, ClientSubnet = 8, Expire = 9, Cookie = 10, Padding = 12
    }

    public enum OperationCode : byte
    {
        Query = 0, Status = 2, Notify = 4, Update = 5
    }
}
