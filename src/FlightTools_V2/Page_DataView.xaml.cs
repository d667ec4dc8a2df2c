/*
 * Shows the latest flight-controller telemetry held in SGlobalVariable.RecordData and sends
 * calibration commands to the board. showdata copies RC channel values into sliders and labels,
 * formats the gyro, accelerometer, magnetometer and attitude readings, and drives the attitude
 * dashboard. It also treats RcInput[9] as a calibration state that picks a prompt text and a
 * joystick picture. The two button handlers ask for confirmation and then hand a command packet to
 * the shared USB communication object. The page keeps no data of its own, so showdata must be
 * called again for the view to change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using VellaRenShark;

namespace FlightTools_V2
{
    /// <summary>
    /// Page_DataView.xaml 的交互逻辑
    /// </summary>
    public partial class Page_DataView : Page
    {
        public Page_DataView()
        {
            InitializeComponent();
            // The calibration picture stays hidden until showdata sees a calibration state that
            // needs it.
            img_cailbration_tip.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Takes a fresh snapshot from the shared record on each call and caches nothing on the
        /// page.
        /// </summary>
        public void showdata()
        {
            // control data
            this.s_Pitch.Value = SGlobalVariable.RecordData.RcInput[0] / 10 + 50;
            this.s_Roll.Value = SGlobalVariable.RecordData.RcInput[1] / 10 + 50;
            // Throttle gets no offset, unlike the centred sticks; for example a reading of 200
            // becomes 20 here but 70 on the pitch slider.
            this.s_Thr.Value = SGlobalVariable.RecordData.RcInput[2] / 10 + 0;
            this.s_Yaw.Value = SGlobalVariable.RecordData.RcInput[3] / 10 + 50;
            // The two auxiliary sliders use an offset of 60 instead of 50.
            this.s_CH5.Value = SGlobalVariable.RecordData.RcInput[4] / 10 + 60;
            this.s_CH6.Value = SGlobalVariable.RecordData.RcInput[5] / 10 + 60;

            // Indices 10 to 16 are shown as raw numbers in labels, separate from the scaled slider
            // entries 0 to 5.
            l_ch1.Content = SGlobalVariable.RecordData.RcInput[10].ToString();
            l_ch2.Content = SGlobalVariable.RecordData.RcInput[11].ToString();
            l_ch3.Content = SGlobalVariable.RecordData.RcInput[12].ToString();
            l_ch4.Content = SGlobalVariable.RecordData.RcInput[13].ToString();
            l_ch5.Content = SGlobalVariable.RecordData.RcInput[14].ToString();
            l_ch6.Content = SGlobalVariable.RecordData.RcInput[15].ToString();
            l_ch7.Content = SGlobalVariable.RecordData.RcInput[16].ToString(); 

            // Gyro and attitude values get one decimal place, while accelerometer and magnetometer
            // values get three.
            L_gx.Content = SGlobalVariable.RecordData.fGyroX.ToString("F1");
            L_gy.Content = SGlobalVariable.RecordData.fGyroY.ToString("F1");
            L_gz.Content = SGlobalVariable.RecordData.fGyroZ.ToString("F1");
            L_ax.Content = SGlobalVariable.RecordData.fAccX.ToString("F3");
            L_ay.Content = SGlobalVariable.RecordData.fAccY.ToString("F3");
            L_az.Content = SGlobalVariable.RecordData.fAccZ.ToString("F3");
            L_mx.Content = SGlobalVariable.RecordData.fMagX.ToString("F3");
            L_my.Content = SGlobalVariable.RecordData.fMagY.ToString("F3");
            L_mz.Content = SGlobalVariable.RecordData.fMagZ.ToString("F3");
            L_att_x.Content = SGlobalVariable.RecordData.fAttX.ToString("F1");
            L_att_y.Content = SGlobalVariable.RecordData.fAttY.ToString("F1");
            L_att_z.Content = SGlobalVariable.RecordData.fAttZ.ToString("F1");

            // The dashboard takes the same three attitude angles that the labels show.
            AttDashBoard.SetAttAngle(SGlobalVariable.RecordData.fAttX,
                SGlobalVariable.RecordData.fAttY, SGlobalVariable.RecordData.fAttZ);

            // rc state udparse
            if (SGlobalVariable.RecordData.RcInput[9] > 0) this.B_CailbrationRc.IsEnabled = false;
            else this.B_CailbrationRc.IsEnabled = true;
            // The picture is made visible first so each calibration case only has to set its
            // image. The default branch hides it again, so any value other than 3, 4 or 5 leaves
            // no prompt.
            this.img_cailbration_tip.Visibility = System.Windows.Visibility.Visible;
            // Each step text comes from the first merged resource dictionary, so its language
            // follows whichever dictionary is loaded there. It is prefixed with the step number 1
            // to 3.
            switch (SGlobalVariable.RecordData.RcInput[9])
            {
                case 3:
                    l1.Content = "1:" + Application.Current.Resources.MergedDictionaries[0]["LS_RcState1"].ToString();
                    // The pack URI loads the joystick image from the application's Resource
                    // folder, and a new BitmapImage is built on every call while this state lasts.
                    img_cailbration_tip.Source = new BitmapImage(new Uri("pack://application:,,,/Resource/JoyStickTop.png"));
                    break;
                case 4:
                    l1.Content = "2:" + Application.Current.Resources.MergedDictionaries[0]["LS_RcState2"].ToString();
                    img_cailbration_tip.Source = new BitmapImage(new Uri("pack://application:,,,/Resource/JoyStickBottom.png"));
                    break;
                case 5:
                    l1.Content = "3:" + Application.Current.Resources.MergedDictionaries[0]["LS_RcState3"].ToString();
                    img_cailbration_tip.Source = new BitmapImage(new Uri("pack://application:,,,/Resource/JoyStickMiddle.png"));
                    break;
                default:
                    l1.Content = "";
                    this.img_cailbration_tip.Visibility = System.Windows.Visibility.Hidden;
                    break;
            }
        }

        private void Button_Click_CailbrationRc(object sender, RoutedEventArgs e)
        {
            // Answering No returns before anything is sent.
            if (MessageBox.Show(Application.Current.Resources.MergedDictionaries[0]["LS_StartToCailbration"].ToString(), "", MessageBoxButton.YesNo) == MessageBoxResult.No) return;
            Byte[] tp_buffer = new Byte[1];
            // A one-byte buffer is passed with a final argument of 0 for this command.
            SGlobalVariable.mUsbCommunication.SenderPackToUsart(ref tp_buffer, SGlobalVariable.CI_CalibrationRc, 0);
        }

        private void Button_Click_CailbrationIMU(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Application.Current.Resources.MergedDictionaries[0]["LS_StartToCailbration"].ToString(), "", MessageBoxButton.YesNo) == MessageBoxResult.No) return;
            // Unlike the RC command, this one sends a three-byte buffer starting with 3 and a
            // final argument of 1.
            Byte[] tp_buffer = new Byte[3] { 3, 0, 0 };
            SGlobalVariable.mUsbCommunication.SenderPackToUsart(ref tp_buffer, SGlobalVariable.CI_Calibrate1, 1);
        }
    }
}
