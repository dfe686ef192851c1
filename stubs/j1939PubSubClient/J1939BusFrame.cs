// Stand-in for the j1939PubSubClient library (the client of a J1939 publish/subscribe bus; no registry serves it): the wire frames of the loopback bus.
using System;
using System.IO;
using System.Text;

namespace j1939PubSubClient.Common
{
    /// <summary>
    /// Frames exchanged with the loopback J1939 bus (the device simulator serves it) over TCP. Every frame is
    /// <c>[length u16 LE][kind u8][body]</c>, length counting kind and body. The first frame a client sends on a connection
    /// is a <see cref="Hello"/>: body <c>[role u8][client id UTF-8]</c>, role 'T' (publishes only), 'S' (receives only) or
    /// 'B' (both). After it, <see cref="Message"/> frames carry one J1939 message each: body
    /// <c>[PGN u32 LE][SA][DA][priority][data]</c>. The bus hands every message to each receiving connection whose client id
    /// differs from the sender's, so a client does not hear its own messages.
    /// </summary>
    public static class J1939BusFrame
    {
        public const byte Hello = 1;

        public const byte Message = 2;

        public const byte RolePublish = (byte)'T';

        public const byte RoleSubscribe = (byte)'S';

        public const byte RoleBoth = (byte)'B';

        /// <summary>
        /// PGN, source, destination and priority ahead of the data.
        /// </summary>
        private const int MessageHeaderLength = 7;

        public static byte[] EncodeHello(byte role, string clientId)
        {
            var id = Encoding.UTF8.GetBytes(clientId ?? string.Empty);
            var body = new byte[1 + id.Length];
            body[0] = role;
            Array.Copy(id, 0, body, 1, id.Length);
            return Encode(Hello, body);
        }

        public static byte[] EncodeMessage(J1939Message message)
        {
            var body = new byte[MessageHeaderLength + message.DataLength];
            Array.Copy(BitConverter.GetBytes(message.PGN), 0, body, 0, 4);
            body[4] = message.SA;
            body[5] = message.DA;
            body[6] = message.Priority;
            Array.Copy(message.Data, 0, body, MessageHeaderLength, message.DataLength);
            return Encode(Message, body);
        }

        /// <summary>
        /// Reads a hello body into its role and client id; false when the body is empty.
        /// </summary>
        public static bool TryDecodeHello(byte[] body, out byte role, out string clientId)
        {
            role = 0;
            clientId = null;
            if (body == null || body.Length < 1)
            {
                return false;
            }
            role = body[0];
            clientId = Encoding.UTF8.GetString(body, 1, body.Length - 1);
            return true;
        }

        /// <summary>
        /// Reads a message body; null when it is shorter than the message header.
        /// </summary>
        public static J1939Message DecodeMessage(byte[] body)
        {
            if (body == null || body.Length < MessageHeaderLength)
            {
                return null;
            }
            var data = new byte[body.Length - MessageHeaderLength];
            Array.Copy(body, MessageHeaderLength, data, 0, data.Length);
            return new J1939Message(BitConverter.ToUInt32(body, 0), body[4], body[5], body[6], data);
        }

        /// <summary>
        /// Takes one whole frame from the start of buffer[offset..offset+count); false while the frame is still
        /// incomplete. consumed is the frame's whole length.
        /// </summary>
        public static bool TryDecode(byte[] buffer, int offset, int count, out byte kind, out byte[] body, out int consumed)
        {
            kind = 0;
            body = null;
            consumed = 0;
            if (count < 2)
            {
                return false;
            }
            int length = BitConverter.ToUInt16(buffer, offset);
            if (count < 2 + length)
            {
                return false;
            }
            consumed = 2 + length;
            if (length == 0)
            {
                return true;
            }
            kind = buffer[offset + 2];
            body = new byte[length - 1];
            Array.Copy(buffer, offset + 3, body, 0, body.Length);
            return true;
        }

        /// <summary>
        /// Blocking read of one frame; false at the end of the stream.
        /// </summary>
        public static bool TryRead(Stream stream, out byte kind, out byte[] body)
        {
            kind = 0;
            body = null;
            var lengthBytes = new byte[2];
            if (!ReadExactly(stream, lengthBytes))
            {
                return false;
            }
            var rest = new byte[BitConverter.ToUInt16(lengthBytes, 0)];
            if (!ReadExactly(stream, rest))
            {
                return false;
            }
            if (rest.Length == 0)
            {
                return true;
            }
            kind = rest[0];
            body = new byte[rest.Length - 1];
            Array.Copy(rest, 1, body, 0, body.Length);
            return true;
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private static byte[] Encode(byte kind, byte[] body)
        {
            var frame = new byte[3 + body.Length];
            Array.Copy(BitConverter.GetBytes((ushort)(1 + body.Length)), 0, frame, 0, 2);
            frame[2] = kind;
            Array.Copy(body, 0, frame, 3, body.Length);
            return frame;
        }
    }
}
