using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

using VellaRenShark;

namespace WpfMap
{
    /// <summary>
    /// The telemetry radio link on a serial port (the last one listed, 57600 baud). Packets are
    /// framed as on the USB link (HidUsbCommunication.PackFrame); CheckComm hands each one on as
    /// [cmd, length, payload...].
    /// </summary>
    public class UsartComm
    {
        private SerialPort mPort;
        private List<byte> RecBuf = new List<byte>();

        /// <summary>Opens the radio's port; without one the link stays closed.</summary>
        public void Init()
        {
            string[] names = SerialPort.GetPortNames();
            if (names.Length == 0) return;
            try
            {
                mPort = new SerialPort(names[names.Length - 1], 57600);
                mPort.Open();
            }
            catch (Exception)
            {
                mPort = null;
            }
        }

        public void SendPack(byte cmd, byte[] buf, int len)
        {
            if (mPort == null) return;
            byte[] frame = HidUsbCommunication.PackFrame(cmd, buf, len);
            lock (mPort)
            {
                try
                {
                    mPort.Write(frame, 0, frame.Length);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Never blocks: puts the next complete, checked packet into Rec as [cmd, length,
        /// payload...] and returns its length, or returns -1 when none is buffered.
        /// </summary>
        public int CheckComm(ref byte[] Rec)
        {
            try
            {
                if (mPort != null && mPort.BytesToRead > 0)
                {
                    byte[] b = new byte[mPort.BytesToRead];
                    RecBuf.AddRange(b.Take(mPort.Read(b, 0, b.Length)));
                }
            }
            catch (Exception)
            {
            }
            byte cmd;
            byte[] data = HidUsbCommunication.TakeFrame(RecBuf, out cmd);
            if (data == null) return -1;
            Rec[0] = cmd;
            Rec[1] = (byte)data.Length;
            Array.Copy(data, 0, Rec, 2, data.Length);
            return data.Length + 2;
        }
    }
}
