/*
 * Loads settings from Config/system.xml beside the assembly into one lazily created shared
 * instance. The constructor parses the XML, or falls back to an empty <System> root when the file
 * is missing. Init then copies sections into properties, using defaults for absent calibration
 * sections. SetOfflineParam and SetOnlineParam update both the XML tree and the properties, then
 * write the whole tree back to the same path.
 */
using log4net;
using System;
using System.IO;
using System.Xml.Linq;

namespace BRIVONOR.Toolchain.Extension.Services.Wasm
{
    public class ConfigTool
    {
        static readonly ILog _logger = LogManager.GetLogger(typeof(ConfigTool));
        private string _xmlPath;
        private XElement _xmlEle;

        private static ConfigTool _configTool = null;
        /// <summary>
        /// The first call constructs and runs Init; later calls return the same object. If Init
        /// throws, the exception propagates out of this call.
        /// </summary>
        public static ConfigTool GetInstance()
        {
            if (_configTool == null)
            {
                _configTool = new ConfigTool();
                _configTool.Init();
            }

            return _configTool;
        }

        static string LOGINTITLE = "Login";
        static string OFFTITLE = "OfflineCalibration";
        static string ONLINETITLE = "OnlineCalibration";
        static string COMPILE = "Compile";
        static string FUNCTIONLIST = "FunctionList";

        static string AUTOLOGIN = "autoLogin";
        static string AUTONAME = "name";
        static string AUTOPASSWORD = "password";
        static readonly string SerialPort = "SerialPort";
        /// <summary>
        /// Stays 0 when there is no SerialPort section; DeviceResponseHandler clamps the value to
        /// its 3..60 second range.
        /// </summary>
        public int FTimeoutSeconds { get; private set; }

        //离线标定
        public bool IsAutoLogin { get; set; }
        /// <summary>
        /// Read only when autoLogin is true; otherwise this and Password remain null.
        /// </summary>
        public string LoginName { get; set; }
        public string Password { get; set; }

        public int OffWidth { get; set; }
        public int OffHeight { get; set; }
        public int OffSize { get; set; }
        //在线标定
        public int OnlineWidth { get; set; }
        public int OnlineHeight { get; set; }
        public int OnlineSize { get; set; }

        //编译器参数
        public string WindowsCompileStr { get; set; }
        /// <summary>
        /// Both compile strings stay null when the Compile section is absent; each is expected to
        /// contain %in and/or %out.
        /// </summary>
        public string LinuxCompileStr { get; set; }

        //内核函数列表
        public string FunctionFileName { get; set; }

        private ConfigTool()
        {
            string exeDir = CommPlugin.AssemblyUtil.GetAssemblyOrignalPath();
            // Both the load and the later saves use this fixed path; saving creates the file if it
            // did not exist.
            _xmlPath = exeDir + "/Config/system.xml";

            if (File.Exists(_xmlPath))
            {
                _xmlEle = XElement.Load(_xmlPath);
            }
            else
            {
                _logger.Error("Not found " + _xmlPath + ", then not load it!");
                // An empty root lets the Set methods add sections and save a new file without null
                // checks on _xmlEle.
                _xmlEle = new XElement("System");
            }
        }

        /// <summary>
        /// Creates the offline section with empty width, height and size children if absent, then
        /// writes the values. Every call rewrites system.xml.
        /// </summary>
        public void SetOfflineParam(int width, int height, int size)
        {
            XElement xmlEle = _xmlEle.Element(OFFTITLE);
            if (xmlEle == null)
                _xmlEle.Add(xmlEle = new XElement(OFFTITLE, new XElement("width"), new XElement("height"), new XElement("size")));

            xmlEle.Element("width").SetValue(width);
            xmlEle.Element("height").SetValue(height);
            xmlEle.Element("size").SetValue(size);
            OffWidth = width;
            OffHeight = height;
            OffSize = size;
            _xmlEle.Save(_xmlPath);
        }

        /// <summary>
        /// Same flow as SetOfflineParam, for the online calibration section.
        /// </summary>
        public void SetOnlineParam(int width, int height, int size)
        {
            XElement xmlEle = _xmlEle.Element(ONLINETITLE);
            if (xmlEle == null)
                _xmlEle.Add(xmlEle = new XElement(ONLINETITLE, new XElement("width"), new XElement("height"), new XElement("size")));

            xmlEle.Element("width").SetValue(width);
            xmlEle.Element("height").SetValue(height);
            xmlEle.Element("size").SetValue(size);
            OnlineWidth = width;
            OnlineHeight = height;
            OnlineSize = size;
            _xmlEle.Save(_xmlPath);
        }

        /// <summary>
        /// Does nothing when the file is absent, leaving ints at 0 and strings null, including the
        /// calibration sizes. A missing child element or a non-numeric value throws inside the try,
        /// where it is logged and rethrown.
        /// </summary>
        private void Init()
        {
            if (File.Exists(this._xmlPath))
            {
                try
                {
                    XElement loginXmlEle = _xmlEle.Element(LOGINTITLE);
                    if (loginXmlEle != null)
                    {
                        // Convert.ToBoolean accepts only "True" or "False" (any case); any other
                        // text throws a FormatException here.
                        IsAutoLogin = Convert.ToBoolean(loginXmlEle.Element(AUTOLOGIN).Value);
                        if (IsAutoLogin)
                        {
                            LoginName = loginXmlEle.Element(AUTONAME).Value;
                            Password = loginXmlEle.Element(AUTOPASSWORD).Value;
                        }
                    }

                    //离线
                    XElement offlineXmlEle = _xmlEle.Element(OFFTITLE);
                    if (offlineXmlEle != null)
                    {
                        OffWidth = Convert.ToInt32(offlineXmlEle.Element("width").Value);
                        OffHeight = Convert.ToInt32(offlineXmlEle.Element("height").Value);
                        OffSize = Convert.ToInt32(offlineXmlEle.Element("size").Value);
                    }
                    else
                    {
                        // Without an offline section the defaults are width 14, height 9 and size
                        // 60; the online section below uses the same values.
                        OffWidth = 14;
                        OffHeight = 9;
                        OffSize = 60;
                    }

                    //在线
                    XElement onlineXmlEle = _xmlEle.Element(ONLINETITLE);
                    if (onlineXmlEle != null)
                    {
                        OnlineWidth = Convert.ToInt32(onlineXmlEle.Element("width").Value);
                        OnlineHeight = Convert.ToInt32(onlineXmlEle.Element("height").Value);
                        OnlineSize = Convert.ToInt32(onlineXmlEle.Element("size").Value);
                    }
                    else
                    {
                        OnlineWidth = 14;
                        OnlineHeight = 9;
                        OnlineSize = 60;
                    }

                    //编译器参数
                    XElement compileXmlEle = _xmlEle.Element(COMPILE);
                    if (compileXmlEle != null)
                    {
                        // The Windows template is read from an element named "window", not
                        // "windows".
                        WindowsCompileStr = compileXmlEle.Element("window").Value;
                        LinuxCompileStr = compileXmlEle.Element("linux").Value;
                    }

                    //内核函数列表
                    XElement functionListXmlEle = _xmlEle.Element(FUNCTIONLIST);
                    if (functionListXmlEle != null)
                    {
                        FunctionFileName = functionListXmlEle.Element("fileName").Value;
                    }

                    //FTimeout
                    XElement serialPortXmlEle = _xmlEle.Element(SerialPort);
                    if (serialPortXmlEle != null)
                    {
                        FTimeoutSeconds = Convert.ToInt32(serialPortXmlEle.Element("FTimeoutSec").Value);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error("Load file " + _xmlPath + " failed!", e);
                    throw e;
                }
            }
            else
            {
                return;
            }
        }
    }
}
