/*
 * Tests for DeviceMessageUtil's framing helpers: frames built with AddHeadBody are parsed back by
 * ParseHeadBody, received bytes are split at escape markers, and a trailing partial marker is
 * detected. Each test builds its input from ASCII strings.
 */
using System.Linq;
using System.Text;
using BRIVONOR.Toolchain.Extension.Services.Wasm;
using BRIVONOR.Toolchain.Extension.Services.Wasm.Data;
using Xunit;
using static BRIVONOR.Toolchain.Extension.Services.Wasm.DeviceMessageUtil;

namespace WasmService.Tests
{
    public class DeviceMessageUtilTests
    {
        /// <summary>A frame as the board sends it inside ESC[F]: type, 3-byte length, body, trailer.</summary>
        private static byte[] Frame(MessageType type, string body)
        {
            // The frame variable starts null and is passed by ref, so AddHeadBody creates the
            // buffer and sets its length.
            byte[] data = Encoding.ASCII.GetBytes(body), frame = null;
            int length = 0;
            AddHeadBody((byte)type, data, data.Length, ref frame, ref length);
            // Skipping the first four bytes leaves only the part the summary above describes,
            // starting at the type byte.
            return frame.Skip(4).ToArray();
        }

        [Fact]
        public void ParseHeadBodyRejectsOrWaitsOnBadFrames()
        {
            byte[] back, rest;
            var type = default(MessageType);
            byte[] frame = Frame(MessageType.RunScript, "ab");

            // For body "ab", seven bytes hold the type byte, the 3-byte length, both body bytes
            // and just the first trailer byte, so the parser waits for more instead of failing.
            Assert.Equal(ParseCode.NOT_FULL_BODY, ParseHeadBody(frame.Take(7).ToArray(), out back, out rest, ref type));

            // Overwriting the last trailer byte makes an otherwise complete frame invalid.
            frame[frame.Length - 1] = (byte)'X';
            Assert.Equal(ParseCode.ERROR_BODY, ParseHeadBody(frame, out back, out rest, ref type));

            // This frame is well formed but of type TerminalInput, so ParseHeadBody rejects some
            // message types outright.
            Assert.Equal(ParseCode.ERROR_BODY, ParseHeadBody(Frame(MessageType.TerminalInput, "ab"), out back, out rest, ref type));
        }

        [Fact]
        public void SplitDeviceRecvDataKeepsTextBeforeTheFirstMarker()
        {
            // In "ab ESC[I]cd", a and b sit at 0 and 1, the four marker bytes at 2 to 5, and c and
            // d at 6 and 7.
            var splits = SplitDeviceRecvData(Encoding.ASCII.GetBytes("ab\u001b[I]cd"));

            Assert.Equal(2, splits.Count);
            // End is inclusive, and text before any marker gets model value 0, which has no named
            // member.
            Assert.Equal((0, 1, (StreamModel)0), (splits[0].Start, splits[0].End, splits[0].Model));
            Assert.Equal((6, 7, StreamModel.NORMAl_MODEL), (splits[1].Start, splits[1].End, splits[1].Model));
        }

        [Theory]
        [InlineData("text\u001b", 1)]
        [InlineData("text\u001b[D", 3)]
        [InlineData("text\u001b[X", 0)]
        public void IsEndWithPartialHeaderKeepsTheMarkerStart(string data, int kept)
        {
            int length;
            // A lone trailing ESC keeps 1 byte and ESC[D keeps 3, but ESC[X is not the start of a
            // marker, so the result is false with length 0.
            Assert.Equal(kept != 0, IsEndWithPartialHeader(Encoding.ASCII.GetBytes(data), out length));
            Assert.Equal(kept, length);
        }
    }
}
