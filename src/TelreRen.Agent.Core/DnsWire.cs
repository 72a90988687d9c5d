using System.Buffers.Binary;
using System.Text;

namespace TelreRen.Agent.Core;

/// <summary>The single question carried by a DNS message, with where the question part ends so the
/// original bytes can be sliced back out verbatim rather than re-encoded.</summary>
public sealed record DnsQuestion(string Name, int QType, int QClass, int End);

/// <summary>A parsed DNS query: enough to answer it locally and to reply on the right connection.</summary>
public sealed record DnsQuery(ushort TransactionId, ushort Flags, DnsQuestion? Question, byte[] Raw)
{
    /// <summary>True for an ordinary query. Responses and non-zero opcodes are not ours to answer.</summary>
    public bool IsStandardQuery => (Flags & 0x8000) == 0 && (Flags >> 11 & 0xF) == 0;
}

/// <summary>
/// Minimal DNS wire handling for the agent.
/// <para>
/// It does exactly what local filtering needs and no more: read a question, send back a refusal or a
/// CNAME to the filtered host, and copy address answers out of upstream replies. It does not decompress
/// names or repair truncated messages.
/// </para>
/// </summary>
public static class DnsWire
{
    public const int MaxQuery = 1232;
    public const int MaxUdpAnswer = 1232;
    const int MaxLabels = 63;
    const int MaxLabelLength = 63;
    const int MaxNameLength = 253;

    public const int TypeA = 1;
    public const int TypeCname = 5;
    public const int TypeAaaa = 28;
    public const int TypeAny = 255;
    public const int ClassIn = 1;
    public const int RcodeNoError = 0;
    public const int RcodeFormErr = 1;
    public const int RcodeServFail = 2;
    public const int RcodeNxDomain = 3;

    /// <summary>Time-to-live, in seconds, for blocking answers and for rewritten answers.</summary>
    public const int BlockTtl = 60;
    public const int RewriteTtl = 300;

    /// <returns>null when the message has the wrong size. A message without exactly one question, or
    /// with a name too malformed to normalise, comes back with no question.</returns>
    public static DnsQuery? ParseQuery(ReadOnlySpan<byte> data)
    {
        if (data.Length is < 12 or > MaxQuery)
        {
            return null;
        }
        var transactionId = BinaryPrimitives.ReadUInt16BigEndian(data);
        var flags = BinaryPrimitives.ReadUInt16BigEndian(data[2..]);
        var questions = BinaryPrimitives.ReadUInt16BigEndian(data[4..]);
        var raw = data.ToArray();
        if (questions != 1)
        {
            return new DnsQuery(transactionId, flags, null, raw);
        }
        return new DnsQuery(transactionId, flags, ParseQuestion(data, 12), raw);
    }

    static DnsQuestion? ParseQuestion(ReadOnlySpan<byte> data, int offset)
    {
        var labels = new List<string>();
        var at = offset;
        var textLength = 0;
        while (true)
        {
            if (at >= data.Length)
            {
                return null;
            }
            var length = data[at];
            if (length == 0)
            {
                at += 1;
                break;
            }
            // A compression pointer in a question is legal DNS but not handled here.
            if ((length & 0xC0) != 0 || length > MaxLabelLength)
            {
                return null;
            }
            at += 1;
            if (at + length > data.Length || labels.Count >= MaxLabels)
            {
                return null;
            }
            textLength += length + 1;
            if (textLength > MaxNameLength + 1)
            {
                return null;
            }
            var label = data.Slice(at, length);
            if (!IsAscii(label))
            {
                return null;
            }
            labels.Add(Encoding.ASCII.GetString(label).ToLowerInvariant());
            at += length;
        }
        if (at + 4 > data.Length)
        {
            return null;
        }
        var qtype = BinaryPrimitives.ReadUInt16BigEndian(data[at..]);
        var qclass = BinaryPrimitives.ReadUInt16BigEndian(data[(at + 2)..]);
        return new DnsQuestion(string.Join('.', labels), qtype, qclass, at + 4);
    }

    static bool IsAscii(ReadOnlySpan<byte> bytes)
    {
        foreach (var value in bytes)
        {
            if (value > 0x7F)
            {
                return false;
            }
        }
        return true;
    }

    static byte[] Header(ushort transactionId, ushort queryFlags, int rcode, int answers)
    {
        // Echo opcode and recursion-desired; set QR, authoritative-answer and recursion-available; leave
        // AD/TC clear. A refusal must not claim the answer it gives was validated.
        var flags = 0x8000 | (queryFlags & 0x7800) | 0x0400 | (queryFlags & 0x0100) | 0x0080 | (rcode & 0xF);
        var header = new byte[12];
        BinaryPrimitives.WriteUInt16BigEndian(header, transactionId);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)flags);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(6), (ushort)answers);
        return header;
    }

    /// <summary>A question with no answer section, carrying <paramref name="rcode"/> (NXDOMAIN unless
    /// another is given).</summary>
    public static byte[] BuildRefusal(DnsQuery query, int rcode = RcodeNxDomain)
    {
        var question = query.Question is null ? [] : query.Raw[12..query.Question.End];
        var header = Header(query.TransactionId, query.Flags, rcode, 0);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4), (ushort)(question.Length == 0 ? 0 : 1));
        var reply = new byte[header.Length + question.Length];
        header.CopyTo(reply, 0);
        question.CopyTo(reply.AsSpan(header.Length));
        return reply;
    }

    /// <summary>Answer the question with a CNAME to <paramref name="target"/> instead. The browser then
    /// asks for that name itself.</summary>
    public static byte[]? BuildCname(DnsQuery query, string target, int ttl = RewriteTtl)
    {
        if (query.Question is null)
        {
            return null;
        }
        var question = query.Raw[12..query.Question.End];
        var owner = EncodeName(query.Question.Name);
        var cname = EncodeName(target);
        var answer = new byte[owner.Length + 10 + cname.Length];
        owner.CopyTo(answer, 0);
        var at = owner.Length;
        BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(at), TypeCname);
        BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(at + 2), ClassIn);
        BinaryPrimitives.WriteUInt32BigEndian(answer.AsSpan(at + 4), (uint)ttl);
        BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(at + 8), (ushort)cname.Length);
        cname.CopyTo(answer.AsSpan(at + 10));
        var header = Header(query.TransactionId, query.Flags, RcodeNoError, 1);
        var reply = new byte[header.Length + question.Length + answer.Length];
        header.CopyTo(reply, 0);
        question.CopyTo(reply.AsSpan(header.Length));
        answer.CopyTo(reply.AsSpan(header.Length + question.Length));
        return reply;
    }

    /// <summary>A standalone query for <paramref name="name"/> of type <paramref name="qtype"/>, with
    /// recursion desired.</summary>
    public static byte[] BuildQuestion(ushort transactionId, string name, int qtype)
    {
        var encoded = EncodeName(name);
        var message = new byte[12 + encoded.Length + 4];
        BinaryPrimitives.WriteUInt16BigEndian(message, transactionId);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), 0x0100);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(4), 1);
        encoded.CopyTo(message, 12);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(12 + encoded.Length), (ushort)qtype);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(14 + encoded.Length), ClassIn);
        return message;
    }

    /// <summary>
    /// Keep the upstream's own address records alongside the CNAME. Browsers and most system resolvers
    /// chase a CNAME to its target themselves, but some do not, and "page not found" is a worse answer
    /// than an unstyled block page.
    /// </summary>
    public static byte[]? BuildCnameWithAddresses(DnsQuery query, string target, byte[] upstreamReply, int ttl = RewriteTtl)
    {
        var rewritten = BuildCname(query, target, ttl);
        if (rewritten is null || query.Question is null)
        {
            return rewritten;
        }
        var addresses = ReadAddresses(upstreamReply, query.Question.QType);
        if (addresses.Count == 0)
        {
            return rewritten;
        }
        var owner = EncodeName(target);
        var records = new List<byte>();
        foreach (var (type, ttlSeconds, rdata) in addresses)
        {
            var answer = new byte[owner.Length + 10 + rdata.Length];
            owner.CopyTo(answer, 0);
            var at = owner.Length;
            BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(at), (ushort)type);
            BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(at + 2), ClassIn);
            BinaryPrimitives.WriteUInt32BigEndian(answer.AsSpan(at + 4), Math.Min(ttlSeconds, (uint)ttl));
            BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(at + 8), (ushort)rdata.Length);
            rdata.CopyTo(answer.AsSpan(at + 10));
            records.AddRange(answer);
        }
        var reply = new byte[rewritten.Length + records.Count];
        rewritten.CopyTo(reply, 0);
        records.ToArray().CopyTo(reply, rewritten.Length);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(6), (ushort)(1 + addresses.Count));
        return reply;
    }

    static List<(int Type, uint Ttl, byte[] Rdata)> ReadAddresses(byte[] reply, int qtype)
    {
        var records = new List<(int, uint, byte[])>();
        if (reply.Length < 12 || (reply[3] & 0x0F) != 0)
        {
            return records;
        }
        var questions = BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(4));
        var answers = BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(6));
        var at = 12;
        for (var i = 0; i < questions; i++)
        {
            if (!SkipName(reply, ref at) || at + 4 > reply.Length)
            {
                return records;
            }
            at += 4;
        }
        for (var i = 0; i < answers && records.Count < 16; i++)
        {
            if (!SkipName(reply, ref at) || at + 10 > reply.Length)
            {
                return records;
            }
            var type = BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(at));
            var klass = BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(at + 2));
            var ttl = BinaryPrimitives.ReadUInt32BigEndian(reply.AsSpan(at + 4));
            var length = BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(at + 8));
            at += 10;
            if (at + length > reply.Length)
            {
                return records;
            }
            var wanted = qtype == TypeAny ? type is TypeA or TypeAaaa : type == qtype;
            var plausible = (type == TypeA && length == 4) || (type == TypeAaaa && length == 16);
            if (klass == ClassIn && wanted && plausible)
            {
                records.Add((type, ttl, reply.AsSpan(at, length).ToArray()));
            }
            at += length;
        }
        return records;
    }

    /// <summary>Walk a name in a reply without decompressing it, stopping at a fixed number of steps so
    /// a pointer loop in a malformed reply cannot spin.</summary>
    static bool SkipName(byte[] data, ref int at)
    {
        for (var hops = 0; hops < 128; hops++)
        {
            if (at >= data.Length)
            {
                return false;
            }
            var length = data[at];
            if (length == 0)
            {
                at += 1;
                return true;
            }
            if ((length & 0xC0) == 0xC0)
            {
                if (at + 2 > data.Length)
                {
                    return false;
                }
                at += 2;
                return true;
            }
            if ((length & 0xC0) != 0)
            {
                return false;
            }
            at += 1 + length;
        }
        return false;
    }

    static byte[] EncodeName(string name)
    {
        var labels = name.Split('.', StringSplitOptions.RemoveEmptyEntries);
        var bytes = new List<byte>();
        foreach (var label in labels)
        {
            var value = Encoding.ASCII.GetBytes(label);
            bytes.Add((byte)value.Length);
            bytes.AddRange(value);
        }
        bytes.Add(0);
        return bytes.ToArray();
    }

    /// <summary>A copy of <paramref name="reply"/> carrying the caller's own transaction id.</summary>
    public static byte[] RewriteTransactionId(byte[] reply, ushort transactionId)
    {
        if (reply.Length < 2)
        {
            return reply;
        }
        var rewritten = (byte[])reply.Clone();
        BinaryPrimitives.WriteUInt16BigEndian(rewritten.AsSpan(), transactionId);
        return rewritten;
    }

    /// <summary>Questions that ask for an address: A, AAAA or ANY in class IN.</summary>
    public static bool WantsAddress(DnsQuestion? question) =>
        question is not null && question.QClass == ClassIn &&
        question.QType is TypeA or TypeAaaa or TypeAny;
}
