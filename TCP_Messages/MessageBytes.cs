using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace TCP_Messages
{
    // A message's bytes: one type byte, then the object serialized with BinaryFormatter (read back through MessageBinder).
    internal static class MessageBytes
    {
        public static byte[] ToBytes(byte type, object message)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The type byte comes first, so the receiver can choose T before deserializing.
                stream.WriteByte(type);
                new BinaryFormatter().Serialize(stream, message);
                return stream.ToArray();
            }
        }

        public static T FromBytes<T>(byte[] data)
        {
            // The type byte is skipped. An empty array throws here, because the stream length
            // would be -1.
            using (MemoryStream stream = new MemoryStream(data, 1, data.Length - 1))
                return (T)new BinaryFormatter { Binder = new MessageBinder() }.Deserialize(stream);
        }
    }
}
