// Stand-in for the host program's plug-in SDK (CommPlugin), which can't be had here:
// protobuf, hex and base64 helpers, handing on to protobuf-net and the framework.
using System;
using System.IO;
using System.Text;
using ProtoBuf;

namespace CommPlugin
{
    public static class DataUtil
    {
        public static byte[] ProtoBufSerialize<T>(T obj)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Serializer.Serialize(ms, obj);
                return ms.ToArray();
            }
        }

        public static T ProtoBufDeserialize<T>(byte[] data)
        {
            return Serializer.Deserialize<T>(new MemoryStream(data));
        }

        public static string BytesToHexString(byte[] data)
        {
            return Convert.ToHexString(data);
        }

        public static byte[] EncodeBase64(byte[] data)
        {
            return data == null ? new byte[0] : Encoding.ASCII.GetBytes(Convert.ToBase64String(data));
        }

        public static byte[] DecodeBase64(byte[] data)
        {
            try
            {
                return Convert.FromBase64String(Encoding.ASCII.GetString(data));
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
