/*
 * Runs a single-instance WPF tool that reads an encrypted firmware file, decrypts it with DES in
 * ECB mode, and writes it to a device over the USB HID link held in
 * SGlobalVariable.mUsbCommunication. The start button disables itself and launches a
 * BackgroundWorker. The worker sends the image in chunks of at most 512 bytes, resending each one
 * until the device echoes it back unchanged. It then sends a parameter table and compares all
 * collected echoes with the image. IsUpdateErr is set before the work and cleared only at its
 * successful end, and it decides the message shown on completion, after which the button is
 * enabled again.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.ComponentModel;

using VellaRenShark;
using OffLineUpdate.Properties;

namespace OffLineUpdate
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Its DoWork runs the whole download off the UI thread, while ProgressChanged and
        /// RunWorkerCompleted come back to the window.
        /// </summary>
        private BackgroundWorker bw_MCUpgrade;
        /// <summary>
        /// Taken from the fwpath button when the start button is pressed, then read by the worker.
        /// </summary>
        private String FwFilePatch;
        /// <summary>
        /// True while an update runs or after it fails; only reaching the end of UpdateFw_HID sets
        /// it false.
        /// </summary>
        private Boolean IsUpdateErr = false;
        /// <summary>
        /// Reset to false at the start of each update; the chunk loop and MCUpgrade_SendData stop
        /// as soon as it is true.
        /// </summary>
        private Boolean StopUpgrade = false;
        /// <summary>
        /// Parameter block cut from the decrypted file at offset 16 and sent after the firmware
        /// chunks.
        /// </summary>
        private byte[] ParData;
        /// <summary>
        /// Returns another process with the same process name whose main module is the same
        /// executable path, or null if there is none, so a copy started from another folder is not
        /// counted.
        /// </summary>
        public static Process GetRunningInstance()
        {
            Process currentProcess = Process.GetCurrentProcess();
            string currentFileName = currentProcess.MainModule.FileName;
            Process[] processes =
            Process.GetProcessesByName(currentProcess.ProcessName);
            foreach (Process process in processes)
            {
                if (process.MainModule.FileName == currentFileName)
                    if (process.Id != currentProcess.Id) return process;
            }
            return null;
        }
        public MainWindow()
        {
            // 互斥进程
            if (GetRunningInstance() != null)
            {
                // When another copy is running, this returns before InitializeComponent and before
                // the worker is built.
                Close();
                return;
            }
            InitializeComponent();
	        bw_MCUpgrade = new BackgroundWorker();
	        bw_MCUpgrade.WorkerSupportsCancellation = true;
	        bw_MCUpgrade.WorkerReportsProgress = true;
	        bw_MCUpgrade.DoWork += new DoWorkEventHandler(bw_MCUpdate_DoWork);
	        bw_MCUpgrade.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_MCUpgrade_Completed);
	        bw_MCUpgrade.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);

            // HID setup waits for Loaded because Init receives this window.
            this.Loaded += new RoutedEventHandler(MainWindow_Loaded); 
        }
        void MainWindow_Loaded(object sender, RoutedEventArgs e) 
        {
            ///定义一个时间控件
            System.Windows.Threading.DispatcherTimer TimerSP = new System.Windows.Threading.DispatcherTimer();
            //定义定时周期
            TimerSP.Interval = new TimeSpan(00, 0, 0, 0, 100);//时分秒毫秒
            //定时开关
            TimerSP.IsEnabled = true;
            //定时执行的操作
            TimerSP.Tick += new EventHandler(TimerSP_Tick);
            // A 100 ms timer keeps the link indicator current; the default file is Firmware.txt
            // beside the executable.
            string strPath = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            strPath = strPath + "\\Firmware.txt";
            // The button's Content stores the path, and Button_Click_1 reads it back with
            // ToString.
            fwpath.Content = strPath;
            SGlobalVariable.mUsbCommunication.Init(this);
            SGlobalVariable.mUsbCommunication.Open();
            SGlobalVariable.mUsbCommunication.ComIsComplete += Evnet_IsComComplete;
    	}
        /// <summary>
        /// Polls Hid_LinkF on each tick: red while the link is down, green while it is up.
        /// </summary>
        private void TimerSP_Tick(object sender, EventArgs e)
        {
            if (SGlobalVariable.mUsbCommunication.Hid_LinkF == false)
                i_linkflag.Fill = new SolidColorBrush(Colors.Red);
            else
                i_linkflag.Fill = new SolidColorBrush(Colors.Green);
        }
      
        private void fwpath_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            // Only a confirmed dialog replaces the path; cancelling keeps the previous one.
            Nullable<bool> result = dlg.ShowDialog();
            if (result == true)
            {
                ((Button)sender).Content = dlg.FileName;
            } 
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
		    FwFilePatch = fwpath.Content.ToString();
            if (File.Exists(FwFilePatch) == false)
			{
                System.Windows.MessageBox.Show("File not exist"); 
                return;
			}
            bw_MCUpgrade.RunWorkerAsync();
            // The button stays disabled until bw_MCUpgrade_Completed re-enables it, so a second
            // run cannot start while one is busy.
            B_MC_Update_Start.IsEnabled = false;
        }
        public void Evnet_IsComComplete(byte cmd, byte[] databuf, int datalen)//串口接收完成的回调函数
        {
            if (Dispatcher.Thread != System.Threading.Thread.CurrentThread)//若在主线程未调用该函数
            {//通过调度器来实现跨线程处理
                 // Off the window's thread, the handler re-invokes itself synchronously through
                 // the Dispatcher, so the HID caller waits for the UI thread.
                 this.Dispatcher.Invoke(new HidUsbCommunication.Evnet_ComComplete(Evnet_IsComComplete), cmd, databuf, datalen);//在进程Dispatcher中执行该代理
                return;
            }
        }
        // 解密
        public static byte[] DecryptFile(byte[] inputByteArray, string keyStr)
        {
            // Decrypts the whole buffer in memory; if the write or the final block throws, for
            // example on bad padding, the method returns null instead.
            byte[] rDATA;
            DESCryptoServiceProvider desServer = new DESCryptoServiceProvider();

            //设置密码模式        
            desServer.Mode = CipherMode.ECB;
            //设置密钥        
            desServer.Key = Encoding.ASCII.GetBytes("KEY_HERE");

            //设置缓冲区流        
            MemoryStream msStream = new MemoryStream();

            CryptoStream csStream = new CryptoStream(msStream, desServer.CreateDecryptor(), CryptoStreamMode.Write);
            try
            {
                //写入解密数据流    
                csStream.Write(inputByteArray, 0, inputByteArray.Length);
                //更新缓冲区    
                csStream.FlushFinalBlock();
                //生成解密数据    
                rDATA = msStream.ToArray();
                csStream.Close();
            }
            catch
            {
                rDATA = null;
            }
            msStream.Close();
            return rDATA;
        }
        // 发送从机更新数据
        public Boolean MCUpgrade_SendData(ref byte[] fData, Int32 fLoc, Int32 wLoc, Int32 sLen, ref byte[] filestrem_rec)
		{
			// Packet layout, for wLoc 0x00012345 and sLen 512: buf[0]=0x45, buf[1]=0x23,
			// buf[2]=0x00, buf[3]=0x02, data at 4..515, then buf[516]=0x01 and buf[517]=0x00.
			byte[] buf = new byte[sLen + 6];
            buf[0] = (byte)((wLoc >> 0) & 0xff);
            buf[1] = (byte)((wLoc >> 8) & 0xff);
            buf[sLen + 4] = (byte)((wLoc >> 16) & 0xff);
            buf[sLen + 5] = (byte)((wLoc >> 24) & 0xff);
			buf[2] = (byte)((sLen << 0)& 0xff);
			buf[3] = (byte)((sLen  >> 8)& 0xff);
			Array.Copy(fData, fLoc, buf, 4, sLen);
			int i, j;
			int retry = 0;
			Boolean CompareOK = false;
			int maxRetry = 30;
          
            // Each attempt clears UpdateRecData, sends, then polls 10 times at 100 ms, so about
            // one second per attempt and at most 30 attempts.
            do
			{
                SGlobalVariable.mUsbCommunication.UpdateRecData = null;
                SGlobalVariable.mUsbCommunication.SenderPackToUsart(ref buf,SGlobalVariable.CI_UpdataMC, buf.Length);
			    for (i = 0; i < 10; i++)
			    {
                    if (SGlobalVariable.mUsbCommunication.UpdateRecData != null)
					    break;
				    Thread.Sleep(100);
				}
				CompareOK = false;
                if (SGlobalVariable.mUsbCommunication.UpdateRecData != null)
				{
					CompareOK  = true;
					// A reply counts only if every data byte from offset 4 matches what was sent;
					// the echoed bytes are copied out even on a mismatch.
					for (j = 0; j < sLen; j++)
					{
                        if (buf[j+4] != SGlobalVariable.mUsbCommunication.UpdateRecData[j+4])
							CompareOK  = false;
                        filestrem_rec[j] = SGlobalVariable.mUsbCommunication.UpdateRecData[j + 4];
					}
				}
				retry++;
				// A stop request returns false at once, without the error box.
				if(StopUpgrade == true)
					return false;
            } while (((retry < maxRetry) && (CompareOK == false)));

            if ((retry == maxRetry) && (CompareOK == false))//如果重试次数超过最大，则退出过程
                System.Windows.MessageBox.Show(this.FindResource("ContentUpdateErr") as string, "Firmware", MessageBoxButton.OK, MessageBoxImage.Error); 
            return CompareOK;
		}

        public void UpdateFw_HID(byte[] fwdata_Dec)
        {
            /********************************/
            /* 更新从机程序。通过HID方式更新 */
            /********************************/
            
            byte[] fileStream_receiver = new byte[1024];

			// Largest data length per packet; frames carry 6 extra bytes.
			int frm_adj = 512;
 
            uint flash_type = 0;
            UInt16 erase_size = 0;
            UInt16 para_size = 0;
            byte[] fwdata_byt;

            StopUpgrade = false;
        
            try
            {
                // A null result makes the BitConverter reads throw, which lands in the catch below
                // and ends the update.
                fwdata_Dec = DecryptFile(fwdata_Dec,"");
                // The header holds magic at 0, image length at 4, flash type at 8, erase size at
                // 12 and parameter size at 14.
                uint bin_magic = BitConverter.ToUInt32(fwdata_Dec,0);
                uint bin_length = BitConverter.ToUInt32(fwdata_Dec,4);
                flash_type = BitConverter.ToUInt32(fwdata_Dec, 8);
                erase_size = BitConverter.ToUInt16(fwdata_Dec, 12);
                para_size = BitConverter.ToUInt16(fwdata_Dec, 14);
                // 数据提取
                fwdata_byt = new Byte[bin_length];
                // The image starts at 16 + 2048, so a bin_length of 1000 copies bytes 2064..3063.
                Array.Copy(fwdata_Dec, 16 + 2048, fwdata_byt, 0, bin_length);
                // 参数数据提取 
                this.ParData = new byte[para_size];
  
                Array.Copy(fwdata_Dec, 16  , ParData, 0, para_size);
              
                // The first SysEEPRom.Length*4 bytes of parameter data are copied raw into
                // SysEEPRom, but only when the block is at least that long.
                if (para_size >= SGlobalVariable.SysEEPRom.Length * 4)
                {
                    IntPtr pt = Marshal.UnsafeAddrOfPinnedArrayElement(SGlobalVariable.SysEEPRom, 0);
                    Marshal.Copy(ParData, 0, pt, SGlobalVariable.SysEEPRom.Length * 4);
                }
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show(this.FindResource("ContentUpdateErr") as string, "Firmware", MessageBoxButton.OK, MessageBoxImage.Error); 
                return;
            }

            byte[] fwdata_bytTemp;
            // A length of 1001 becomes 1002, and the extra byte stays zero.
            if (fwdata_byt.Length % 2 > 0)//数据必须偶数字节
                fwdata_bytTemp = new byte[fwdata_byt.Length + 1];
            else
                fwdata_bytTemp = new byte[fwdata_byt.Length];
            Array.Copy(fwdata_byt, fwdata_bytTemp, fwdata_byt.Length);
            byte[] fileStream_bf = new byte[fwdata_bytTemp.Length];

            // 发送*.bin固件数据
            int i = 0;
            // Each chunk's device address equals its offset in the image. With 1002 bytes, chunks
            // of 512 and 490 report progress 51 and then 100.
            while ((i < fwdata_bytTemp.Length) && (StopUpgrade == false))
            {
                int Len = fwdata_bytTemp.Length - i;
                if (Len > frm_adj)
                    Len = frm_adj;
                // A failed chunk returns with IsUpdateErr still true.
                if (MCUpgrade_SendData(ref fwdata_bytTemp, i, i, Len, ref fileStream_receiver) == false)
                    return;
  
                // Echoed bytes are collected at the same offset for the final comparison.
                Array.Copy(fileStream_receiver,0, fileStream_bf, i, Len);
                i = i + Len;
                double progress = ((double)i / fwdata_bytTemp.Length);
                progress = progress * 100.0;
                bw_MCUpgrade.ReportProgress((int)progress);
            }

            // 发送PAR表数据
            int typeAddr = erase_size - (int)flash_type;
            if (para_size != 0)
            {
                if (MCUpgrade_SendData(ref ParData, 0, typeAddr, para_size, ref fileStream_receiver) == false)
                    return;
            }

            #region 从PAR
            //对接收到的从机数据进行比较
            for (i = 0; i < fileStream_bf.Length; i++)
            {
                // The first mismatch shows the error text with its index appended and returns with
                // IsUpdateErr still true.
                if (fileStream_bf[i] != fwdata_bytTemp[i])
                {
                    System.Windows.MessageBox.Show((this.FindResource("ContentUpdateErr") as string) + i, "Firmware", MessageBoxButton.OK, MessageBoxImage.Error); 
                    i = fileStream_bf.Length + 4;

                    return;
                }
            }

            #endregion

            fileStream_bf[0] = 0xff;
            fileStream_bf[1] = 0xff;
            fileStream_bf[2] = 0xff;
            fileStream_bf[3] = 0xff;
            // This is the only place that clears IsUpdateErr.
            IsUpdateErr = false;
        }

        // 1. read firmware bin data;
        // 2. Decrypt bin data;
        // 3. Download MC
        private void bw_MCUpdate_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // IsUpdateErr is set first, so a failed read, any early return or an exception all
                // count as failure.
                byte[] fwdata_byt = File.ReadAllBytes(FwFilePatch);
                IsUpdateErr = true; // UpdateFw_HID 整个更新完成后才清除
                UpdateFw_HID(fwdata_byt);//判断配置文件，通过HID升级静态库
            }
            catch (Exception)
            {
                IsUpdateErr = true;
            }
        }
        void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The bar becomes visible on the first progress report.
            PB_UpdateFw.Visibility = System.Windows.Visibility.Visible;
            PB_UpdateFw.Value = e.ProgressPercentage;
        }
        void bw_MCUpgrade_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            // Shows the result, then re-enables the start button that Button_Click_1 disabled.
            if(IsUpdateErr == true)
                System.Windows.MessageBox.Show("Update fail,please try again.");
            else
                System.Windows.MessageBox.Show("Update complete");
            B_MC_Update_Start.IsEnabled = true;
        }
    }
}
