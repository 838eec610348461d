/*
 * Turns the raw byte chunks from the device connection into client responses. Each chunk is
 * prefixed with any partial header saved from the previous chunk, and a new partial tail is held
 * back. The rest is split into segments tagged with a stream model. Debug and normal segments are
 * sent on at once. Function segments accumulate as base64 text until the model changes, then are
 * decoded, parsed into framed messages and forwarded as UIResponse objects. A one-shot timer
 * returns a non-normal stream to normal mode if it stays open too long. Init must be called to
 * subscribe to the connection's events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using BRIVONOR.Toolchain.Extension.Services.Wasm.Data;
using log4net;
using static BRIVONOR.Toolchain.Extension.Services.Wasm.DeviceMessageUtil;

namespace BRIVONOR.Toolchain.Extension.Services.Wasm
{
    /// <summary>
    /// 处理下位机返回包
    /// </summary>
    public class DeviceResponseHandler
    {
        private CommPlugin.Service _service;

        private IO.Connecter _connecter;

        private static readonly ILog _logger = LogManager.GetLogger(typeof(DeviceResponseHandler));


        /// <summary>
        /// Bounds, in seconds, for the configured FTimeoutSec that sets the stream timer.
        /// </summary>
        private static readonly int FTIMEOUT_SEC_MIN = 3;
        private static readonly int FTIMEOUT_SEC_MAX = 60;

        /// <summary>
        /// Model of the stream still open at the end of the last chunk; segments that continue it
        /// inherit this value.
        /// </summary>
        private DeviceMessageUtil.StreamModel _dataModel = DeviceMessageUtil.StreamModel.NORMAl_MODEL;
        //将二进制内容以base64后解码
        private List<byte> _funcBase64Byte = new List<byte>();
        /// <summary>
        /// Trailing bytes that may be the start of a header, held until the next chunk arrives so
        /// the header can be read whole.
        /// </summary>
        private List<byte> _saveLastData = new List<byte>();

        /// <summary>
        /// Static, so every handler instance shares one lock; it serializes segment processing with
        /// the timer callback over _dataModel and _funcBase64Byte.
        /// </summary>
        private static object _lockObject = new object();
        private System.Timers.Timer _modelTimer = new System.Timers.Timer();
        /// <summary>
        /// Clamps the configured timeout. For example, 0 (section missing) becomes 3 and the
        /// interval 3000 ms; 120 becomes 60 and 60000 ms. AutoReset is false, so each Start gives
        /// one expiry.
        /// </summary>
        public DeviceResponseHandler(CommPlugin.Service service, IO.Connecter connecter)
        {
            this._connecter = connecter;
            this._service = service;

            _modelTimer.Elapsed += new ElapsedEventHandler(ChangeToRightModel);
            int requestedMaxFTimeoutSec = ConfigTool.GetInstance().FTimeoutSeconds;
            if(requestedMaxFTimeoutSec < FTIMEOUT_SEC_MIN)
            {
                _logger.Warn(string.Format("Configed FTimeoutSec is lower than min value {0}, will use min value instead.", FTIMEOUT_SEC_MIN));
                requestedMaxFTimeoutSec = FTIMEOUT_SEC_MIN;
            }

            if(requestedMaxFTimeoutSec > FTIMEOUT_SEC_MAX)
            {
                _logger.Warn(string.Format("Configed FTimeoutSec is higher than max value {0}, will use max value instead.", FTIMEOUT_SEC_MAX));
                requestedMaxFTimeoutSec = FTIMEOUT_SEC_MAX;
            }
            _logger.Debug(string.Format("FTimeoutSec is set to {0}.", requestedMaxFTimeoutSec));
            _modelTimer.AutoReset = false;
            _modelTimer.Enabled = false;
            _modelTimer.Interval = requestedMaxFTimeoutSec * 1000;
        }
        /// <summary>
        /// Subscribes to received-data and close events; without this call no device data is
        /// handled.
        /// </summary>
        public void Init()
        {
            this._connecter.ReceivedEvent += new IO.Connecter.DataReceived(this.ConnecterReceivedEvent);
            this._connecter.CloseEvent += new IO.Connecter.CloseConnectEvent(this.ConnecterCloseEvent);
            _dataModel = DeviceMessageUtil.StreamModel.NORMAl_MODEL;
        }

        /// <summary>
        /// A closed connection discards all partial state, so data from a later connection starts
        /// in normal mode with empty buffers.
        /// </summary>
        private void ConnecterCloseEvent(string closeParam)
        {
            _dataModel = DeviceMessageUtil.StreamModel.NORMAl_MODEL;
            _modelTimer.Stop();
            _saveLastData.Clear();
            _funcBase64Byte.Clear();
        }

        /// <summary>
        /// Runs once per received chunk. If 3 header bytes were saved and 10 new bytes arrive, 13
        /// bytes are examined. The trailing partial header is cut off and saved, then the remainder
        /// is split and dispatched in order under the lock.
        /// </summary>
        public void ConnecterReceivedEvent(object sender, byte[] data)
        {
            _logger.Debug(string.Format("device back data, size:{0}", data.Length));

            List<byte> listTmpDatas = new List<byte>();
            //将上次尾部剩余的基础头拼接到最前面
            if (_saveLastData.Count != 0)
            {
                listTmpDatas.AddRange(_saveLastData);
                listTmpDatas.AddRange(data);

                _logger.Info(string.Format("add head body size:{0}", _saveLastData.Count));

                _saveLastData.Clear();
            }
            else
            {
                listTmpDatas.AddRange(data);
            }

            //删除结尾的基础头
            int partialHeadLength = 0;
            if (IsEndWithPartialHeader(listTmpDatas.ToArray(), out partialHeadLength))
            {
                //保存结尾的头数据用于拼接到下一包数据前
                for (int i = 0; i < partialHeadLength; i++)
                {
                    // Copies the last partialHeadLength bytes; with 13 bytes and length 2, indexes
                    // 11 and 12 are saved and indexes 0..10 are kept.
                    _saveLastData.Add(listTmpDatas[listTmpDatas.Count - partialHeadLength + i]);
                    _logger.Debug(string.Format("Partial header received. length:{0}", partialHeadLength));
                }

                //移除结尾的头信息,取到倒数第length个字节为止就能去掉结尾的头
                int takeCnt = listTmpDatas.Count - partialHeadLength;

                listTmpDatas = listTmpDatas.Take(takeCnt).ToList();

                _logger.Info(string.Format("save head body size:{0}", _saveLastData.Count));
            }

            _logger.Info(string.Format("device back data without partial header, size:{0}", listTmpDatas.Count));
            //如果只是头的某几个字节，则下面的代码listTmpDatas为空
            if (listTmpDatas.Count == 0)
                return;

            byte[] datas = listTmpDatas.ToArray();
            _logger.Debug("Going to parse data [" + CommPlugin.DataUtil.BytesToHexString(datas) + "]");

            // Each split gives inclusive Start and End offsets into datas and the model of its
            // header.
            var splits = DeviceMessageUtil.SplitDeviceRecvData(datas);

            _logger.Debug(string.Format("{0} pack received.", splits.Count));
            lock (_lockObject)
            {
                for (int i = 0; i < splits.Count; i++)
                {
                    int sidx = splits[i].Start;
                    int eidx = splits[i].End;
                    // End is inclusive, so a split from 4 to 9 yields 6 bytes.
                    byte[] sdata = new byte[eidx - sidx + 1];
                    Array.Copy(datas, sidx, sdata, 0, eidx - sidx + 1);

                    _logger.Debug(string.Format("One package from [{0}] to [{1}] in model [{2}], data:[{3}]", sidx, eidx, _dataModel, CommPlugin.DataUtil.BytesToHexString(sdata)));

                    //首个数据未收到结尾，继续处理
                    if (i == 0 && splits[i].Start == 0)
                    {
                        _logger.Info(string.Format("parse last type:{0} length: {1}", _dataModel, splits[i].End - splits[i].Start + 1));
                        // A first segment at offset 0 continues the stream from the previous
                        // chunk, so it keeps the current model instead of switching.
                        if (_dataModel == DeviceMessageUtil.StreamModel.FUN_MODEL)
                        {
                            _funcBase64Byte.AddRange(sdata);
                        }
                        else
                        {
                            OnDeviceResponse(_dataModel, sdata);
                        }
                    }

                    //处理不同模式
                    else
                    {
                        // A segment with its own header ends any open function stream. The
                        // accumulated base64 is parsed and cleared before the model changes.
                        if (_dataModel == DeviceMessageUtil.StreamModel.FUN_MODEL)
                        {
                            //以前累计的内核函数输出，处理完成并清空base64缓存区                      
                            ParseFunctionData();
                            Console.WriteLine("do function!");
                        }

                        //获取新的数据模式
                        _dataModel = splits[i].Model;
                        _logger.Info(string.Format("parse new type:{0} length: {1}", _dataModel, splits[i].End - splits[i].Start + 1));
                        // Any non-normal stream arms the timeout, and a normal one disarms it.
                        if (_dataModel != StreamModel.NORMAl_MODEL)
                        {
                            _modelTimer.Start();
                        }
                        else
                        {
                            _modelTimer.Stop();
                        }
                        if (_dataModel == DeviceMessageUtil.StreamModel.FUN_MODEL)
                        {
                            _funcBase64Byte.AddRange(sdata);
                        }
                        else
                        {
                            OnDeviceResponse(_dataModel, sdata);
                        }
                    }
                }
                _logger.Debug("Process device pack done.");
            }
        }

        /// <summary>
        /// Timer expiry for a stream that never closed: returns to normal mode and drops the
        /// accumulated function bytes without parsing them.
        /// </summary>
        private void ChangeToRightModel(object sender, ElapsedEventArgs e)
        {
            lock (_lockObject)
            {
                _dataModel = DeviceMessageUtil.StreamModel.NORMAl_MODEL;
                _logger.Info("on time change");
                _logger.Debug("time over:" + CommPlugin.DataUtil.BytesToHexString(_funcBase64Byte.ToArray()));
                _funcBase64Byte.Clear();
            }
        }

        /// <summary>
        /// 解析下位机返回的Function数据
        /// </summary>
        /// <returns></returns>
        private bool ParseFunctionData()
        {
            // Decodes the entire accumulated buffer at once. Invalid base64 clears the buffer and
            // returns false.
            byte[] base64FunResponse = _funcBase64Byte.ToArray();
            byte[] decodedFunResponse = CommPlugin.DataUtil.DecodeBase64(base64FunResponse);

            if (decodedFunResponse == null)
            {
                _logger.Error("Corrupted base64 bytes, decode failed. data[" + CommPlugin.DataUtil.BytesToHexString(base64FunResponse) + "]");
                _funcBase64Byte.Clear();
                return false;
            }

            //截取出调用包内容
            byte[] myFunctionAnswer;
            byte[] nextHandleDatas;
            ParseCode code;
            do
            {
                nextHandleDatas = null;
                myFunctionAnswer = null;
                MessageType msgType = default(MessageType);
                //获取真正的数据
                code = DeviceMessageUtil.ParseHeadBody(decodedFunResponse, out myFunctionAnswer, out nextHandleDatas, ref msgType);

                //继续解析结果
                if (code == ParseCode.FULL_BODY || code == ParseCode.MORE_FULL_BODY)
                {
                    // Each complete frame's body is forwarded; MORE_FULL_BODY means more bytes
                    // follow, so the loop continues on the remainder.
                    _logger.Info("Start to parse data [" + msgType.ToString() + "]");
                    OnDeviceResponse(DeviceMessageUtil.StreamModel.FUN_MODEL, myFunctionAnswer);
                    if (nextHandleDatas != null)
                    {
                        decodedFunResponse = nextHandleDatas;
                        nextHandleDatas = null;
                    }
                }
            }
            while (code == ParseCode.MORE_FULL_BODY);


            //解析出错则清空base64解码缓存器
            if (code == ParseCode.ERROR_BODY)
            {
                // On a malformed frame the leftover bytes are re-encoded to base64 and kept, so
                // the next flush starts from them.
                _funcBase64Byte.Clear();
                _funcBase64Byte.AddRange(CommPlugin.DataUtil.EncodeBase64(nextHandleDatas));
                return false;
            }

            // Any other outcome, including a partial final frame, clears the buffer.
            _funcBase64Byte.Clear();
            return true;
        }

        /// <summary>
        /// Routes a segment by model; a model outside these three is silently ignored.
        /// </summary>
        public void OnDeviceResponse(DeviceMessageUtil.StreamModel streamModel, byte[] data)
        {
            switch (streamModel)
            {
                //debug信息转换为Log返回
                case DeviceMessageUtil.StreamModel.DEBUG_MODEL:
                    ScriptManagerDebugMsgBackEvent(data);
                    break;
                //调用返回内容
                case DeviceMessageUtil.StreamModel.FUN_MODEL:
                    ScriptManagerFunctionMsgBackEvent(data);
                    break;
                case DeviceMessageUtil.StreamModel.NORMAl_MODEL:
                    ScriptManagerNormalMsgBackEvent(data);
                    break;
            }
        }

        /// <summary>
        /// 脚本管理普通返回事件
        /// </summary>
        /// <param name="data"></param>
        private void ScriptManagerNormalMsgBackEvent(byte[] data)
        {
            _logger.Debug("Normal msg:" + CommPlugin.DataUtil.BytesToHexString(data));
            // Raw bytes are wrapped in a new OK response under the service id as NormalInfoData,
            // unrelated to any client request id.
            _service.DataBackEvent(this, CommPlugin.UIMessageUtil.PackResponse(_service.ServiceId, (ushort)MessageType.NormalInfoData, CommPlugin.UIMessageUtil.RES_OK, true, data));
        }

        /// <summary>
        /// 脚本管理调试返回事件
        /// </summary>
        /// <param name="data"></param>
        private void ScriptManagerDebugMsgBackEvent(byte[] data)
        {
            _logger.Debug("Debug msg:" + CommPlugin.DataUtil.BytesToHexString(data));
            // Same wrapping as the normal path, typed as DebugInfoData.
            _service.DataBackEvent(this, CommPlugin.UIMessageUtil.PackResponse(_service.ServiceId, (ushort)MessageType.DebugInfoData, CommPlugin.UIMessageUtil.RES_OK, true, data));
        }

        /// <summary>
        /// 脚本管理函数调用返回事件
        /// </summary>
        /// <param name="data"></param>
        private void ScriptManagerFunctionMsgBackEvent(byte[] data)
        {
            _logger.Debug("Function answer msg:" + CommPlugin.DataUtil.BytesToHexString(data));
            try
            {
                // Function output is expected to be a serialized UIResponse and is forwarded
                // unchanged. If deserialization fails, it is only logged and the client gets
                // nothing.
                CommPlugin.Data.UIResponse res = CommPlugin.DataUtil.ProtoBufDeserialize<CommPlugin.Data.UIResponse>(data);
                _service.DataBackEvent(this, res);
                return;
            }
            catch (Exception e)
            {
                _logger.Error("Device response function, but return to client failed. data:" + CommPlugin.DataUtil.BytesToHexString(data), e);
            }

        }

    }
}
