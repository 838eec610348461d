/*
 * Tests the WasmService functions that don't use the port, and ConfigTool. It covers
 * GetFunctionList search and paging over Config/FunctionList.txt in the build output, and
 * CompileFile turning C source into a .wasm beside it or failing with the compiler's message. It
 * also checks that calibration values get written to Config/system.xml. Each GetFunctionList call
 * goes through a fresh Client.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BRIVONOR.Toolchain.Extension.Services.Wasm;
using BRIVONOR.Toolchain.Extension.Services.Wasm.Data;
using CommPlugin;
using Xunit;

namespace WasmService.Tests
{
    public class ConfigJobTests
    {
        private static GetFunctionListR GetFunctionList(int eachCount, int pageNumber, string searchText)
        {
            var response = new Client().Call(MessageType.GetFunctionList,
                new GetFunctionListS { eachCount = eachCount, pageNumber = pageNumber, searchText = searchText });
            Assert.True(response.success);
            return DataUtil.ProtoBufDeserialize<GetFunctionListR>(response.Data);
        }

        [Fact]
        public void GetFunctionListFiltersAndPages()
        {
            // Three names contain motor; two per page gives 2 pages, and page 1 holds the first
            // two in file order, so backCount is 2.
            var list = GetFunctionList(2, 1, "motor");

            Assert.Equal(3, list.totalCount);
            Assert.Equal(2, list.totalPage);
            Assert.Equal(2, list.backCount);
            Assert.Equal(new[] { "motor_set_speed", "motor_get_speed" }, list.Functions.Select(f => f.functionName));
        }

        [Fact]
        public void GetFunctionListPageZeroGivesAllAndPagePastLastGivesLast()
        {
            // Page 0 gives every function in file order whatever eachCount is, so backCount equals
            // totalCount.
            var all = GetFunctionList(5, 0, "");
            Assert.Equal(File.ReadAllLines(AppContext.BaseDirectory + "/Config/FunctionList.txt"), all.Functions.Select(f => f.functionName));
            Assert.Equal(all.totalCount, all.backCount);

            // Page 9 of 2 is past the end, so the last page comes back instead, holding only the
            // third match.
            var past = GetFunctionList(2, 9, "motor");
            Assert.Equal(new[] { "motor_stop" }, past.Functions.Select(f => f.functionName));
        }

        [Fact]
        public void CompileFileGivesWasmOrCompilerError()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            var client = new Client();

            var compiled = client.Call(MessageType.CompileFile,
                new CompileFileS { filePath = dir + "/add.c", fileContent = "int add(int a, int b) { return a + b; }\n" });
            Assert.True(compiled.success);
            string wasm = DataUtil.ProtoBufDeserialize<CompileFileR>(compiled.Data).scriptName;
            Assert.Equal(dir + "/add.wasm", wasm);
            Assert.True(File.Exists(wasm));

            var broken = client.Call(MessageType.CompileFile,
                new CompileFileS { filePath = dir + "/broken.c", fileContent = "int add(int a, int b) { return a + b }\n" });
            Assert.False(broken.success);
            Assert.Contains("expected ';'", Client.Error(broken).message);
        }

        private static void AssertCalibrationSaved(ConfigTool config, string path)
        {
            config.SetOfflineParam(20, 11, 40);
            config.SetOnlineParam(7, 5, 30);

            // Reads the file back and compares each section's child elements by order, not by
            // name, against the values just set.
            var xml = XElement.Load(path);
            Assert.Equal(new[] { "20", "11", "40" }, xml.Element("OfflineCalibration").Elements().Select(e => e.Value));
            Assert.Equal(new[] { "7", "5", "30" }, xml.Element("OnlineCalibration").Elements().Select(e => e.Value));
        }

        [Fact]
        public void CalibrationIsWrittenToSystemXmlEvenWhenItIsMissing()
        {
            var config = ConfigTool.GetInstance();
            string path = AppContext.BaseDirectory + "/Config/system.xml";
            // Keeps the current values so the finally block can set them again after the test.
            int[] offline = { config.OffWidth, config.OffHeight, config.OffSize };
            int[] online = { config.OnlineWidth, config.OnlineHeight, config.OnlineSize };
            try
            {
                AssertCalibrationSaved(config, path);

                // With the file moved away, the save must create system.xml anew.
                File.Move(path, path + ".bak");
                // A second ConfigTool, not the one GetInstance returns, starts while the file is
                // missing; nonPublic true lets Activator call a constructor that isn't public.
                AssertCalibrationSaved((ConfigTool)Activator.CreateInstance(typeof(ConfigTool), true), path);
            }
            finally
            {
                // Moves the original file back over the one the test created, before the shared
                // instance writes the kept values again.
                if (File.Exists(path + ".bak"))
                    File.Move(path + ".bak", path, true);
                config.SetOfflineParam(offline[0], offline[1], offline[2]);
                config.SetOnlineParam(online[0], online[1], online[2]);
            }
        }
    }
}
