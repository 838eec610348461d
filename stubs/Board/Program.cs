// Stand-in for the board that runs the scripts, which can't be had here: run behind a pty by socat, it reads
// the host's bytes on stdin and writes the board's bytes on stdout, in the wire format of DeviceMessageUtil.
// It keeps the scripts added to it in memory, answers each framed request and echoes terminal input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BRIVONOR.Toolchain.Extension.Services.Wasm;
using BRIVONOR.Toolchain.Extension.Services.Wasm.Data;
using CommPlugin;
using CommPlugin.Data;

static class Program
{
    static readonly byte[] FrameHead = { 27, (byte)'[', (byte)'W', (byte)']' };
    static readonly Dictionary<string, byte[]> Scripts = new Dictionary<string, byte[]>();
    static readonly Stream Output = Console.OpenStandardOutput();

    static void Write(string marker, byte[] data)
    {
        byte[] bytes = Encoding.ASCII.GetBytes("\u001b[" + marker + "]").Concat(data).ToArray();
        Output.Write(bytes, 0, bytes.Length);
        Output.Flush();
    }

    /// <summary>Writes a function answer, then the marker that closes it with its text.</summary>
    static void Answer(UIRequest request, bool success, byte[] data, string marker, string text)
    {
        byte[] body = DataUtil.ProtoBufSerialize(UIMessageUtil.PackResponse(request, success, data)), frame = null;
        int length = 0;
        DeviceMessageUtil.AddHeadBody((byte)request.functionId, body, body.Length, ref frame, ref length);
        Write("F", DataUtil.EncodeBase64(frame.Skip(FrameHead.Length).ToArray()));
        Write(marker, Encoding.UTF8.GetBytes(text));
    }

    static void Handle(UIRequest request)
    {
        switch ((MessageType)request.functionId)
        {
            case MessageType.GetScriptsList:
                var list = new GetScriptsListR { Count = Scripts.Count };
                list.Items.AddRange(Scripts.Keys);
                Answer(request, true, DataUtil.ProtoBufSerialize(list), "I", "");
                break;
            case MessageType.AddScript:
                var add = DataUtil.ProtoBufDeserialize<AddScriptDeviceS>(request.Data);
                if (string.IsNullOrEmpty(add.scriptName))
                {
                    Answer(request, false, UIMessageUtil.PackErrorMessage(ErrorNumber.OPERATION_FAILED, "Script has no name"), "I", "");
                    break;
                }
                Scripts[add.scriptName] = add.fileData ?? new byte[0];
                Answer(request, true, null, "I", "");
                break;
            case MessageType.RunScript:
                string name = DataUtil.ProtoBufDeserialize<RunScriptS>(request.Data).scriptName ?? "";
                if (Scripts.ContainsKey(name))
                    Answer(request, true, null, "D", string.Format("Running {0} ({1} bytes)\n", name, Scripts[name].Length));
                else
                    Answer(request, false, UIMessageUtil.PackErrorMessage(ErrorNumber.OPERATION_FAILED, "No script " + name), "I", "");
                break;
        }
    }

    /// <summary>The length of the start of buffer that is terminal input: up to the next frame, or up to a
    /// frame head that has not fully come yet.</summary>
    static int TextLength(List<byte> buffer)
    {
        for (int i = 0; i < buffer.Count; i++)
        {
            int n = 0;
            while (n < FrameHead.Length && i + n < buffer.Count && buffer[i + n] == FrameHead[n])
                n++;
            if (n == FrameHead.Length || i + n == buffer.Count)
                return i;
        }
        return buffer.Count;
    }

    static void Main()
    {
        Stream input = Console.OpenStandardInput();
        var buffer = new List<byte>();
        byte[] chunk = new byte[4096];
        int count;
        while ((count = input.Read(chunk, 0, chunk.Length)) > 0)
        {
            buffer.AddRange(chunk.Take(count));
            while (true)
            {
                int text = TextLength(buffer);
                if (text > 0)
                {
                    Write("I", buffer.Take(text).ToArray());
                    buffer.RemoveRange(0, text);
                }
                // A frame: head, type byte, 3-byte length, body, 4 trailer bytes.
                if (buffer.Count < 8)
                    break;
                int bodyLength = buffer[5] << 16 | buffer[6] << 8 | buffer[7];
                if (buffer.Count < 8 + bodyLength + 4)
                    break;
                Handle(DataUtil.ProtoBufDeserialize<UIRequest>(buffer.Skip(8).Take(bodyLength).ToArray()));
                buffer.RemoveRange(0, 8 + bodyLength + 4);
            }
        }
    }
}
