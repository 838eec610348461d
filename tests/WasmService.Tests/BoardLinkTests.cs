/*
 * Drives WasmService through Client against a socat pty that plays the board. Each test first
 * opens the port with OpenComPort. It then either reads the frames the service writes to the pty,
 * or writes the board's marked streams back and waits for the responses they turn into. Each test
 * passes Pty its own number, so no two tests share a link. Pty's 5-second read timeout bounds how
 * long a missing frame holds up a test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BRIVONOR.Toolchain.Extension.Services.Wasm;
using BRIVONOR.Toolchain.Extension.Services.Wasm.Data;
using CommPlugin;
using CommPlugin.Data;
using Xunit;

namespace WasmService.Tests
{
    /// <summary>The service on a pty whose other end the test reads and writes as the board.</summary>
    public class BoardLinkTests
    {
        /// <summary>
        /// Fails the test unless OpenComPort on the pty's link succeeds; every later call goes
        /// through this client, whose service keeps the port open.
        /// </summary>
        private static Client Open(Pty pty)
        {
            var client = new Client();
            Assert.True(client.Call(MessageType.OpenComPort, new OpenComPortS { portName = pty.Link }).success);
            return client;
        }

        /// <summary>Reads one ESC[W] frame as the board gets it and gives the request it carries.</summary>
        private static UIRequest ReadFrame(Pty pty, MessageType type)
        {
            // A frame starts with the ESC[W] head and the function id as one byte, then a 3-byte
            // big-endian body length, the protobuf UIRequest and the four trailer bytes BRIV;
            // length bytes 0, 1, 2 give a body of 258 bytes.
            Assert.Equal(new byte[] { 27, (byte)'[', (byte)'W', (byte)']', (byte)type }, pty.Read(5));
            byte[] length = pty.Read(3);
            byte[] body = pty.Read(length[0] << 16 | length[1] << 8 | length[2]);
            Assert.Equal("BRIV", Encoding.ASCII.GetString(pty.Read(4)));
            return DataUtil.ProtoBufDeserialize<UIRequest>(body);
        }

        /// <summary>What the board writes for a function answer: the base64 of the framed responses.</summary>
        private static byte[] FunctionAnswer(params UIResponse[] responses)
        {
            var frames = responses.SelectMany(response =>
            {
                // Each response is framed the way requests are framed, minus the 4-byte ESC[W]
                // head, so the base64 after ESC[F] holds type, length, body and trailer for each
                // response in turn.
                byte[] body = DataUtil.ProtoBufSerialize(response), frame = null;
                int length = 0;
                DeviceMessageUtil.AddHeadBody((byte)response.functionId, body, body.Length, ref frame, ref length);
                return frame.Skip(4);
            }).ToArray();
            return Encoding.ASCII.GetBytes("\u001b[F]").Concat(DataUtil.EncodeBase64(frames)).ToArray();
        }

        private static byte[] Ascii(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        [Fact]
        public void GetScriptsListAndRunScriptAreFramedToTheBoard()
        {
            using (var pty = new Pty(44))
            {
                var client = Open(pty);

                // Send doesn't wait for an answer, since nothing answers as the board here; the
                // test only checks that the framed request carries the identifiers it was sent
                // with.
                var list = client.Send<object>(MessageType.GetScriptsList, null);
                var got = ReadFrame(pty, MessageType.GetScriptsList);
                Assert.Equal((list.serviceId, list.functionId, list.messageId), (got.serviceId, got.functionId, got.messageId));

                var run = client.Send(MessageType.RunScript, new RunScriptS { scriptName = "blink" });
                got = ReadFrame(pty, MessageType.RunScript);
                Assert.Equal(run.messageId, got.messageId);
                // The RunScriptS payload reaches the board byte for byte.
                Assert.Equal(run.Data, got.Data);
            }
        }

        [Fact]
        public void AddScriptSendsTheWasmFileOrFails()
        {
            using (var pty = new Pty(45))
            {
                var client = Open(pty);
                string wasm = Directory.CreateTempSubdirectory().FullName + "/blink.wasm";
                // Any content serves; the test checks only that the same bytes arrive as fileData.
                File.WriteAllBytes(wasm, new byte[] { 0, 97, 115, 109, 1, 0, 0, 0 });

                client.Send(MessageType.AddScript, new AddScriptS { scriptName = "blink", wasmPath = wasm });
                var script = DataUtil.ProtoBufDeserialize<AddScriptDeviceS>(ReadFrame(pty, MessageType.AddScript).Data);
                // The board gets the file's own name with its extension, not the scriptName from
                // the UI.
                Assert.Equal("blink.wasm", script.scriptName);
                Assert.Equal(File.ReadAllBytes(wasm), script.fileData);

                // A path that doesn't exist fails with an error message, without a frame going to
                // the port.
                var missing = client.Call(MessageType.AddScript, new AddScriptS { scriptName = "blink", wasmPath = wasm + ".gone" });
                Assert.False(missing.success);
                Assert.Equal("can not find the wasm file!", Client.Error(missing).message);

                var empty = client.Call(MessageType.AddScript, new AddScriptS { scriptName = "", wasmPath = wasm });
                Assert.False(empty.success);
                Assert.Equal("Invalid request from ui, wasm filename or Path is empty!", Client.Error(empty).message);
                // Neither failed call wrote to the port: a read of one byte comes back empty after
                // Pty's 5-second wait.
                Assert.Empty(pty.Read(1));
            }
        }

        [Fact]
        public void TerminalInputGoesRawToTheBoard()
        {
            using (var pty = new Pty(46))
            {
                var client = Open(pty);
                // 15 characters but 17 bytes, since ü and ß take two bytes each in UTF-8; the
                // board must get exactly these bytes, with no frame around them.
                byte[] text = Encoding.UTF8.GetBytes("print(\"grüße\")\n");

                client.Send(MessageType.TerminalInput, new TerminalInputS { terminalCode = "print(\"grüße\")\n" });

                Assert.Equal(text, pty.Read(text.Length));
            }
        }

        [Fact]
        public void BoardStreamsBecomeResponses()
        {
            using (var pty = new Pty(47))
            {
                var client = Open(pty);
                var answer = new UIResponse { serviceId = 3, functionId = 5, messageId = 12, success = true, Data = Ascii("ran") };
                var second = new UIResponse { serviceId = 3, functionId = 3, messageId = 13, success = true, Data = Ascii("list") };

                // Text after ESC[I] and ESC[D] comes back as NormalInfoData and DebugInfoData
                // responses; the trailing ESC[ is the first half of the next marker.
                pty.Write(Ascii("\u001b[I]hello\u001b[D]first\u001b["));
                Assert.Equal("hello", Encoding.ASCII.GetString(client.Next((int)MessageType.NormalInfoData).Data));
                Assert.Equal("first", Encoding.ASCII.GetString(client.Next((int)MessageType.DebugInfoData).Data));

                // The marker split across two writes opens the function answer.
                pty.Write(FunctionAnswer(answer, second).Skip(2).Concat(Ascii("\u001b[I]")).ToArray());
                // Both responses packed in one base64 block come back as separate responses, in
                // order and each with its own messageId; the ESC[I] written after the block closes
                // it, as the board does after each function answer.
                var got = client.Next(5);
                Assert.Equal((12, true, "ran"), (got.messageId, got.success, Encoding.ASCII.GetString(got.Data)));
                got = client.Next(3);
                Assert.Equal((13, "list"), (got.messageId, Encoding.ASCII.GetString(got.Data)));
            }
        }

        [Fact]
        public void PortMonitorReportsDisconnectAndReconnect()
        {
            using (var pty = new Pty(48))
            {
                var client = Open(pty);

                pty.Stop();
                // Stop ends socat and takes the link away; the service has up to 20 seconds to
                // report DISCONNECTED for that link name.
                var status = DataUtil.ProtoBufDeserialize<ComPortStatusR>(client.Next((int)MessageType.ComPortStatus, 20).Data);
                Assert.Equal((pty.Link, (int)ComPortStatusType.DISCONNECTED), (status.portName, status.portStatus));

                // Start has socat link the same path again, which the service must report as
                // RECONNECTED.
                pty.Start();
                status = DataUtil.ProtoBufDeserialize<ComPortStatusR>(client.Next((int)MessageType.ComPortStatus, 20).Data);
                Assert.Equal((pty.Link, (int)ComPortStatusType.RECONNECTED), (status.portName, status.portStatus));
                // Closes the port through the service before Dispose stops socat.
                client.Call(MessageType.CloseComPort, new CloseComPortS { portName = pty.Link });
            }
        }
    }
}
