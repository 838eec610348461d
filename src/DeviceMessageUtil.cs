/*
 * Frames and unframes the byte stream on the serial link. AddHeadBody wraps an outgoing payload as
 * the four-byte FirstHead, a type byte, a 24-bit big-endian length, the payload and a four-byte
 * trailer taken from EndBody. SplitDeviceRecvData cuts incoming bytes at each ESC '[' X ']' header
 * whose X is I, D or F. IsEndWithPartialHeader reports how many trailing bytes could be the start
 * of such a header and should wait for more input. ParseHeadBody takes bytes that begin at the
 * type byte and returns the payload, any surplus bytes, and a ParseCode for complete, short,
 * overlong or invalid input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BRIVONOR.Toolchain.Extension.Services.Wasm.Data;

namespace BRIVONOR.Toolchain.Extension.Services.Wasm
{
    public class DeviceMessageUtil
    {
        /*
        * valid messages processed by host
        * [[W[ + MessageType enum + INT_HexFormat(4byte) + PB_Structure + BRIV (the first EndBodySize bytes of EndBody)]]]
        */
        public enum ParseCode
        {
            /// <summary>
            /// FULL_BODY means exactly one frame was found. NOT_FULL_BODY means too few bytes, so
            /// keep lastData and wait for more. MORE_FULL_BODY means one frame plus leftover bytes
            /// in lastData to parse next. ERROR_BODY means a bad type, length or trailer, and both
            /// outputs are null.
            /// </summary>
            FULL_BODY = 0,
            NOT_FULL_BODY,
            MORE_FULL_BODY,
            ERROR_BODY
        }
        /// <summary>
        /// Each value equals the third header byte that selects it, which lets SplitDeviceRecvData
        /// cast that byte straight to a model.
        /// </summary>
        public enum StreamModel : byte
        {
            NORMAl_MODEL = IByte,
            DEBUG_MODEL = DByte,
            FUN_MODEL = FRecvByte
        }

        /// <summary>
        /// The three incoming headers differ only in their third byte, which IsEndWithPartialHeader
        /// and SplitDeviceRecvData read from these arrays.
        /// </summary>
        private static byte[] NormalVt = { StartByte, SecondByte, IByte, FourthByte };
        private static byte[] DebugVt = { StartByte, SecondByte, DByte, FourthByte };
        private static byte[] FuncVt = { StartByte, SecondByte, FRecvByte, FourthByte };
        /// <summary>
        /// AddHeadBody writes this header in front of every outgoing frame. Its third byte, W, is
        /// not one of the bytes SplitDeviceRecvData recognises.
        /// </summary>
        private static byte[] FirstHead = { StartByte, SecondByte, FSendByte, FourthByte };
        /// <summary>
        /// Only the first EndBodySize bytes are ever written or compared as the frame trailer.
        /// </summary>
        private static byte[] EndBody = Encoding.ASCII.GetBytes("BRIVONOR.");
        /// <summary>
        /// Four leading bytes (type plus 24-bit length) plus the four trailer bytes that
        /// ParseHeadBody expects around a body.
        /// </summary>
        private static readonly int HeadBodySize = 8;
        private static readonly int EndBodySize = 4;
        /// <summary>
        /// Total framing bytes AddHeadBody adds: FirstHead's four plus HeadBodySize's eight, 12 in
        /// all.
        /// </summary>
        private static readonly int HeadEndSize = HeadBodySize + EndBodySize;
        /// <summary>
        /// Largest body length ParseHeadBody accepts, 65535 bytes, although the three length bytes
        /// could express up to 0xFFFFFF.
        /// </summary>
        private static int MaxCount = 0xFFFF;

        public const byte IByte = (byte)'I';
        public const byte DByte = (byte)'D';
        public const byte FRecvByte = (byte)'F';

        /// <summary>
        /// 27 is the ASCII escape character, so every header reads ESC [ X ].
        /// </summary>
        private const byte StartByte = 27;
        private const byte SecondByte = (byte)'[';
        private const byte FourthByte = (byte)']';
        private const byte FSendByte = (byte)'W';

        /// <summary>
        /// Segment produced by SplitDeviceRecvData. Start and End are inclusive indexes into the
        /// scanned buffer, so an empty segment has Start equal to End + 1.
        /// </summary>
        public struct DatasArray
        {
            public StreamModel Model;
            public int Start;
            public int End;
        }

        /// <summary>
        /// Reports how many trailing bytes could begin an incoming header: ESC, ESC '[', or ESC '['
        /// followed by I, D or F. Example: a buffer ending in 41 1B returns true with lengthSize 1.
        /// The closing ']' is never checked, so a complete four-byte header at the end is not
        /// reported here. An empty array returns false with lengthSize 0.
        /// </summary>
        public static bool IsEndWithPartialHeader(byte[] data, out int lengthSize)
        {
            int len = data.Length - 1;
            if (data.Length >= 1 && data[len] == StartByte)
            {
                lengthSize = 1;
                return true;
            }
            else if (data.Length >= 2 && data[len - 1] == StartByte && data[len] == SecondByte)
            {
                lengthSize = 2;
                return true;
            }
            else if (data.Length >= 3 &&
                data[len-2] == StartByte && data[len - 1] == SecondByte &&
                (data[len] == FuncVt[2] || data[len] == DebugVt[2] || data[len] == NormalVt[2]))
            {
                lengthSize = 3;
                return true;
            }
            else
            {
                lengthSize = 0;
                return false;
            }
        }

        /*
        * [[W[ + MessageType enum + INT_HexFormat(4byte) + PB_Structure + BRIV (the first EndBodySize bytes of EndBody)]]]
        */
        public static void AddHeadBody(byte messageType, byte[] data, int length, ref byte[] rtnData, ref int rtnLength)
        {
            // Example: a 10-byte payload gives a 22-byte frame: FirstHead, the type byte, 00 00
            // 0A, the 10 payload bytes, then four trailer bytes.
            rtnData = new byte[length + HeadEndSize];
            int curPos = 0;
            byte[] len = new byte[4];
            SetBodyCommandAndLength(len, messageType, length);

            Array.Copy(FirstHead, 0, rtnData, curPos, FirstHead.Length);
            curPos += FirstHead.Length;

            Array.Copy(len, 0, rtnData, curPos, len.Length);
            curPos += len.Length;

            // Only length bytes are copied, so data may be a larger buffer, but it must hold at
            // least length bytes or Array.Copy throws.
            Array.Copy(data, 0, rtnData, curPos, length);
            curPos += length;

            Array.Copy(EndBody, 0, rtnData, curPos, EndBodySize);

            rtnLength = rtnData.Length;
        }
        /// <summary>
        /// Writes the type byte followed by the length as 24-bit big-endian. A length above
        /// 0xFFFFFF keeps only its low 24 bits.
        /// </summary>
        private static void SetBodyCommandAndLength(byte[] data, byte messageType, int length)
        {
            data[0] = messageType;
            data[1] = (byte)((length >> 16) & 0xFF);
            data[2] = (byte)((length >> 8) & 0xFF);
            data[3] = (byte)(length & 0xFF);
        }
        /// <summary>
        /// Inverse of SetBodyCommandAndLength: reads the three length bytes after the type byte at
        /// startpos - 1. When fewer than four bytes remain from startpos, it returns 0xFFFFFF as an
        /// out-of-range marker.
        /// </summary>
        private static int GetBodyLength(byte[] data, int startpos = 1)
        {
            if (data.Length - startpos < 4) return 0xFFFFFF;

            return (data[startpos] << 16 & 0x00FF0000) |
                (data[startpos + 1] << 8 & 0x0000FF00) |
                (data[startpos + 2] & 0xFF);
        }
        /// <summary>
        /// Only GetScriptsList, AddScript and RunScript are accepted as frame types; any other
        /// first byte makes ParseHeadBody return ERROR_BODY.
        /// </summary>
        private static bool IsValidDeviceMessageType(MessageType type)
        {
			return type == MessageType.GetScriptsList || type == MessageType.AddScript || type == MessageType.RunScript;
        }
        /*
        * [[W[ + MessageType enum + INT_HexFormat(4byte) + PB_Structure + BRIV (the first EndBodySize bytes of EndBody)]]]
        */
        public static ParseCode ParseHeadBody(byte[] data, out byte[] backData, out byte[] lastData, ref MessageType featureCode)
        {
            // data must start at the type byte. An empty buffer counts as incomplete and is handed
            // back unchanged as lastData.
            if (data.Length == 0)
            {
                lastData = data;
                backData = null;
                return ParseCode.NOT_FULL_BODY;
            }
            MessageType type = (MessageType)data[0];
            if (IsValidDeviceMessageType(type))
            {
                // featureCode is set before the length and trailer checks, so it changes even when
                // a valid type ends in ERROR_BODY.
                featureCode = type;
                int bodyLength = GetBodyLength(data, 1);

                if (bodyLength < 0 || bodyLength > MaxCount)
                {
                    backData = null;
                    lastData = null;
                    return ParseCode.ERROR_BODY;
                }

                int dataLength = data.Length;
                // A frame is bodyLength + 8 bytes: type, three length bytes, body and four trailer
                // bytes. Example: bodyLength 5 needs 13 bytes. Thirteen bytes give FULL_BODY, 10
                // give NOT_FULL_BODY, and 20 give MORE_FULL_BODY with 7 leftover bytes.
                if (bodyLength + HeadBodySize == data.Length)
                {
                    // When the sizes match exactly, the trailer must occupy the last four bytes of
                    // the buffer.
                    if (data[dataLength - EndBodySize] == EndBody[0] &&
                        data[dataLength - EndBodySize + 1] == EndBody[1] &&
                        data[dataLength - EndBodySize + 2] == EndBody[2] &&
                        data[dataLength - EndBodySize + 3] == EndBody[3])
                    {
                        backData = new byte[bodyLength];
                        // The body starts at index 4, right after the type byte and the three
                        // length bytes.
                        Array.Copy(data, 4, backData, 0, bodyLength);

                        lastData = null;
                        return ParseCode.FULL_BODY;
                    }
                    else
                    {
                        backData = null;
                        lastData = null;
                        return ParseCode.ERROR_BODY;
                    }
                }
                else if (bodyLength + HeadBodySize > data.Length)
                {
                    // The whole buffer is handed back so the caller can append more bytes and
                    // parse again.
                    lastData = data;
                    backData = null;
                    return ParseCode.NOT_FULL_BODY;
                }
                else
                {
                    // Here the trailer must sit right after the body, at bodyLength + 4, not at
                    // the end of the buffer.
                    if (data[bodyLength + 4] == EndBody[0] &&
                        data[bodyLength + 5] == EndBody[1] &&
                        data[bodyLength + 6] == EndBody[2] &&
                        data[bodyLength + 7] == EndBody[3])
                    {
                        backData = new byte[bodyLength];
                        for (int i = 4; i < bodyLength + 4; ++i)
                        {
                            backData[i - 4] = data[i];
                        }
                        // Bytes after this frame's trailer are returned in lastData for the next
                        // call.
                        lastData = new byte[data.Length - bodyLength - HeadBodySize];
                        int index = 0;
                        for (int i = bodyLength + HeadBodySize; i < data.Length; ++i)
                        {
                            lastData[index++] = data[i];
                        }
                        featureCode = type;

                        return ParseCode.MORE_FULL_BODY;
                    }
                    else
                    {
                        backData = null;
                        lastData = null;
                        return ParseCode.ERROR_BODY;
                    }
                }
            }
            else
            {
                backData = null;
                lastData = null;
                return ParseCode.ERROR_BODY;
            }
        }

        /// <summary>
        /// Cuts a received buffer into segments at each four-byte header ESC '[' X ']' with X in I,
        /// D or F. Example: 61 62, then ESC [ I ], then 78 79 7A gives {Start 0, End 1, Model 0}
        /// and {Start 6, End 8, NORMAl_MODEL}. Bytes before the first header get a Model of zero,
        /// which matches none of the named models. With no header, the whole buffer is one such
        /// segment, and an empty buffer gives Start 0, End -1.
        /// </summary>
        public static List<DatasArray> SplitDeviceRecvData(byte[] data)
        {
            List<DatasArray> datasArray = new List<DatasArray>();

            // The bound Length - 4 keeps i + 3 inside the array.
            for (int i = 0; i <= data.Length - 4; ++i)
            {
                if (data[i] == StartByte && data[i + 1] == SecondByte && data[i + 3] == FourthByte &&
                    (data[i + 2] == NormalVt[2] || data[i+2] == DebugVt[2] || data[i+2] == FuncVt[2]))
                {
                    if (i > 0)
                    {
                        // A header closes the segment before it at i - 1; two adjacent headers
                        // therefore leave an empty segment between them.
                        if (datasArray.Count != 0)
                        {
                            // DatasArray is a struct, so Last returns a copy that must be written
                            // back into the list for the new End to stick.
                            var datas = datasArray.Last();
                            datas.End = i - 1;
                            datasArray[datasArray.Count-1] = datas;
                        }
                        else
                        {
                            DatasArray array = new DatasArray();
                            array.Start = 0;
                            array.End = i - 1;
                            datasArray.Add(array);
                        }
                    }

                    int res = -1;
                    switch (data[i + 2])
                    {
                        case IByte:
                            res = IByte;
                            break;
                        case DByte:
                            res = DByte;
                            break;
                        case FRecvByte:
                            res = FRecvByte;
                            break;
                        default:
                            break;
                    }

                    if (res != -1)
                    {
                        DatasArray array = new DatasArray();
                        // Content starts after the four header bytes. A header at the very end of
                        // the buffer yields Start = Length and, after the final fix-up, End =
                        // Length - 1, which is an empty segment.
                        array.Start = i + 4;
                        array.Model = (StreamModel)res;
                        datasArray.Add(array);
                    }
                }
            }
            // The last segment always runs to the end of the buffer, even when it ends in a header
            // cut off by the buffer end; IsEndWithPartialHeader can detect that case.
            if (datasArray.Count != 0)
            {
                var datas = datasArray.Last();
                datas.End = data.Length - 1;
                datasArray[datasArray.Count-1] = datas;
            }
            else
            {
                DatasArray array = new DatasArray();
                array.Start = 0;
                array.End = data.Length - 1;
                datasArray.Add(array);
            }

            return datasArray;
        }
    }
}
