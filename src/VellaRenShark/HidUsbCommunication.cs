using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using UsbLibrary;

namespace VellaRenShark
{
    /// <summary>
    /// The USB HID link to the flight controller. A packet goes out as one frame:
    ///     0xA5, cmd, length low, length high, data[length], checksum
    /// where the checksum is the low byte of the sum of cmd, both length bytes and the data.
    /// The frame is cut over as many output reports as it needs (report ID 0, then the next frame
    /// bytes, the last report padded with zeros). The controller answers with frames of the same
    /// form: the receiver joins its reports into one byte stream, skips bytes outside a frame and
    /// drops a frame whose checksum fails.
    /// </summary>
    public class HidUsbCommunication
    {
        public const int VendorId = 0x0483;
        public const int ProductId = 0x5750;
        public const byte FrameStart = 0xA5;

        public delegate void Evnet_ComComplete(byte cmd, byte[] databuf, int datalen);
        /// <summary>Raised for each complete packet, on the reading thread.</summary>
        public event Evnet_ComComplete ComIsComplete;

        /// <summary>Data of the last CI_UpdataMC packet: the controller's echo of a firmware block.</summary>
        public byte[] UpdateRecData;

        private UsbHidPort mPort = new UsbHidPort();
        private List<byte> RecBuf = new List<byte>();
        private bool IsInit = false;

        public bool Hid_LinkF { get { return mPort.IsOpen; } }
        public bool IsLinkFail { get { return !mPort.IsOpen; } }

        /// <summary>
        /// Wires the port's reports and plug/unplug, once: a plugged-in controller is opened by
        /// itself. The window isn't needed, HidSharp watches the devices on its own.
        /// </summary>
        public void Init(Window win)
        {
            if (IsInit) return;
            IsInit = true;
            mPort.OnDataRecieved += Evnet_DataRecieved;
            mPort.OnDeviceChanged += (s, e) => Open();
            mPort.WatchDevices();
        }

        public void Open()
        {
            mPort.Open(VendorId, ProductId);
        }

        /// <summary>Sends cmd with the first len bytes of buf; nothing is sent while the link is down.</summary>
        public void SenderPackToUsart(ref byte[] buf, byte cmd, int len)
        {
            lock (mPort)
            {
                if (!mPort.IsOpen) return;
                foreach (byte[] report in PackToReports(cmd, buf, len, mPort.OutputReportLength))
                    mPort.SendData(report);
            }
        }

        public static byte[] PackFrame(byte cmd, byte[] buf, int len)
        {
            byte[] frame = new byte[len + 5];
            frame[0] = FrameStart;
            frame[1] = cmd;
            frame[2] = (byte)len;
            frame[3] = (byte)(len >> 8);
            Array.Copy(buf, 0, frame, 4, len);
            for (int i = 1; i < len + 4; i++)
                frame[len + 4] += frame[i];
            return frame;
        }

        /// <summary>
        /// Takes the next complete frame out of the received bytes and returns its data, or null
        /// while none is complete. Bytes before a start byte and a frame whose checksum fails are dropped.
        /// </summary>
        public static byte[] TakeFrame(List<byte> rec, out byte cmd)
        {
            cmd = 0;
            while (rec.Count > 0)
            {
                if (rec[0] != FrameStart)
                {
                    rec.RemoveAt(0);
                    continue;
                }
                if (rec.Count < 5) return null;
                int len = rec[2] | (rec[3] << 8);
                if (rec.Count < len + 5) return null;
                byte sum = 0;
                for (int i = 1; i < len + 4; i++)
                    sum += rec[i];
                if (sum != rec[len + 4])
                {
                    rec.RemoveAt(0);
                    continue;
                }
                cmd = rec[1];
                byte[] data = rec.GetRange(4, len).ToArray();
                rec.RemoveRange(0, len + 5);
                return data;
            }
            return null;
        }

        /// <summary>Cuts the frame of one packet into output reports of reportLen bytes, report ID first.</summary>
        public static List<byte[]> PackToReports(byte cmd, byte[] buf, int len, int reportLen)
        {
            byte[] frame = PackFrame(cmd, buf, len);
            List<byte[]> reports = new List<byte[]>();
            for (int i = 0; i < frame.Length; i += reportLen - 1)
            {
                byte[] report = new byte[reportLen];
                Array.Copy(frame, i, report, 1, Math.Min(reportLen - 1, frame.Length - i));
                reports.Add(report);
            }
            return reports;
        }

        /// <summary>Adds one input report (report ID first) to the received bytes and hands on every complete packet.</summary>
        public void Evnet_DataRecieved(object sender, DataRecievedEventArgs args)
        {
            byte cmd;
            byte[] data;
            RecBuf.AddRange(args.data.Skip(1));
            while ((data = TakeFrame(RecBuf, out cmd)) != null)
            {
                if (cmd == SGlobalVariable.CI_UpdataMC) UpdateRecData = data;
                if (ComIsComplete != null) ComIsComplete(cmd, data, data.Length);
            }
        }
    }
}
