/*
 * Hosts the Wasm extension service: it owns one serial connection and routes each UI request to a
 * handler by its function code. The constructor creates the ComConnect and calls Init, which
 * builds a ClientRequestHandler and a DeviceResponseHandler over that same connection and this
 * service. ComponentRegister later stores the app context and sets the component name and version.
 * Request casts the message to a UIRequest and switches on functionId as a MessageType, and codes
 * without a case get an error reply through DataBackEvent.
 */
using BRIVONOR.Toolchain.IO;
using BRIVONOR.Toolchain.Data;
using MessageType = BRIVONOR.Toolchain.Extension.Services.Wasm.Data.MessageType;
using BRIVONOR.Toolchain.Extension.Services.Wasm.Data;

using CommPlugin;
using log4net;

namespace BRIVONOR.Toolchain.Extension.Services.Wasm
{
	public class WasmService : Service, IComponentConfig
	{
        private static readonly ILog _logger = LogManager.GetLogger(typeof(WasmService));
        /// <summary>
        /// Readonly and created once in the constructor, so handlers built by any later Init call
        /// share the same connection.
        /// </summary>
        private readonly Connecter _connect;
		private ClientRequestHandler _clientRequestHandler;
		private DeviceResponseHandler _deviceResponseHandler;
        private IAppContext _appContext;
		public WasmService()
		{
            _connect = new BRIVONOR.Toolchain.IO.SerialPort.ComConnect();
            Init();
        }

        /// <summary>
        /// Both stay null until ComponentRegister runs.
        /// </summary>
        public string ComponentName { get; private set; }
        public string ComponentVersion { get; private set; }

        public void ComponentRegister(IAppContext context, out Service component)
        {
			_appContext = context;

			ComponentName = "WasmService";
			ComponentVersion = AssemblyUtil.GetCurrentVersion();
            component = this;
        }

		/// <summary>
		/// The constructor already calls this once. Calling it again replaces both handlers with
		/// new ones over the same connection.
		/// </summary>
		public void Init()
		{
			_clientRequestHandler = new ClientRequestHandler(this, _connect);
			_clientRequestHandler.Init();
			_deviceResponseHandler = new DeviceResponseHandler(this, _connect);
			_deviceResponseHandler.Init();
		}

        public override void Request(object msg)
        {
            // A message of any other type throws InvalidCastException here.
            CommPlugin.Data.UIRequest uiRequest = (CommPlugin.Data.UIRequest)msg;
            _logger.Debug(string.Format("Received Request {0}", uiRequest.functionId));
            switch ((MessageType)uiRequest.functionId)
            {
                case MessageType.OpenComPort:
                    {
                        _clientRequestHandler.OpenPortForClient(uiRequest);
                        break;
                    }
                case MessageType.CloseComPort:
                    {
                        _clientRequestHandler.ClosePortForClient(uiRequest);
                        break;
                    }
                case MessageType.GetComList:
                    {
                        _clientRequestHandler.GetComportListForClient(uiRequest);
                        break;
                    }
                case MessageType.GetFunctionList:
                    {
                        _clientRequestHandler.GetFunctionListForClient(uiRequest);
                        break;
                    }
                case MessageType.CompileFile:
                    {
                        _clientRequestHandler.CompileFileForClient(uiRequest);
                        break;
                    }
                // GetScriptsList and RunScript share the generic RedirectToDevice path, while
                // AddScript and TerminalInput each have their own method.
                case MessageType.GetScriptsList:
                    {
                        _clientRequestHandler.RedirectToDevice(uiRequest);
                        break;
                    }
                case MessageType.AddScript:
                    {
                        _clientRequestHandler.RedirectAddScriptSToDevice(uiRequest);
                        break;
                    }
                case MessageType.RunScript:
                    {
                        _clientRequestHandler.RedirectToDevice(uiRequest);
                        break;
                    }
                case MessageType.TerminalInput:
                    {
                        _clientRequestHandler.RedirectTerminalInputToDevice(uiRequest);
                        break;
                    }
                default:
                    {

                        // Replies with error code -11 and the rejected code, then logs it. This
                        // covers DebugInfoData, NormalInfoData, ComPortStatus and any number
                        // outside MessageType.
                        string errorLog = string.Format("Not supported functionId {0}", uiRequest.functionId);
                        DataBackEvent(this, UIMessageUtil.PackResponse(uiRequest, false,
                            UIMessageUtil.PackErrorMessage(-11, errorLog), 0));
                        _logger.Error(errorLog);
                        break;
                    }
            }
        }
    }
}
