/*
 * Stands in for the host and the board in the tests. Client builds a WasmService with ServiceId 3,
 * queues each response its DataBackEvent hands back, and numbers the requests it sends from 1 up;
 * Call is Send followed by Next. Pty runs socat with one end as a pty under a fixed link and the
 * other on socat's standard streams. Write feeds socat's stdin, and a background thread copies its
 * stdout byte by byte into a queue that Read takes from. Stop and Start can be repeated to take
 * the link down and bring it back.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BRIVONOR.Toolchain.Extension.Services.Wasm;
using BRIVONOR.Toolchain.Extension.Services.Wasm.Data;
using CommPlugin;
using CommPlugin.Data;
using Xunit;

namespace WasmService.Tests
{
    /// <summary>The host's part: creates the service and collects what it hands back.</summary>
    sealed class Client
    {
        public readonly BRIVONOR.Toolchain.Extension.Services.Wasm.WasmService Service = new BRIVONOR.Toolchain.Extension.Services.Wasm.WasmService();
        /// <summary>
        /// Thread-safe queue filled by DataBackEvent, which may fire on a thread other than the
        /// test's; Next waits on it with a timeout.
        /// </summary>
        private readonly BlockingCollection<UIResponse> _responses = new BlockingCollection<UIResponse>();
        private int _messageId;

        public Client()
        {
            Service.ServiceId = 3;
            Service.DataBackEvent = (sender, response) => _responses.Add(response);
        }

        public UIRequest Send<T>(MessageType type, T contract)
        {
            // A null contract sends an empty payload.
            byte[] data = contract == null ? new byte[0] : DataUtil.ProtoBufSerialize(contract);
            var request = new UIRequest { serviceId = Service.ServiceId, functionId = (int)type, messageId = ++_messageId, Data = data, dataLength = data.Length };
            Service.Request(request);
            return request;
        }

        public UIResponse Call<T>(MessageType type, T contract)
        {
            Send(type, contract);
            // Next matches on functionId only, so a still-queued response to an earlier request of
            // the same type would be taken first.
            return Next((int)type);
        }

        /// <summary>The next response for functionId, skipping others; null when none comes within the bound.</summary>
        public UIResponse Next(int functionId, int seconds = 10)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            UIResponse response;
            // The wait is recomputed from the deadline on each pass, so skipping responses doesn't
            // extend it: with 10 seconds and 4 already spent, at most 6 remain. Past the deadline
            // Math.Max gives 0 and TryTake returns false at once. Skipped responses are dropped.
            while (_responses.TryTake(out response, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
            {
                if (response.functionId == functionId)
                    return response;
            }
            return null;
        }

        public static ErrorMessage Error(UIResponse response)
        {
            return DataUtil.ProtoBufDeserialize<ErrorMessage>(response.Data);
        }
    }

    /// <summary>A pty from socat linked as /dev/ttyUSB&lt;n&gt;; its other end is this object's Write and Read.</summary>
    sealed class Pty : IDisposable
    {
        public readonly string Link;
        private Process _socat;
        private readonly BlockingCollection<byte> _received = new BlockingCollection<byte>();

        public Pty(int number)
        {
            Link = "/dev/ttyUSB" + number;
            Start();
        }

        public void Start()
        {
            // raw and echo=0 keep the pty from translating or echoing bytes, so what the service
            // writes reaches Read unchanged; STDIO joins the other end to socat's stdin and
            // stdout.
            var info = new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + Link + " STDIO") { RedirectStandardInput = true, RedirectStandardOutput = true };
            var socat = Process.Start(info);
            _socat = socat;
            // The thread reads from the process it was started for, not from the field, so after
            // Stop and Start the old thread ends with the old process's output; IsBackground keeps
            // it from holding the test run open.
            new Thread(() =>
            {
                var buffer = new byte[4096];
                int count;
                while ((count = socat.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length)) > 0)
                    for (int i = 0; i < count; i++)
                        _received.Add(buffer[i]);
            }) { IsBackground = true }.Start();
            // Start returns only once socat has created the link, or fails the test after 10
            // seconds.
            Assert.True(Poll(() => File.Exists(Link)), "socat did not link " + Link);
        }

        public void Stop()
        {
            _socat.StandardInput.Close();
            _socat.WaitForExit(5000);
        }

        public void Write(byte[] data)
        {
            _socat.StandardInput.BaseStream.Write(data, 0, data.Length);
            _socat.StandardInput.BaseStream.Flush();
        }

        /// <summary>The next count bytes the host sent; fewer when they don't come within 5 seconds.</summary>
        public byte[] Read(int count)
        {
            var data = new MemoryStream();
            byte b;
            // The 5-second timeout applies to each byte, so a slow trickle can take longer in all;
            // any 5-second gap ends the read short.
            while (data.Length < count && _received.TryTake(out b, 5000))
                data.WriteByte(b);
            return data.ToArray();
        }

        public static bool Poll(Func<bool> condition, int seconds = 10)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                // Once the deadline has passed it returns false without testing the condition
                // again.
                if (DateTime.UtcNow > deadline)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            // Skips Stop when socat has already exited, as it has after a test's own Stop.
            if (!_socat.HasExited)
                Stop();
        }
    }
}
