// Stand-in for the toolchain's host program, which can't be had here: it loads WasmService, registers it,
// turns each request line typed on stdin into a UIRequest and prints every response the service hands back.
using System;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using BRIVONOR.Toolchain.Data;
using BRIVONOR.Toolchain.Extension.Services.Wasm;
using BRIVONOR.Toolchain.Extension.Services.Wasm.Data;
using CommPlugin;
using CommPlugin.Data;

class HostContext : IAppContext
{
}

static class Program
{
    static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>The contract of src/Data/PBData.cs named after the message type and the suffix, or null.</summary>
    static Type Contract(MessageType type, string suffix)
    {
        return typeof(MessageType).Assembly.GetType(typeof(MessageType).Namespace + "." + type + suffix);
    }

    static void Print(UIResponse response)
    {
        var type = (MessageType)response.functionId;
        byte[] data = response.Data ?? new byte[0];
        Type contract = Contract(type, "R");
        string shown;
        if (!response.success)
            shown = JsonSerializer.Serialize(DataUtil.ProtoBufDeserialize<ErrorMessage>(data).message, Json);
        else if (contract != null)
            shown = JsonSerializer.Serialize(ProtoBuf.Serializer.NonGeneric.Deserialize(contract, new MemoryStream(data)), contract, Json);
        else
            shown = JsonSerializer.Serialize(Encoding.UTF8.GetString(data), Json);
        if (type == MessageType.ComPortStatus && response.success)
            shown += " " + (ComPortStatusType)DataUtil.ProtoBufDeserialize<ComPortStatusR>(data).portStatus;
        Console.WriteLine("{0} {1} {2} {3}", response.functionId, type, response.success ? "ok" : "failed", shown);
    }

    static void Main()
    {
        var service = new WasmService();
        Service component;
        service.ComponentRegister(new HostContext(), out component);
        Console.WriteLine("Registered {0} {1}", service.ComponentName, service.ComponentVersion);
        component.ServiceId = 1;
        component.DataBackEvent = (sender, response) => Print(response);

        int messageId = 0;
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] parts = line.Trim().Split(' ', 2);
            MessageType type;
            if (parts[0] == "" || !Enum.TryParse(parts[0], out type))
            {
                Console.WriteLine("Not a request: " + line);
                continue;
            }
            try
            {
                byte[] data = new byte[0];
                Type contract = Contract(type, "S");
                if (contract != null)
                {
                    var ms = new MemoryStream();
                    ProtoBuf.Serializer.NonGeneric.Serialize(ms, JsonSerializer.Deserialize(parts.Length > 1 ? parts[1] : "{}", contract));
                    data = ms.ToArray();
                }
                component.Request(new UIRequest { serviceId = component.ServiceId, functionId = (int)type, messageId = ++messageId, Data = data, dataLength = data.Length });
            }
            catch (Exception e)
            {
                Console.WriteLine("Request failed: " + e.Message);
            }
        }
        Environment.Exit(0);
    }
}
