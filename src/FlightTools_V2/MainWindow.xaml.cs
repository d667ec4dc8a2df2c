/*
 * Connects the one ParameterLogic to the pages and the USB link to both. ParameterLogic calls
 * ShowParameter to fill the pages and GetParameter to read them back. Every received packet is
 * handled on the UI thread, goes to ParameterLogic, and, when it is recorded data, also reaches
 * the data view. The link is opened only once the window has loaded, and from then on a 500 ms
 * timer asks for parameters while the device is connected.
 */
using System;
using System.Windows;
using System.Windows.Threading;

using VellaRenShark;

namespace FlightTools_V2
{
    /// <summary>
    /// Holds the pages, the one ParameterLogic and the USB link's receive handler.
    /// </summary>
    public partial class MainWindow : Window
    {
        private ParameterLogic mParameterLogic = new ParameterLogic();

        public MainWindow()
        {
            InitializeComponent();
            // The callbacks are wired before Loaded subscribes to the link, so ParameterLogic has
            // its pages before any packet arrives.
            mParameterLogic.L_State_MsgOut = L_State;
            mParameterLogic.UpdateParamterToUI += ShowParameter;
            mParameterLogic.UpdateParamterFromUI += GetParameter;
            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);
        }

        bool ShowParameter(bool SaveReq, ref SGlobalVariable.tSimpleFcParameter pLoc, ref SGlobalVariable.tSimpleFcParameter pCom)
        {
            P_frame.ShowParameter(SaveReq, ref pLoc, ref pCom);
            P_set_base.ShowParameter(SaveReq, ref pLoc, ref pCom);
            P_Security.ShowParameter(SaveReq, ref pLoc, ref pCom);
            P_Firmware.ShowParameter(SaveReq, ref pLoc, ref pCom);
            return true;
        }

        /// <summary>
        /// The pages are read in the same order as ShowParameter fills them; P_Firmware is filled
        /// but not read.
        /// </summary>
        bool GetParameter(bool SaveReq, ref SGlobalVariable.tSimpleFcParameter pLoc, ref SGlobalVariable.tSimpleFcParameter pCom)
        {
            P_frame.GetParameter(SaveReq, ref pLoc, ref pCom);
            P_set_base.GetParameter(SaveReq, ref pLoc, ref pCom);
            P_Security.GetParameter(SaveReq, ref pLoc, ref pCom);
            return true;
        }

        void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            SGlobalVariable.mUsbCommunication.Init(this);
            SGlobalVariable.mUsbCommunication.Open();
            SGlobalVariable.mUsbCommunication.ComIsComplete += Evnet_IsComComplete;

            // The motor test is only sampled by this periodic read.
            DispatcherTimer TimerRead = new DispatcherTimer();
            TimerRead.Interval = new TimeSpan(0, 0, 0, 0, 500);
            // A DispatcherTimer ticks on the UI thread, and Hid_LinkF is false while the port is
            // closed, so no read is asked for while the controller is unplugged.
            TimerRead.Tick += (s, a) => { if (SGlobalVariable.mUsbCommunication.Hid_LinkF) mParameterLogic.ReadParameter(P_frame.MotorTestRequrest); };
            TimerRead.IsEnabled = true;
        }

        public void Evnet_IsComComplete(byte cmd, byte[] databuf, int datalen)
        {
            // ComIsComplete is raised on the reading thread; Invoke runs this method again on the
            // UI thread and blocks the reader until it returns, so packets are handled one at a
            // time and in order.
            if (Dispatcher.Thread != System.Threading.Thread.CurrentThread)
            {
                this.Dispatcher.Invoke(new HidUsbCommunication.Evnet_ComComplete(Evnet_IsComComplete), cmd, databuf, datalen);
                return;
            }
            mParameterLogic.Evnet_IsReceiveEvent(cmd, ref databuf, datalen);
            // A null result from BytesToStruts keeps the previous RecordData and leaves the view
            // as it was.
            if (cmd == SGlobalVariable.CI_RecordData)
            {
                object rd = ParameterLogic.BytesToStruts(databuf, 0, typeof(SGlobalVariable.tRecordData));
                if (rd == null) return;
                SGlobalVariable.RecordData = (SGlobalVariable.tRecordData)rd;
                P_DataView.showdata();
            }
        }

        private void B_Save_Click(object sender, RoutedEventArgs e)
        {
            mParameterLogic.WriteParameter();
        }

        private void B_OffLineUpdate_Click(object sender, RoutedEventArgs e)
        {
            new OffLineUpdate.MainWindow().Show();
        }
    }
}
