/*
 * Builds KWP2000 requests as a service ID followed by parameter bytes, and classifies replies:
 * negative ones start with 0x7F, positive ones echo the request's service ID with bit 0x40 set.
 * ParseVin builds on TryPositive to pull a VIN out of an identification reply.
 */
using System;
using System.Linq;
using System.Text;

namespace RemoteEnet.Core
{
    /// <summary>KWP2000 message helpers (SIDs + parsing), shared by every transport.</summary>
    public static class Kwp2000
    {
        public const byte StartDiagnosticSession = 0x10;
        public const byte EcuReset = 0x11;
        public const byte ReadDtc = 0x18;
        public const byte ReadEcuIdentification = 0x1A;
        public const byte ReadDataByLocalId = 0x21;
        public const byte ReadDataByIdentifier = 0x22;
        public const byte StartRoutineByLocalId = 0x31;
        public const byte TesterPresent = 0x3E;
        public const byte NegativeResponse = 0x7F;

        public static byte[] Req(byte sid, params byte[] data)
        {
            // Null data yields a message holding only the service ID.
            var m = new byte[1 + (data?.Length ?? 0)];
            m[0] = sid;
            if (data != null) Array.Copy(data, 0, m, 1, data.Length);
            return m;
        }

        public static byte[] StartSession(byte sub = 0x89) => Req(StartDiagnosticSession, sub);
        /// <summary>
        /// The sub-function byte is 0x01 when a reply is wanted and 0x02 otherwise.
        /// </summary>
        public static byte[] Tester(bool respond = false) => Req(TesterPresent, (byte)(respond ? 0x01 : 0x02));
        public static byte[] ReadEcuId(byte id) => Req(ReadEcuIdentification, id);
        public static byte[] ReadLocalId(byte rli) => Req(ReadDataByLocalId, rli);
        /// <summary>
        /// Identifier is sent high byte first: 0xF190 gives 22 F1 90.
        /// </summary>
        public static byte[] ReadDid(ushort did) => Req(ReadDataByIdentifier, (byte)(did >> 8), (byte)(did & 0xFF));

        public static bool IsNegative(byte[] resp, out byte nrc)
        {
            nrc = 0;
            // Layout is 7F, rejected service ID, response code; replies shorter than three bytes
            // never count as negative.
            if (resp != null && resp.Length >= 3 && resp[0] == NegativeResponse) { nrc = resp[2]; return true; }
            return false;
        }

        public static bool TryPositive(byte[] resp, byte reqSid, out byte[] payload)
        {
            payload = Array.Empty<byte>();
            // For request 0x1A the expected reply starts with 0x5A; the returned payload omits
            // that byte.
            if (resp == null || resp.Length < 1 || resp[0] != (byte)(reqSid | 0x40)) return false;
            payload = resp.Skip(1).ToArray();
            return true;
        }

        /// <summary>VIN = 17 ASCII chars after the SID and the identification option byte.</summary>
        public static string ParseVin(byte[] resp)
        {
            // payload[0] is the identification option, so 17 characters need at least 18 payload
            // bytes.
            if (!TryPositive(resp, ReadEcuIdentification, out var payload) || payload.Length < 18) return null;
            var s = Encoding.ASCII.GetString(payload, 1, 17).Trim('\0', ' ');
            // Fewer than 11 characters left after trimming nulls and spaces counts as no VIN.
            return s.Length >= 11 ? s : null;
        }
    }
}
