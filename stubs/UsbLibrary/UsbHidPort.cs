// Stand-in for the vendored UsbLibrary (only its delegate file came with the project): the
// event arguments its delegates carry and a UsbHidPort that opens the controller's HID device,
// reads its input reports on a background thread and writes output reports. The HID work is
// handed on to the HidSharp package. Only the members HidUsbCommunication calls.
using System;
using System.Linq;
using System.Threading;
using HidSharp;

namespace UsbLibrary
{
    /// <summary>One report as read from the device, report ID first.</summary>
    public class DataRecievedEventArgs : EventArgs
    {
        public readonly byte[] data;
        public DataRecievedEventArgs(byte[] data) { this.data = data; }
    }

    /// <summary>One report as written to the device, report ID first.</summary>
    public class DataSendEventArgs : EventArgs
    {
        public readonly byte[] data;
        public DataSendEventArgs(byte[] data) { this.data = data; }
    }

    public class UsbHidPort
    {
        private HidStream mStream;

        public event DataRecievedEventHandler OnDataRecieved;
        /// <summary>Raised when any device is plugged in or pulled out.</summary>
        public event EventHandler OnDeviceChanged;

        /// <summary>Length of an output report, report ID included; 0 while closed.</summary>
        public int OutputReportLength { get; private set; }

        public bool IsOpen { get { return mStream != null; } }

        public void WatchDevices()
        {
            DeviceList.Local.Changed += (s, e) => { if (OnDeviceChanged != null) OnDeviceChanged(this, EventArgs.Empty); };
        }

        /// <summary>Opens the device if it is plugged in and not open yet; false when it isn't there.</summary>
        public bool Open(int vendorId, int productId)
        {
            lock (this)
            {
                if (mStream != null) return true;
                HidDevice dev = DeviceList.Local.GetHidDeviceOrNull(vendorId, productId);
                HidStream stream;
                if (dev == null || !dev.TryOpen(out stream)) return false;
                stream.ReadTimeout = Timeout.Infinite;
                OutputReportLength = dev.GetMaxOutputReportLength();
                mStream = stream;
                int inLen = dev.GetMaxInputReportLength();
                Thread reader = new Thread(() => ReadReports(stream, inLen));
                reader.IsBackground = true;
                reader.Start();
                return true;
            }
        }

        private void ReadReports(HidStream stream, int len)
        {
            byte[] report = new byte[len];
            try
            {
                while (true)
                {
                    int n = stream.Read(report, 0, len);
                    if (n > 0 && OnDataRecieved != null) OnDataRecieved(this, new DataRecievedEventArgs(report.Take(n).ToArray()));
                }
            }
            catch (Exception)
            {
                // pulled out or closed
            }
            Close(stream);
        }

        private void Close(HidStream stream)
        {
            lock (this)
            {
                if (mStream == stream) mStream = null;
            }
            stream.Dispose();
        }

        /// <summary>Writes one output report; does nothing while closed.</summary>
        public void SendData(byte[] report)
        {
            HidStream stream = mStream;
            if (stream == null) return;
            try
            {
                stream.Write(report);
            }
            catch (Exception)
            {
                Close(stream);
            }
        }
    }
}
