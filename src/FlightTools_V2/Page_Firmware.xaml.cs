/*
 * Shows the connected board's firmware and hardware versions, flight time and device name, looks
 * up matching firmware online, and downloads and flashes it. ShowParameter builds Dev_NameString
 * from the board data and then starts a background worker that fetches an XML text. DecodeFwInf
 * uses that name to fill the Fw_Web_* fields, which are read later. The update button starts a
 * second worker that downloads Fw_Web_Path to a local file and passes it to Firmware.UpgradeByHid,
 * whose progress callbacks return through the same worker to the progress bar. The OSD button only
 * sends a command over the shared USB link.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.IO;
using System.Net;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Threading;
using System.Windows.Resources;
using System.Diagnostics;
using System.Xml;

using VellaRenShark;

namespace FlightTools_V2
{
    /// <summary>
    /// Page_Firmware.xaml 的交互逻辑
    /// </summary>
    public partial class Page_Firmware : Page
    {

        /// <summary>
        /// These fields are written on the lookup worker's thread and read by the completed handler
        /// and the update worker. Fw_Web_Path stays null if no lookup has yet found a path.
        /// </summary>
        private string Fw_Web_Ver;
        private string Fw_Web_Des_cn;
        private string Fw_Web_Des_en;
        private string Fw_Web_Path;
        private string Fw_Web_Xml;

        /// <summary>
        /// Both workers are created on first use and then reused. bw_UpdateFirmware is public, and
        /// CallBack_ProgressChanged also calls its ReportProgress.
        /// </summary>
        private BackgroundWorker bw_GetFirmwareInf;
        public BackgroundWorker bw_UpdateFirmware;

        /// <summary>
        /// Key for the XML lookup, in the form name_hw_mid, which ShowParameter sets before the
        /// lookup worker runs.
        /// </summary>
        private string Dev_NameString;

        private void DecodeFwInf(string xmlstr)
        {
            try
            {
                // The lookup takes two steps. The device node gives FwPath and the name of a
                // description node under the same root, and that node holds Ver, Des_en and
                // Des_cn.
                string rootpath = "/SharkFcFw/" + Dev_NameString;
                XmlDocument tp_xml_doc = new XmlDocument();
                // With no resolver, the document cannot load external DTDs or entities while
                // parsing.
                tp_xml_doc.XmlResolver = null;
                tp_xml_doc.LoadXml(xmlstr);
                Fw_Web_Path = tp_xml_doc.SelectSingleNode(rootpath + "/FwPath").InnerText;
                rootpath = "/SharkFcFw/" + tp_xml_doc.SelectSingleNode(rootpath + "/FwDes").InnerText;
                Fw_Web_Ver = tp_xml_doc.SelectSingleNode(rootpath + "/Ver").InnerText;
                Fw_Web_Des_en = tp_xml_doc.SelectSingleNode(rootpath + "/Des_en").InnerText;
                Fw_Web_Des_cn = tp_xml_doc.SelectSingleNode(rootpath + "/Des_cn").InnerText;
            }
            catch (Exception)
            {
                // Any failure replaces both descriptions with the LS_NoFw string. This includes a
                // missing node, whose InnerText access throws, and text that is not XML.
                // Fw_Web_Path and Fw_Web_Ver keep whatever they held when the error occurred.
                Fw_Web_Des_cn = Application.Current.Resources.MergedDictionaries[0]["LS_NoFw"].ToString();
                Fw_Web_Des_en = Application.Current.Resources.MergedDictionaries[0]["LS_NoFw"].ToString();
            }

        }

        private void bw_GetFwInfCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // Runs after the lookup worker finishes, and only the English description is
                // shown.
                this.tb_fw_web.Text = Fw_Web_Des_en;
            }
            catch (Exception error)
            {
                this.tb_fw_web.Text = error.ToString();
            }
        }

        /// <summary>
        /// Runs on a worker thread. GetTxtByURL returns an empty string on any network error, which
        /// is not valid XML, so DecodeFwInf then takes its fallback path.
        /// </summary>
        private void bw_GetFirmwareInformation(object sender, DoWorkEventArgs e)
        {
            string path1 = "http://www.firmware-updates.example/upload/FwInf_V2.txt";
            Fw_Web_Xml = GetTxtByURL(path1);
            DecodeFwInf(Fw_Web_Xml);
        }

        private void bw_UpdateFw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Receives both the download progress and the HID upgrade progress, which
            // BackgroundWorker delivers on the UI thread.
            this.Progressbar1.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Nothing runs after the update finishes, so the bar keeps its last value.
        /// </summary>
        private void bw_UpdateFw_Completed(object sender, RunWorkerCompletedEventArgs e)
        {

        }

        /// <summary>
        /// Handed to Firmware as its progress delegate, so the flashing stage reports through
        /// bw_UpdateFirmware and reaches the progress bar on the UI thread.
        /// </summary>
        private void CallBack_ProgressChanged(int Progress)
        {
            bw_UpdateFirmware.ReportProgress(Progress);
        }

        private void bw_UpdateFw_DoWork(object sender, DoWorkEventArgs e)
        {
            // The download is saved as Fw.sfw next to the running executable, overwriting any
            // earlier file.
            string PatchBinPath = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\Fw.sfw";
            try
            {
                WebRequest wr = WebRequest.Create(Fw_Web_Path);
                // The 5000 ms timeout covers getting the response, not reading the body.
                wr.Timeout = 5000;
                using HttpWebResponse rp = (HttpWebResponse)wr.GetResponse();
                Stream stream = rp.GetResponseStream();
                int len;

                // The whole image is collected in memory before anything is written to disk.
                MemoryStream buffer = new MemoryStream();
                byte[] data = new byte[2048]; //2k
                int k = 0;
                double p;
                while ((len = stream.Read(data, 0, data.Length)) > 0)
                {
                    buffer.Write(data, 0, len);
                    k += len;
                    // Math.Max keeps the ratio at most 1, and an unknown length of -1 gives 100.
                    // Dividing by 10 then maps the download onto 0 to 10 of the bar; for example,
                    // 51200 of 102400 bytes reports 5.
                    p = ((double)k / Math.Max(k, rp.ContentLength)) * 100.0;
                    p = p / 10;
                    bw_UpdateFirmware.ReportProgress((int)p);
                }
                stream.Close();
                File.WriteAllBytes(PatchBinPath, buffer.ToArray());
            }
            catch (Exception error)
            {
                // On any download or write error, the message is shown and flashing is skipped.
                MessageBox.Show(error.ToString());
                return;
            }

            // Firmware's static path and callback are set before UpgradeByHid, which still runs on
            // this worker thread.
            Firmware.BinFilePatch = PatchBinPath;
            Firmware.ReportProgress = new Firmware.ProgressChangedEvent(CallBack_ProgressChanged);
            Firmware.UpgradeByHid();
        }

        public Page_Firmware()
        {
            InitializeComponent();
        }

        public void ShowParameter(bool SaveReq, ref SGlobalVariable.tSimpleFcParameter par, ref SGlobalVariable.tSimpleFcParameter pCom)
        {
            // Firmware is shown as Ver_fw.BuildTime and hardware as Ver_hw.Ver_mid.
            this.L_FW.Content = par.Ver_fw.ToString() + "." + par.BuildTime.ToString();
            this.l_HW.Content = par.Ver_hw.ToString() + "." + par.Ver_mid.ToString();
            this.L_FT.Content = (par.FlyTime / 60).ToString("F1") + "min";

            // The product name bytes are decoded with the system default code page and cut at the
            // first NUL, so any padding after the name is dropped.
            string tp_DevStr = System.Text.Encoding.Default.GetString(par.ProductName, 0, par.ProductName.Length);
            int tp_end = tp_DevStr.IndexOf('\0');
            if (tp_end >= 0) tp_DevStr = tp_DevStr.Remove(tp_end);
            this.L_DEV_Name.Content = tp_DevStr + "," + par.DevId.ToString();
            // DecodeFwInf looks up this name, so it is set before the lookup worker is started
            // below.
            this.Dev_NameString = tp_DevStr + "_" + par.Ver_hw.ToString() + "_" + par.Ver_mid.ToString();

            this.L_OSD.Content = pCom.OsdVer.ToString();
            // Bit 0x80 flags a pending OSD update and the low seven bits give its value; for
            // example, 0x85 appends update:5.
            if ((pCom.OsdUpdatePre & 0x80) == 0x80) this.L_OSD.Content += "----------update:" + (pCom.OsdUpdatePre & 0x7F).ToString();

            if (bw_GetFirmwareInf == null)
            {
                bw_GetFirmwareInf = new BackgroundWorker();
                bw_GetFirmwareInf.WorkerSupportsCancellation = true;
                bw_GetFirmwareInf.WorkerReportsProgress = true;
                bw_GetFirmwareInf.DoWork += new DoWorkEventHandler(bw_GetFirmwareInformation);
                bw_GetFirmwareInf.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_GetFwInfCompleted);
            }
            // If a lookup is still running, the call is skipped, so repeated refreshes do not
            // queue extra requests.
            if (!bw_GetFirmwareInf.IsBusy)
                bw_GetFirmwareInf.RunWorkerAsync();
        }

        /// <summary>
        /// Leaves both parameter structures unchanged.
        /// </summary>
        public void GetParameter(ref SGlobalVariable.tSimpleFcParameter par, ref SGlobalVariable.tSimpleFcParameter pCom)
        {
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Declining returns before the worker is created or started.
            if (MessageBox.Show(Application.Current.Resources.MergedDictionaries[0]["Str_Public_UpdatefwConfirm"].ToString(), "update firmware", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return;
            if (bw_UpdateFirmware == null)
            {
                bw_UpdateFirmware = new BackgroundWorker();
                bw_UpdateFirmware.WorkerSupportsCancellation = true;
                bw_UpdateFirmware.WorkerReportsProgress = true;
                bw_UpdateFirmware.DoWork += new DoWorkEventHandler(bw_UpdateFw_DoWork);
                bw_UpdateFirmware.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_UpdateFw_Completed);
                bw_UpdateFirmware.ProgressChanged += new ProgressChangedEventHandler(bw_UpdateFw_ProgressChanged);
            }

            // A click while an update is running does nothing.
            if (!bw_UpdateFirmware.IsBusy)
            {
                bw_UpdateFirmware.RunWorkerAsync();
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Application.Current.Resources.MergedDictionaries[0]["Str_Public_UpdateOsdConfirm"].ToString(), "update osd", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return;
            Byte[] tp_buffer = new Byte[1];
            // Sends the OSD update command with a one-byte buffer and a final argument of 0, and
            // no progress is tracked for it.
            SGlobalVariable.mUsbCommunication.SenderPackToUsart(ref tp_buffer, SGlobalVariable.CI_UpdateOsd, 0);
        }

        /// <summary>
        /// Returns the whole response body decoded with the system default encoding. Any error,
        /// including the 5000 ms response timeout, returns an empty string instead.
        /// </summary>
        private string GetTxtByURL(string Host)
        {
            string txt;
            try
            {
                WebRequest wr = WebRequest.Create(Host);
                wr.Timeout = 5000;
                using HttpWebResponse rp = (HttpWebResponse)wr.GetResponse();
                Stream stream = rp.GetResponseStream();
                StreamReader sr = new StreamReader(stream, Encoding.Default);
                txt = sr.ReadToEnd();
                stream.Close();
                sr.Close();
            }
            catch (Exception)
            {
                return "";
            }

            return txt;
        }
    }
}
