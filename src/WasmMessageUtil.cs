/*
 * Converts between the protobuf contracts and byte arrays for the Wasm service. Pack methods fill
 * a contract from plain arguments and serialize it with protobuf-net into a MemoryStream whose
 * bytes become the output. Parse methods deserialize a request and copy its fields into ref
 * parameters. PackAddScriptDeviceS also reads the referenced wasm file from disk. Most Parse
 * methods log failures through the log4net logger before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MessageType = BRIVONOR.Toolchain.Extension.Services.Wasm.Data.MessageType;
using ProtoBuf;
using BRIVONOR.Toolchain.Extension.Services.Wasm.Data;
using log4net;

namespace BRIVONOR.Toolchain.Extension.Services.Wasm
{
    public class WasmMessageUtil
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(WasmMessageUtil));

        /// <summary>
        /// Count is taken from the input list, so it always matches the number of Items; an empty
        /// list gives Count 0 and no items.
        /// </summary>
        public static void PackGetComListR(List<string> portList, out byte[] outData)
        {
            GetComListR uiResponse = new GetComListR();
            uiResponse.Count = portList.Count;
            foreach (var portName in portList)
            {
                uiResponse.Items.Add(portName);
            }

            using (MemoryStream ms = new MemoryStream())
            {
                Serializer.Serialize(ms, uiResponse);
                outData = ms.ToArray();
            }
        }
        /// <summary>
        /// status is stored as given; ComPortStatusType names the values 0 and 1.
        /// </summary>
        public static void PackComPortStatusR(string portName,int status,out byte[] outData)
        {
            ComPortStatusR uiResponse = new ComPortStatusR();
            uiResponse.portName = portName;
            uiResponse.portStatus = status;
            using (MemoryStream ms = new MemoryStream())
            {
                Serializer.Serialize(ms, uiResponse);
                outData = ms.ToArray();
            }
        }
        /// <summary>
        /// Echoes page size, page number and search text from the request, so the reply identifies
        /// the page it answers. The totals and the list come from the caller unchanged.
        /// </summary>
        public static void PackGetFunctionListR(GetFunctionListS requestDetail, int totalCount,
            int totalPage, int backCount, List<FunctionIndex> list, ref byte[] outData)
        {
            GetFunctionListR functionListR = new GetFunctionListR();

            functionListR.pageNumber = requestDetail.pageNumber;
            functionListR.searchText = requestDetail.searchText;
            functionListR.eachCount = requestDetail.eachCount;
            functionListR.totalCount = totalCount;
            functionListR.totalPage = totalPage;
            functionListR.backCount = backCount;
            functionListR.Functions.AddRange(list);

            using (MemoryStream ms = new MemoryStream())
            {
                Serializer.Serialize(ms, functionListR);
                outData = ms.ToArray();
            }
        }

        /// <summary>
        /// Has three outcomes. An empty name or path returns false with an error. A path with no
        /// file behind it returns true with an error message and a null requestToDevice. An
        /// existing file returns true, an empty error, and a request holding the file's bytes.
        /// Callers must therefore check requestToDevice and error, not only the return value.
        /// </summary>
        public static bool PackAddScriptDeviceS(AddScriptS uiRequest, out AddScriptDeviceS requestToDevice, out string error)
        {
            bool success = false;
            AddScriptDeviceS ret = null;
            string backError = "";

            if (uiRequest.scriptName != "" && uiRequest.wasmPath != "")
            {
                if (System.IO.File.Exists(uiRequest.wasmPath))
                {
                    // The device receives the file name taken from wasmPath, not the scriptName
                    // the UI sent. Example: dir/app.wasm becomes app.wasm.
                    string fileName = Path.GetFileName(uiRequest.wasmPath);
                    byte[] fileData = File.ReadAllBytes(uiRequest.wasmPath);
                    ret = new AddScriptDeviceS() { scriptName = fileName, fileData = fileData };
                    success = true;
                }
                else
                {
                    success = true;
                    backError = "can not find the wasm file!";
                }
            }
            else
            {
                success = false;
                backError = "Invalid request from ui, wasm filename or Path is empty!";
            }
            requestToDevice = ret;
            error = backError;
            return success;
        }
        /// <summary>
        /// Returns true on success. A malformed payload is logged and the exception rethrown, so
        /// false is never returned.
        /// </summary>
        public static bool ParseAddScript(byte[] data,ref string scriptName,ref string wasmPath)
        {
            try
            {
                var parsed = Serializer.Deserialize<AddScriptS>(new MemoryStream(data));
                scriptName = parsed.scriptName;
                wasmPath = parsed.wasmPath;
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Parse addscript data failed. ", ex);
				throw ex;
			}
        }
        public static bool ParseRunScript(byte[] data, ref string scriptName)
        {
            try
            {
                var parsed = Serializer.Deserialize<RunScriptS>(new MemoryStream(data));
                scriptName = parsed.scriptName;
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Parse run script failed.",ex);
				throw ex;
			}
        }
        /// <summary>
        /// Same pattern as ParseRunScript: returns true or throws after logging.
        /// </summary>
        public static bool ParseTerminalCodeStr(byte[] data, ref string terminalStr)
        {
            try
            {
                var parsed = Serializer.Deserialize<TerminalInputS>(new MemoryStream(data));
                terminalStr = parsed.terminalCode;
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Parse terminal code error.", ex);
				throw ex;
            }
        }

        public static void PackCompileFileR(string scriptPathName,ref byte[] outData)
        {
            CompileFileR compileFileR = new CompileFileR();
            compileFileR.scriptName = scriptPathName;

            using (MemoryStream ms = new MemoryStream())
            {
                Serializer.Serialize(ms, compileFileR);
                outData = ms.ToArray();
            }
        }

        /// <summary>
        /// Unlike the other parsers, this one does not log; any deserialization exception goes
        /// straight to the caller.
        /// </summary>
        public static void ParseFunctionList(byte[] data, ref string searchText, ref int eachCount, ref int pageNumber)
        {
            try
            {
                var parsed = Serializer.Deserialize<GetFunctionListS>(new MemoryStream(data));
                searchText = parsed.searchText;
                eachCount = parsed.eachCount;
                pageNumber = parsed.pageNumber;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
