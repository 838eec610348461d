/*
 * Tests for WasmService's component registration and its serial-port function ids, run through the
 * Client test helper. Calls return a response whose success flag and error code are checked;
 * Client.Error reads the code and message from a failed response. Port tests open a Pty and use
 * its Link path as the port name.
 */
using BRIVONOR.Toolchain.Data;
using BRIVONOR.Toolchain.Extension.Services.Wasm.Data;
using BRIVONOR.Toolchain.IO.SerialPort;
using CommPlugin;
using Xunit;

namespace WasmService.Tests
{
    public class PortTests
    {
        /// <summary>
        /// An empty IAppContext is enough here, since the test checks only the returned component,
        /// its name and its version.
        /// </summary>
        class AppContext : IAppContext
        {
        }

        [Fact]
        public void RegisterGivesNameAndVersion()
        {
            var client = new Client();
            Service component;
            client.Service.ComponentRegister(new AppContext(), out component);

            // Registration hands back the same Service instance the client holds.
            Assert.Same(client.Service, component);
            Assert.Equal("WasmService", client.Service.ComponentName);
            // The reported version must equal the version of the assembly that contains
            // WasmService.
            Assert.Equal(typeof(BRIVONOR.Toolchain.Extension.Services.Wasm.WasmService).Assembly.GetName().Version.ToString(), client.Service.ComponentVersion);
        }

        [Fact]
        public void UnknownFunctionIdFailsWithCode11()
        {
            // An id cast from a plain number fails with code -11 in the response instead of
            // throwing.
            var response = new Client().Call<object>((MessageType)42, null);

            Assert.False(response.success);
            Assert.Equal(-11, Client.Error(response).code);
        }

        [Fact]
        public void GetComListListsLinkedPty()
        {
            using (var pty = new Pty(41))
            {
                var response = new Client().Call<object>(MessageType.GetComList, null);

                Assert.True(response.success);
                // The response data is protobuf-encoded, and Count must agree with the number of
                // items.
                var list = DataUtil.ProtoBufDeserialize<GetComListR>(response.Data);
                Assert.Contains(pty.Link, list.Items);
                Assert.Equal(list.Items.Count, list.Count);
            }
        }

        [Fact]
        public void OpenComPortOpensLinkedPtyAndFailsOnMissingPort()
        {
            using (var pty = new Pty(42))
            {
                var client = new Client();
                Assert.True(client.Call(MessageType.OpenComPort, new OpenComPortS { portName = pty.Link }).success);

                // A device path that does not exist fails with OPERATION_FAILED.
                var missing = client.Call(MessageType.OpenComPort, new OpenComPortS { portName = "/dev/ttyUSB4299" });
                Assert.False(missing.success);
                Assert.Equal(ErrorNumber.OPERATION_FAILED, Client.Error(missing).code);
            }
        }

        [Fact]
        public void CloseComPortClosesOnlyTheOpenPort()
        {
            using (var pty = new Pty(43))
            {
                var client = new Client();
                client.Call(MessageType.OpenComPort, new OpenComPortS { portName = pty.Link });

                // Closing a port name other than the one that is open fails with NOT_INITIALIZED
                // and "Port not opened".
                var other = client.Call(MessageType.CloseComPort, new CloseComPortS { portName = "/dev/ttyUSB4399" });
                Assert.False(other.success);
                Assert.Equal(ErrorNumber.NOT_INITIALIZED, Client.Error(other).code);
                Assert.Equal("Port not opened", Client.Error(other).message);

                // Because the earlier failed close left the opened port alone, closing by its own
                // name still succeeds.
                Assert.True(client.Call(MessageType.CloseComPort, new CloseComPortS { portName = pty.Link }).success);
            }
        }
    }
}
