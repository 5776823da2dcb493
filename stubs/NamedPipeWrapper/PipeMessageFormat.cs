// Stand-in for the NamedPipeWrapper library (not served): the wire format shared by every client and server.
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace NamedPipeWrapper
{
    /// <summary>
    /// One message on the pipe: a 4-byte big-endian length, then the message serialized with the BinaryFormatter.
    /// The pipe is used in byte mode (message mode is not available under Mono).
    /// </summary>
    internal static class PipeMessageFormat
    {
        public static void Write<T>(Stream stream, T message)
        {
            byte[] payload;
            using (var memory = new MemoryStream())
            {
                new BinaryFormatter().Serialize(memory, message);
                payload = memory.ToArray();
            }

            var frame = new byte[4 + payload.Length];
            frame[0] = (byte)(payload.Length >> 24);
            frame[1] = (byte)(payload.Length >> 16);
            frame[2] = (byte)(payload.Length >> 8);
            frame[3] = (byte)payload.Length;
            payload.CopyTo(frame, 4);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        /// <summary>
        /// Reads the next message; false when the other end closed the pipe between messages.
        /// </summary>
        public static bool TryRead<T>(Stream stream, out T message)
        {
            message = default(T);
            var header = new byte[4];
            if (!ReadExactly(stream, header, true))
                return false;

            var length = (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
            var payload = new byte[length];
            ReadExactly(stream, payload, false);
            using (var memory = new MemoryStream(payload))
            {
                message = (T)new BinaryFormatter().Deserialize(memory);
            }
            return true;
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, bool endAllowed)
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                var read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read == 0)
                {
                    if (endAllowed && offset == 0)
                        return false;
                    throw new EndOfStreamException("The pipe closed in the middle of a message.");
                }
                offset += read;
            }
            return true;
        }
    }
}
