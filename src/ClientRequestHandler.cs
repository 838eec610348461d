/*
 * Handles client requests for a WASM device service. It opens, closes and lists serial ports, and
 * watches the open port on a background thread. It compiles uploaded source into a .wasm file with
 * a configured shell command, forwards requests and terminal input to the device, and pages
 * through a function-name list loaded from a config file. Replies go back through the service's
 * DataBackEvent, packed as UIResponse messages. The port monitor and the close and open handlers
 * share _connect and the _isMonitoringCom flag. Init must run before function-list queries, or the
 * list is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BRIVONOR.Toolchain.Extension.Services.Wasm.Data;
using log4net;
using System.Threading;
using BRIVONOR.Toolchain.IO;
using BRIVONOR.Toolchain.IO.SerialPort;
using System.Diagnostics;

namespace BRIVONOR.Toolchain.Extension.Services.Wasm
{
    public class ClientRequestHandler
    {
        /// <summary>
        /// Placeholders in the configured compile command; each is replaced by the quoted source or
        /// output path, and a command with neither placeholder is rejected as unusable.
        /// </summary>
        private const string _WASM_IN_FLAG = "%in";
        private const string _WASM_OUT_FLAG = "%out";

        /// <summary>
        /// Receives every reply to the client, both direct answers and unsolicited port-status
        /// notices from the monitor thread.
        /// </summary>
        private CommPlugin.Service _service = null;
        /// <summary>
        /// Single serial connection shared by the monitor thread and all request methods; Open
        /// returning 0 means success throughout this class.
        /// </summary>
        private Connecter _connect= null;
        static readonly ILog _logger = LogManager.GetLogger(typeof(ClientRequestHandler));
        /// <summary>
        /// Loop flag for the port-monitor thread; clearing it makes the running loop exit after its
        /// current one-second sleep.
        /// </summary>
        private bool _isMonitoringCom;
        private Thread _threadMonitorCom;
        /// <summary>
        /// Function names read by LoadFuncList in file order, with Index numbered from 0; searched
        /// and paged by GetFunctionListForClient.
        /// </summary>
        List<FunctionIndex> _kernelFunList = new List<FunctionIndex>();
        public ClientRequestHandler(CommPlugin.Service service, Connecter connect)
        {
            _service = service;
            _connect = connect;
            
        }
        
        /// <summary>
        /// Each call appends the file's lines to _kernelFunList again rather than replacing them,
        /// so calling it twice yields duplicate entries.
        /// </summary>
        public void Init()
        {
            string funFileName = ConfigTool.GetInstance().FunctionFileName;

            LoadFuncList(funFileName);
        }        

        /// <summary>
        /// Polls once a second while _isMonitoringCom is true, switching between a connected state
        /// and a lost state. When the open port name vanishes from the system port list, it closes
        /// the connection and pushes a DISCONNECTED status. Once the port reappears and reopens, it
        /// pushes RECONNECTED.
        /// </summary>
        private void ComStatusDoThread(object obj)
        {
            // Local to this thread, so every new monitor starts by assuming the port is present.
            bool isPortLost = false;
            while (_isMonitoringCom)
            {
                System.Threading.Thread.Sleep(1000);
                {
                    if (_connect != null)
                    {
                        try
                        {
                            
                            // Connected state: each tick calls DeviceConnect, then checks whether
                            // the open port name is still listed by the system.
                            if (false==isPortLost)
                            {
                                
                                string connectPort = _connect.GetOpenParam();
                                _connect.DeviceConnect();

                                List<string> commList = SerialPortUtil.GetPortNames();
                                if (commList.Contains(connectPort) == false)
                                {
                                    // Set before closing, so later ticks only try to reopen and
                                    // the DISCONNECTED notice is sent once per loss.
                                    isPortLost = true;
                                    _connect.Close();

                                    byte[] data=null;
                                    // The status is packed with the port name and pushed
                                    // unsolicited using the service id, not tied to any client
                                    // request.
                                    WasmMessageUtil.PackComPortStatusR(connectPort, (int)ComPortStatusType.DISCONNECTED, out data);
                                    if (data != null)
                                        _service.DataBackEvent(this, CommPlugin.UIMessageUtil.PackResponse(_service.ServiceId,
                                            (ushort)MessageType.ComPortStatus, CommPlugin.UIMessageUtil.RES_OK, true, data));
                                    _logger.Error("COM disconnected!");

                                }
                            }
                            else
                            {                              

                                // Lost state: nothing happens until the same port name shows up
                                // again in the system list.
                                string connectPort = _connect.GetOpenParam();

                                if (SerialPortUtil.GetPortNames().Contains(connectPort))
                                {

                                    // A failed reopen leaves isPortLost true, so the next tick
                                    // tries again.
                                    bool rlt = _connect.Open(connectPort, Toolchain.IO.Models.ConnectType.TYPE_SERIALPORT) == 0;
                                  
                                    Console.WriteLine("get do result" + rlt);
                                    
                                    if (rlt)
                                    {
                                        isPortLost = false;

                              
                                        byte[] data=null;
                                        WasmMessageUtil.PackComPortStatusR(connectPort, (int)ComPortStatusType.RECONNECTED,out data);
                                        if (data != null)
                                            _service.DataBackEvent(this, CommPlugin.UIMessageUtil.PackResponse(_service.ServiceId,
                                                (ushort)MessageType.ComPortStatus, CommPlugin.UIMessageUtil.RES_OK, true, data));
                                        _logger.Error("COM reconnected!");
                                    }
                                }

                            }
                        }

                        catch (Exception e)
                        {
                            // Any exception is only logged; the loop keeps polling in whichever
                            // state it was in.
                            _logger.Error("Check COM status failed.", e);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Opens the requested port, answers the client, and on success replaces any running
        /// monitor thread with a new one. A failed open answers OPERATION_FAILED and leaves the
        /// monitor untouched. Exceptions such as a bad payload are logged, and no reply is sent for
        /// them.
        /// </summary>
        public void OpenPortForClient(CommPlugin.Data.UIRequest request)
        {
            try
            {
                bool succ = false;
                OpenComPortS portS = CommPlugin.DataUtil.ProtoBufDeserialize<OpenComPortS>(request.Data);
                succ = _connect.Open(portS.portName, Toolchain.IO.Models.ConnectType.TYPE_SERIALPORT) == 0;
                CommPlugin.Data.UIResponse respond;
                if (succ == false)
                    respond = CommPlugin.UIMessageUtil.PackResponse(request, succ,
                     CommPlugin.UIMessageUtil.PackErrorMessage(CommPlugin.ErrorNumber.OPERATION_FAILED, ""));
                else
                {
                   
                    respond = CommPlugin.UIMessageUtil.PackResponse(request, succ);
                }
                    
                // The reply goes out before the monitor restarts, so the client is not kept
                // waiting through the 1.5 s pause below.
                _service.DataBackEvent(this, respond);
                if (succ)
                {
                    this._isMonitoringCom = false;
                    // 1500 ms is longer than the loop's 1000 ms sleep, so the old thread has time
                    // to see the cleared flag. Join then blocks until it exits, so two monitors do
                    // not poll at once.
                    System.Threading.Thread.Sleep(1500);
                    this._threadMonitorCom?.Join();
                    this._isMonitoringCom = true;
                    this._threadMonitorCom = new System.Threading.Thread(ComStatusDoThread);
                    this._threadMonitorCom.Start();
                }
            }
            catch (Exception e)
            {
                _logger.Error("Open com port failed. ", e);
            }
        }
        /// <summary>
        /// Closes the connection only if the requested name matches the port currently open;
        /// otherwise it answers NOT_INITIALIZED with "Port not opened".
        /// </summary>
        public void ClosePortForClient(CommPlugin.Data.UIRequest request)
        {
            try
            {
                OpenComPortS portS = CommPlugin.DataUtil.ProtoBufDeserialize<OpenComPortS>(request.Data);

                string connectPort = _connect.GetOpenParam();
                if (portS.portName == connectPort)
                {
                    _connect.Close();
                    _service.DataBackEvent(this, CommPlugin.UIMessageUtil.PackResponse(request, true));
                }
                else
                {
                    _service.DataBackEvent(this, CommPlugin.UIMessageUtil.PackResponse(request, false,
                        CommPlugin.UIMessageUtil.PackErrorMessage(CommPlugin.ErrorNumber.NOT_INITIALIZED, "Port not opened")));
                }
             
            }
            catch (Exception e)
            {
                _logger.Error("Close com port failed. ", e);
            }
            // Runs after success, a name mismatch or an exception alike, so the monitor loop
            // always stops after a close request.
            _isMonitoringCom = false;
        }

        public void GetComportListForClient(CommPlugin.Data.UIRequest request)
        {
            byte[] responseData = null;
            // The reply is sent only when packing produced data; otherwise the client gets no
            // answer.
            WasmMessageUtil.PackGetComListR(SerialPortUtil.GetPortNames(), out responseData);
            if (responseData != null)
                _service.DataBackEvent(this, CommPlugin.UIMessageUtil.PackResponse(request, true, responseData));
        }

        /// <summary>
        /// Saves the uploaded source to its given path, deletes any earlier .wasm next to it, and
        /// runs the OS-specific compile command. Success means the .wasm file exists afterwards. On
        /// success the file is packed into the reply; on failure the client gets UNKNOWN with
        /// stderr or the exception text.
        /// </summary>
        public void CompileFileForClient(CommPlugin.Data.UIRequest request)
        {
            bool succeed = false;
            string errMsg = "";
            string wasmFile = "";
            try
            {
                CompileFileS comFileS = CommPlugin.DataUtil.ProtoBufDeserialize<CompileFileS>(request.Data);
                //创建文件
                using (FileStream fs = File.Create(comFileS.filePath))
                {
                    // The text is written with the platform's default encoding, overwriting an
                    // existing file at that path.
                    byte[] contentByte = System.Text.Encoding.Default.GetBytes(comFileS.fileContent);
                    fs.Write(contentByte, 0, contentByte.Length);
                    fs.Close();
                }
                //清除上次编译的wasm
                wasmFile = comFileS.filePath.Remove(comFileS.filePath.LastIndexOf(".")) + ".wasm";
                if (File.Exists(wasmFile))
                {
                    // The old output must go, because success is judged only by the file existing
                    // after the run.
                    File.Delete(wasmFile);
                }
                //构建命令
                bool isCmdAvailable = false;
                // The template comes from the Compile section of system.xml; CommandUtil.IsWindows
                // picks the Windows or Linux entry.
                string execCmd = CommPlugin.CommandUtil.IsWindows() ?
                    ConfigTool.GetInstance().WindowsCompileStr : ConfigTool.GetInstance().LinuxCompileStr;
                if (execCmd.Contains(_WASM_IN_FLAG))
                {
                    if (CommPlugin.CommandUtil.IsWindows())
                    {
                        // On Windows, double quotes are stripped from the path before it is
                        // wrapped in quotes. For example, C:\a "b".c becomes "C:\a b.c".
                        execCmd = execCmd.Replace(_WASM_IN_FLAG, '"' + comFileS.filePath.Replace("\"", "") + '"');
                    }
                    else
                    {
                        // On Linux, each ' becomes '\'' inside single quotes. For example,
                        // /tmp/a'b.c becomes '/tmp/a'\''b.c', so the shell sees one literal
                        // argument.
                        execCmd = execCmd.Replace(_WASM_IN_FLAG, '\'' + comFileS.filePath.Replace("'", "'\\''") + '\'');
                    }

                    isCmdAvailable = true;
                }
                if (execCmd.Contains(_WASM_OUT_FLAG))
                {
                    if (CommPlugin.CommandUtil.IsWindows())
                    {
                        execCmd = execCmd.Replace(_WASM_OUT_FLAG, '"' + wasmFile.Replace("\"", "") + '"');
                    }
                    else
                    {
                        execCmd = execCmd.Replace(_WASM_OUT_FLAG, '\'' + wasmFile.Replace("'", "'\\''") + '\'');
                    }

                    isCmdAvailable = true;
                }
                if (!isCmdAvailable)
                {
                    errMsg = "Internal error, please check you compiler env or contact developer for help";
                    succeed = false;
                }

                //执行命令并等待完成
                if (isCmdAvailable)
                {
                    string stdOutput = "";
                    string errOutput = "";
                    // The exit code is not examined; outputs are only logged, and the .wasm check
                    // below decides the result.
                    CommPlugin.CommandUtil.RunCmdAndWait(execCmd, ref stdOutput, ref errOutput);
                    _logger.Info("Run command " + execCmd + " finished");
                    _logger.Info("Standard output:" + stdOutput);
                    _logger.Info("Error output:" + errOutput);

                    //验证execCmd结果
                    if (File.Exists(wasmFile))
                    {
                        succeed = true;
                    }
                    else
                    {
                        succeed = false;
                        // When the compiler wrote nothing to stderr, the client receives an empty
                        // error message.
                        errMsg = errOutput;
                    }
                }
            }
            catch(Exception e)
            {
                // The full exception text, stack trace included, is returned to the client.
                errMsg = e.ToString();
                succeed = false;
            }

            if (succeed)
            {
                byte[] data = null;
                // If packing yields null, no reply is sent even though compilation succeeded.
                WasmMessageUtil.PackCompileFileR(wasmFile, ref data);
                if (data != null)
                    _service.DataBackEvent(this, CommPlugin.UIMessageUtil.PackResponse(request, true, data));
            }
            else
            {
                _service.DataBackEvent(this, CommPlugin.UIMessageUtil.PackResponse(request, false, CommPlugin.UIMessageUtil.PackErrorMessage(CommPlugin.ErrorNumber.UNKNOWN, errMsg)));
            }             
            
        }
        /// <summary>
        /// Serializes the entire UIRequest, not just its Data, and frames it with functionId as a
        /// one-byte header field before sending. Invalid ids, null serialization and a null
        /// connection are only logged, and no reply goes back to the client.
        /// </summary>
        public void RedirectToDevice(CommPlugin.Data.UIRequest request)
        {

            if (_connect != null)
            {
                byte[] pack = null;
                int packLength = 0;
                // The id is cast to a byte below, so values outside 0..255 would silently wrap;
                // they are rejected here instead.
                if (request.functionId <0 || request.functionId > 255)
                {
                    _logger.Error(string.Format("Invalid functionId:{0} for board, it must be in Byte range", request.functionId));
                    return;
                }

                byte[] data = CommPlugin.DataUtil.ProtoBufSerialize(request);
                if (data == null)
                {
                    _logger.Error("No request Data.");
                    return;
                }
                DeviceMessageUtil.AddHeadBody((byte)request.functionId, data, data.Length, ref pack, ref packLength);
                _connect.SendData(pack, packLength);
            }
            else
            {
                _logger.Warn("No device connected, will not redirect request.");
            }
        }
        /// <summary>
        /// Converts the client's AddScriptS into the device's AddScriptDeviceS and forwards it
        /// under the original service, function and message ids. A reply is sent here only when
        /// errMsg is non-empty. If conversion fails without setting errMsg, nothing is forwarded
        /// and no reply is sent.
        /// </summary>
        public void RedirectAddScriptSToDevice(CommPlugin.Data.UIRequest request)
        {
            string errMsg = "";
            try
            {
                AddScriptS addScriptS = CommPlugin.DataUtil.ProtoBufDeserialize<AddScriptS>(request.Data);
                AddScriptDeviceS addScriptDeviceS;
                if (WasmMessageUtil.PackAddScriptDeviceS(addScriptS, out addScriptDeviceS, out errMsg) && addScriptDeviceS != null)
                {
                    CommPlugin.Data.UIRequest deviceRequest = new CommPlugin.Data.UIRequest();
                    deviceRequest.serviceId = request.serviceId;
                    deviceRequest.functionId = request.functionId;
                    deviceRequest.messageId = request.messageId;
                    deviceRequest.Data = CommPlugin.DataUtil.ProtoBufSerialize(addScriptDeviceS);
                    // dataLength is set from the serialized bytes so it matches the new payload,
                    // not the client's original one.
                    deviceRequest.dataLength = deviceRequest.Data.Length;
                    RedirectToDevice(deviceRequest);
                }
            }
            catch (Exception e)
            {
                _logger.Error("Redirect AddScript request to device failed. ", e);
                errMsg = e.Message;
            }
            //回复客户端添加失败
            if (errMsg != "")
            {
                // Reports conversion errors or exceptions to the client as UNKNOWN.
                _service.DataBackEvent(this, CommPlugin.UIMessageUtil.PackResponse(request, false,
                    CommPlugin.UIMessageUtil.PackErrorMessage(CommPlugin.ErrorNumber.UNKNOWN, errMsg)));
            }
        }

        /// <summary>
        /// Unlike RedirectToDevice, the terminal text is sent as raw UTF-8 bytes with no header
        /// framing. It is silently dropped when there is no connection.
        /// </summary>
        public void RedirectTerminalInputToDevice(CommPlugin.Data.UIRequest request)
        {
            try
            {
                TerminalInputS terminalInputS = CommPlugin.DataUtil.ProtoBufDeserialize<TerminalInputS>(request.Data);
                if (_connect != null)
                {
                    byte[] terminalInputBytes = System.Text.Encoding.UTF8.GetBytes(terminalInputS.terminalCode);
                    _connect.SendData(terminalInputBytes, terminalInputBytes.Length);
                }
            }
            catch (Exception e)
            {
                _logger.Error("Redirect TerminalInput request to device failed. ", e);
            }
        }

        /// <summary>
        /// Filters _kernelFunList by substring, then returns one page or all matches. The reply
        /// carries the total match count, the page count and the returned entries.
        /// </summary>
        public void GetFunctionListForClient(CommPlugin.Data.UIRequest request)
        {
            GetFunctionListS getFunctionListS = CommPlugin.DataUtil.ProtoBufDeserialize<GetFunctionListS>(request.Data);

            List<FunctionIndex> filterList = new List<FunctionIndex>();

            //计算消耗时间
            Stopwatch sw = new Stopwatch();
            sw.Start();
            //过滤文本
            if (getFunctionListS.searchText == "")
            {
                // An empty search reuses the loaded list itself rather than a copy.
                filterList = _kernelFunList;
            }
            else
            {
                for (int i = 0; i < _kernelFunList.Count; i++)
                {
                    // string.Contains is an ordinal, case-sensitive match, so "Get" does not match
                    // "getValue".
                    if (_kernelFunList[i].functionName.Contains(getFunctionListS.searchText))
                    {
                        filterList.Add(_kernelFunList[i]);
                    }
                }
            }
            //所有页数
            int pageCount = (int)Math.Ceiling((double)filterList.Count / getFunctionListS.eachCount);

            //检测页码是否越界，溢出修改为最大页码
            int reqPageNum = getFunctionListS.pageNumber;
            // Out-of-range page numbers are clamped. With 23 matches and eachCount 10, pageCount
            // is 3, so a request for page 5 is served page 3.
            if(reqPageNum > pageCount)
            {
                reqPageNum = pageCount;
            }
            // Also lifts reqPageNum back to 1 when pageCount is 0 or the request asked for page 0.
            if(reqPageNum < 1)
            {
                reqPageNum = 1;
            }

            List<FunctionIndex> retList = new List<FunctionIndex>();
            //pageCount==0说明搜索为空
            if (pageCount == 0)
            {
                // No matches: an empty page is returned, but the reply is still sent.
                retList.Clear();
            }
            //请求全部
            else if (getFunctionListS.pageNumber == 0)
            {
                // Compares the unclamped pageNumber, so 0 means "return every match" even though
                // reqPageNum became 1.
                retList = filterList;
            }
            //请求某一页
            else
            {
                // Slices [(page-1)*eachCount, page*eachCount), stopping at the list end. For page
                // 3 of 23 with eachCount 10, it takes indices 20, 21 and 22.
                for (int i = (reqPageNum - 1) * getFunctionListS.eachCount; i < reqPageNum * getFunctionListS.eachCount && i<filterList.Count; i++)
                {
                    retList.Add(filterList[i]);
                }
            }
            sw.Stop();
            _logger.Info(string.Format("GetFunctionlist cost time: {0} ms", sw.Elapsed.TotalMilliseconds));
            byte[] responseData = null;
            WasmMessageUtil.PackGetFunctionListR(getFunctionListS, filterList.Count,pageCount,retList.Count, retList,
                ref responseData);
            if (responseData != null)
                _service.DataBackEvent(this, CommPlugin.UIMessageUtil.PackResponse(request, true, responseData));
        }
        
        /// <summary>
        /// Builds the path from the assembly's directory plus "/Config/" and adds one entry per
        /// line. A missing file or a read IOException is only logged, leaving the list as it was.
        /// </summary>
        private void LoadFuncList(string funFileName)
        {
            string funPath = CommPlugin.AssemblyUtil.GetAssemblyOrignalPath() + "/Config/" + funFileName;

            if (File.Exists(funPath))
            {
                try
                {
                    using (FileStream fs = new FileStream(funPath, FileMode.Open, FileAccess.Read))
                    {
                        StreamReader sr = new StreamReader(fs);
                        string str;
                        int i = 0;
                        // Peek returns -1 at end of stream, so a trailing empty line still
                        // produces an entry only if the file contains it as a line.
                        while (sr.Peek() != -1)
                        {
                            str = sr.ReadLine();
                            FunctionIndex newFun = new FunctionIndex();
                            newFun.Index = i++;
                            newFun.functionName = str;
                            _kernelFunList.Add(newFun);
                        }
                        sr.Close();
                        fs.Close();
                    }
                }
                catch (IOException e)
                {
                    _logger.Error("Read file " + funPath + " failed.", e);
                }
            }
            else
            {
                _logger.Error("File " + funPath + " not found.");
            }
        }

        
    }
}
