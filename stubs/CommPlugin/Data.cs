// Stand-in for the host program's plug-in SDK (CommPlugin.Data), which can't be had here:
// the protobuf contracts of a request from the UI, a response to it, and an error message.
using ProtoBuf;

namespace CommPlugin.Data
{
    [ProtoContract]
    public class UIRequest
    {
        [ProtoMember(1)] public int serviceId { get; set; }
        [ProtoMember(2)] public int functionId { get; set; }
        [ProtoMember(3)] public int messageId { get; set; }
        [ProtoMember(4)] public byte[] Data { get; set; }
        [ProtoMember(5)] public int dataLength { get; set; }
    }

    [ProtoContract]
    public class UIResponse
    {
        [ProtoMember(1)] public int serviceId { get; set; }
        [ProtoMember(2)] public int functionId { get; set; }
        [ProtoMember(3)] public int messageId { get; set; }
        [ProtoMember(4)] public bool success { get; set; }
        [ProtoMember(5)] public int code { get; set; }
        [ProtoMember(6)] public byte[] Data { get; set; }
    }

    [ProtoContract]
    public class ErrorMessage
    {
        [ProtoMember(1)] public int code { get; set; }
        [ProtoMember(2)] public string message { get; set; }
    }
}
