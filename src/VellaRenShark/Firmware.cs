using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace VellaRenShark
{
    /// <summary>
    /// Writes the .sfw firmware file at BinFilePatch to the controller over the USB link, the way
    /// the offline update does: 16-byte header (magic, length, flash type, erase size, parameter
    /// size), parameter table at 16, firmware at 16 + 2048.
    /// </summary>
    public static class Firmware
    {
        public delegate void ProgressChangedEvent(int Progress);
        public static ProgressChangedEvent ReportProgress;
        public static string BinFilePatch;

        public static void UpgradeByHid()
        {
            byte[] fwdata, pardata;
            int typeAddr;
            try
            {
                byte[] fwdata_Dec = OffLineUpdate.MainWindow.DecryptFile(File.ReadAllBytes(BinFilePatch), "");
                uint bin_length = BitConverter.ToUInt32(fwdata_Dec, 4);
                typeAddr = BitConverter.ToUInt16(fwdata_Dec, 12) - (int)BitConverter.ToUInt32(fwdata_Dec, 8);
                pardata = new byte[BitConverter.ToUInt16(fwdata_Dec, 14)];
                Array.Copy(fwdata_Dec, 16, pardata, 0, pardata.Length);
                fwdata = new byte[bin_length + bin_length % 2];//数据必须偶数字节
                Array.Copy(fwdata_Dec, 16 + 2048, fwdata, 0, bin_length);
            }
            catch (Exception)
            {
                ShowUpdateErr();
                return;
            }

            // 发送*.bin固件数据, the bar goes on from the download's 10 to 100
            for (int i = 0; i < fwdata.Length; i += 512)
            {
                int Len = Math.Min(512, fwdata.Length - i);
                if (!SendData(fwdata, i, i, Len))
                    return;
                if (ReportProgress != null)
                    ReportProgress(10 + (int)(90.0 * (i + Len) / fwdata.Length));
            }
            // 发送PAR表数据
            if (pardata.Length != 0)
                SendData(pardata, 0, typeAddr, pardata.Length);
        }

        /// <summary>
        /// One CI_UpdataMC block: address bytes 0-1, length, data, address bytes 2-3. Resent until
        /// the controller echoes the same data, 30 tries at the most.
        /// </summary>
        private static bool SendData(byte[] fData, int fLoc, int wLoc, int sLen)
        {
            byte[] buf = new byte[sLen + 6];
            buf[0] = (byte)wLoc;
            buf[1] = (byte)(wLoc >> 8);
            buf[2] = (byte)sLen;
            buf[3] = (byte)(sLen >> 8);
            buf[sLen + 4] = (byte)(wLoc >> 16);
            buf[sLen + 5] = (byte)(wLoc >> 24);
            Array.Copy(fData, fLoc, buf, 4, sLen);
            for (int retry = 0; retry < 30; retry++)
            {
                SGlobalVariable.mUsbCommunication.UpdateRecData = null;
                SGlobalVariable.mUsbCommunication.SenderPackToUsart(ref buf, SGlobalVariable.CI_UpdataMC, buf.Length);
                for (int i = 0; i < 10 && SGlobalVariable.mUsbCommunication.UpdateRecData == null; i++)
                    Thread.Sleep(100);
                byte[] rec = SGlobalVariable.mUsbCommunication.UpdateRecData;
                if (rec != null && rec.Length >= sLen + 4 && rec.Skip(4).Take(sLen).SequenceEqual(buf.Skip(4).Take(sLen)))
                    return true;
            }
            ShowUpdateErr();
            return false;
        }

        private static void ShowUpdateErr()
        {
            MessageBox.Show(Application.Current.Resources.MergedDictionaries[0]["ContentUpdateErr"].ToString(), "Firmware", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
