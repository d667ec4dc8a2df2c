/*
 * Checks two layers: ParameterLogic's conversion between structs and byte buffers at a given
 * offset, and HidUsbCommunication's splitting of a command packet into HID reports and joining
 * them back. The USB tests need no device, because they pass reports straight to the receive
 * handler and collect what ComIsComplete reports.
 */
using System;
using System.Collections.Generic;
using FlightTools_V2;
using UsbLibrary;
using VellaRenShark;
using Xunit;

namespace FlightTools.Tests
{
    public class PacketTests
    {
        [Fact]
        public void ParameterPacketDecodesWithItsArrays()
        {
            SGlobalVariable.tSimpleFcParameter par = new SGlobalVariable.tSimpleFcParameter();
            par.ParVar.FrameNum = 3;
            par.ParVar.MotorMixMap[31] = -100;
            par.ParVar.ModeCtrMap[4] = 64;
            par.ParVar.MaxFlySpeed = 70;
            par.ProductName[0] = (byte)'X';
            par.FlyTime = 90;
            par.BatteryVoltage = 111;
            byte[] data = ParameterLogic.StrutsToBytes(par, par.GetType());
            // The buffer is laid out as [1, ToolsVersion, struct bytes...], so decoding must start
            // at offset 2 to land on the struct.
            byte[] buf = new byte[data.Length + 2];
            buf[0] = 1;
            buf[1] = SGlobalVariable.ToolsVersion;
            Array.Copy(data, 0, buf, 2, data.Length);

            var got = (SGlobalVariable.tSimpleFcParameter)ParameterLogic.BytesToStruts(buf, 2, typeof(SGlobalVariable.tSimpleFcParameter));

            Assert.Equal(3, got.ParVar.FrameNum);
            Assert.Equal(32, got.ParVar.MotorMixMap.Length);
            Assert.Equal(-100, got.ParVar.MotorMixMap[31]);
            Assert.Equal(64, got.ParVar.ModeCtrMap[4]);
            Assert.Equal(70, got.ParVar.MaxFlySpeed);
            Assert.Equal((byte)'X', got.ProductName[0]);
            Assert.Equal(90f, got.FlyTime);
            Assert.Equal(111, got.BatteryVoltage);
        }

        [Fact]
        public void BytesToStrutsRefusesAShortBuffer()
        {
            Assert.Null(ParameterLogic.BytesToStruts(new byte[3], 0, typeof(SGlobalVariable.tRecordData)));
            // With offset 2, a buffer of size + 1 leaves size - 1 bytes after the offset, one
            // short of the struct, so the call is expected to return null rather than read past
            // the end.
            int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SGlobalVariable.tSimpleFcParameter));
            Assert.Null(ParameterLogic.BytesToStruts(new byte[size + 1], 2, typeof(SGlobalVariable.tSimpleFcParameter)));
        }

        [Fact]
        public void FlightStatePacketDecodesFromOffsetZero()
        {
            // as UsartComm hands it on: [cmd, length, payload...]
            byte[] payload = { 2, 0x81, 0x05, 0, 0, 0, 0, 0, 0, 50, 0, 0, 0, 111, 0, 9 };
            // Rec is [cmd, length, payload..., Lat] and is decoded from offset 0, yet NavId is
            // expected from Rec[2], so the struct's own layout has to span the two header bytes.
            // The 300-byte buffer leaves room past the filled part.
            byte[] Rec = new byte[300];
            Rec[0] = 1;
            Rec[1] = (byte)(payload.Length + 8);
            Array.Copy(payload, 0, Rec, 2, payload.Length);
            // Lat goes right after the 16-byte payload, at offset 18; the length byte counts those
            // 16 bytes plus 8 more.
            BitConverter.GetBytes(226233997).CopyTo(Rec, 2 + payload.Length);

            var fsd = (SGlobalVariable.tFlyStateData)ParameterLogic.BytesToStruts(Rec, 0, SGlobalVariable.FlyStateData.GetType());

            Assert.Equal(2, fsd.NavId);
            Assert.Equal(0x81, fsd.fState);
            Assert.Equal(5, fsd.fState2);
            Assert.Equal(50, fsd.FlySpeed);
            Assert.Equal(111, fsd.Volatge);
            Assert.Equal(9, fsd.SatelliteNum);
            Assert.Equal(226233997, fsd.Lat);
        }

        [Fact]
        public void NavPointsGoOutInTheirLayout()
        {
            SGlobalVariable.tNavData nav = new SGlobalVariable.tNavData { Id = 4, Altitude = 30, Speed = 55, Lat = 226233997, Lng = 1139315567, HoveTime = 10 };
            byte[] b = ParameterLogic.StrutsToBytes(nav, nav.GetType());
            // The expected offsets (three bytes at 0 to 2, Lat at 3, Lng at 7, HoveTime at 11)
            // require a packed layout with no padding before the int fields.
            Assert.Equal(new byte[] { 4, 30, 55 }, new[] { b[0], b[1], b[2] });
            Assert.Equal(226233997, BitConverter.ToInt32(b, 3));
            Assert.Equal(1139315567, BitConverter.ToInt32(b, 7));
            Assert.Equal(10, b[11]);
        }
    }

    public class UsbFrameTests
    {
        /// <summary>
        /// Subscribes before feeding the reports so that every completed frame is captured in
        /// arrival order; the length argument of the event is not recorded.
        /// </summary>
        private static List<(byte, byte[])> Receive(HidUsbCommunication com, IEnumerable<byte[]> reports)
        {
            List<(byte, byte[])> got = new List<(byte, byte[])>();
            com.ComIsComplete += (cmd, data, len) => got.Add((cmd, data));
            foreach (byte[] r in reports)
                com.Evnet_DataRecieved(null, new DataRecievedEventArgs(r));
            return got;
        }

        [Fact]
        public void LongPacketIsSplitOverReportsAndJoinedAgain()
        {
            byte[] block = new byte[518];
            for (int i = 0; i < block.Length; i++) block[i] = (byte)(i * 7);
            // A 518-byte block in 65-byte reports is expected to take 9 reports, which shows that
            // a packet longer than one report is split.
            List<byte[]> reports = HidUsbCommunication.PackToReports(SGlobalVariable.CI_UpdataMC, block, block.Length, 65);
            Assert.Equal(9, reports.Count);

            HidUsbCommunication com = new HidUsbCommunication();
            var got = Receive(com, reports);

            Assert.Single(got);
            Assert.Equal(SGlobalVariable.CI_UpdataMC, got[0].Item1);
            Assert.Equal(block, got[0].Item2);
            // A CI_UpdataMC frame is also expected to leave its data in UpdateRecData.
            Assert.Equal(block, com.UpdateRecData);
        }

        [Fact]
        public void FrameWithBadChecksumIsDroppedAndTheNextOneKept()
        {
            byte[] buf = { 0, SGlobalVariable.ToolsVersion, 100 };
            List<byte[]> reports = HidUsbCommunication.PackToReports(SGlobalVariable.CI_SimplePram1, buf, 3, 65);
            // Flipping one byte inside the first frame is expected to fail its checksum, so that
            // frame is dropped and the empty CI_RecordData frame after it is still decoded.
            reports[0][6] ^= 0xFF;
            reports.AddRange(HidUsbCommunication.PackToReports(SGlobalVariable.CI_RecordData, buf, 0, 65));

            HidUsbCommunication com = new HidUsbCommunication();
            var got = Receive(com, reports);

            Assert.Single(got);
            Assert.Equal(SGlobalVariable.CI_RecordData, got[0].Item1);
            Assert.Empty(got[0].Item2);
            // UpdateRecData stays null because no update frame got through.
            Assert.Null(com.UpdateRecData);
        }

        [Fact]
        public void NothingIsSentOrThrownWithoutAController()
        {
            HidUsbCommunication com = new HidUsbCommunication();
            byte[] buf = new byte[1];
            // With no controller attached, sending is expected to return without throwing, with
            // IsLinkFail set and Hid_LinkF clear.
            com.SenderPackToUsart(ref buf, SGlobalVariable.CI_UpdateOsd, 0);
            Assert.True(com.IsLinkFail);
            Assert.False(com.Hid_LinkF);
        }
    }
}
