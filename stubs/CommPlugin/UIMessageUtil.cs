// Stand-in for the host program's plug-in SDK (CommPlugin), which can't be had here:
// builds the responses and error messages that go back to the UI.
using CommPlugin.Data;

namespace CommPlugin
{
    public static class ErrorNumber
    {
        public const int OPERATION_FAILED = -1;
        public const int NOT_INITIALIZED = -2;
        public const int UNKNOWN = -3;
    }

    public static class UIMessageUtil
    {
        public const int RES_OK = 0;

        public static UIResponse PackResponse(UIRequest request, bool success, byte[] data = null, int code = RES_OK)
        {
            UIResponse response = PackResponse(request.serviceId, (ushort)request.functionId, code, success, data);
            response.messageId = request.messageId;
            return response;
        }

        public static UIResponse PackResponse(int serviceId, ushort functionId, int code, bool success, byte[] data)
        {
            return new UIResponse { serviceId = serviceId, functionId = functionId, code = code, success = success, Data = data };
        }

        public static byte[] PackErrorMessage(int code, string text)
        {
            return DataUtil.ProtoBufSerialize(new ErrorMessage { code = code, message = text });
        }
    }
}
