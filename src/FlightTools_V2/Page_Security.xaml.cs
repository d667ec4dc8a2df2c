/*
 * Binds a flight-controller parameter record to this page's safety controls: alarm and landing
 * voltages, height, distance and return-home limits, joystick scale, maximum speed, five mode
 * slots and the low-voltage return flag. ShowParameter fills the controls from a record, and
 * GetParameter writes them back into one. ModeMapNameList and ModeMapVal are parallel tables that
 * translate between stored mode bytes and combo-box indexes. The constructor localises the names
 * before it fills the combo boxes, so the box items and the later label text use the same strings.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using VellaRenShark;
using System.Windows.Threading;  

namespace FlightTools_V2
{
    /// <summary>
    /// Interaction logic for Page_Security.xaml
    /// </summary>
    public partial class Page_Security : System.Windows.Controls.Page
    {
        /// <summary>
        /// The five mode combo boxes, in the same order as ModeCtrMap entries 0 to 4 used by
        /// ShowParameter and GetParameter.
        /// </summary>
        private ComboBox[] cb_ModeMap = null;
        /// <summary>
        /// Display names, index-aligned with ModeMapVal. Because the array is static, the localised
        /// text written by any constructor is shared by every instance.
        /// </summary>
        private static string[] ModeMapNameList = new string[] { "Manual", "Balance", "Altitude", "GPS", "Cruise", "AOC", "Circular", "GoHome", "NONE" };
        /// <summary>
        /// Stored mode bytes, one per name at the same index. GetModeIndex searches this array, and
        /// GetParameter indexes it by the selected combo position.
        /// </summary>
        private static byte[] ModeMapVal = new byte[] { 0, 1, 2, 4, 8, 16, 32, 64, 128 };

        public Page_Security()
        {
            InitializeComponent();

            // Each entry is replaced with text from the first merged resource dictionary. The
            // hard-coded names only stand until the first page is built.
            ModeMapNameList[0] = Application.Current.Resources.MergedDictionaries[0]["LS_Manual"].ToString();
            ModeMapNameList[1] = Application.Current.Resources.MergedDictionaries[0]["LS_Balance"].ToString();
            ModeMapNameList[2] = Application.Current.Resources.MergedDictionaries[0]["LS_Altitude"].ToString();
            ModeMapNameList[3] = Application.Current.Resources.MergedDictionaries[0]["LS_GPS"].ToString();
            ModeMapNameList[4] = Application.Current.Resources.MergedDictionaries[0]["LS_Cruise"].ToString();
            ModeMapNameList[5] = Application.Current.Resources.MergedDictionaries[0]["LS_AOC"].ToString();
            ModeMapNameList[6] = Application.Current.Resources.MergedDictionaries[0]["LS_Circular"].ToString();
            ModeMapNameList[7] = Application.Current.Resources.MergedDictionaries[0]["LS_GoHome"].ToString();
            ModeMapNameList[8] = Application.Current.Resources.MergedDictionaries[0]["LS_NONE"].ToString();


            if (cb_ModeMap == null)
            {
                cb_ModeMap = new ComboBox[] { cb_CH5_A, cb_CH5_B, cb_CH5_C, cb_CH6_B, cb_CH6_C };
                // Starting selection for each box, given as an index into ModeMapNameList. For
                // example, 1 selects Balance and 7 selects GoHome.
                int[] modeMapDefault = new int[] { 1, 2, 3, 6, 7 };

                for (int MapID = 0; MapID < cb_ModeMap.Length; MapID++)
                {
                    for (int num = 0; num < ModeMapNameList.Length; num++)
                        cb_ModeMap[MapID].Items.Add(ModeMapNameList[num]);
                    // Every box receives all nine names, so any SelectedIndex from 0 to 8 is valid
                    // for ModeMapVal.
                    cb_ModeMap[MapID].SelectedIndex = modeMapDefault[MapID];
                    cb_ModeMap[MapID].HorizontalAlignment = HorizontalAlignment.Center;
                    cb_ModeMap[MapID].VerticalAlignment = VerticalAlignment.Center;
                    cb_ModeMap[MapID].Background = null;
                }
            }


        }


        /// <summary>
        /// Linear search from a stored mode byte to its list index. For example, 16 gives 5. A
        /// value that is not in the table, such as 3, falls back to 0, the first entry.
        /// </summary>
        private int GetModeIndex(int modval)
        {
            for (int i = 0; i < ModeMapVal.Length; i++)
            {
                if (ModeMapVal[i] == modval) return i;
            }
            return 0;
        }




        public void ShowParameter(bool SaveReq, ref SGlobalVariable.tSimpleFcParameter par, ref SGlobalVariable.tSimpleFcParameter pCom)
        {
            // The editable controls are refreshed only when no save is pending, so values waiting
            // to be saved stay on screen. The mode label and battery voltage below update on every
            // call.
            if (SaveReq == false)
            {
                // Voltages are held in tenths of a volt. For example, 111 is shown as "11.1v".
                tb_alarm_voltage1.Text = (par.ParVar.AlarmVoltage / 10.0f).ToString("F1") + "v";
                tb_alarm_voltage2.Text = (par.ParVar.LandVoltage / 10.0f).ToString("F1") + "v";

                S_ALM_Height.Value = par.ParVar.Limit_Height;
                // Distance is stored in units of five. For example, a stored 40 puts the slider at
                // 200.
                S_ALM_Distance.Value = par.ParVar.Limit_Distance * 5;
                S_ALM_RTH_Height.Value = par.ParVar.RTH_Height;
                s_joystick.Value = par.ParVar.JoystickScale;

                // The combo box lists speeds in steps of ten starting at 40. For example, a
                // MaxFlySpeed of 70 selects index 3.
                cb_MaxSpeed.SelectedIndex = (par.ParVar.MaxFlySpeed / 10) - 4;//4-10
                cb_CH5_A.SelectedIndex = GetModeIndex(par.ParVar.ModeCtrMap[0]);
                cb_CH5_B.SelectedIndex = GetModeIndex(par.ParVar.ModeCtrMap[1]);
                cb_CH5_C.SelectedIndex = GetModeIndex(par.ParVar.ModeCtrMap[2]);
                cb_CH6_B.SelectedIndex = GetModeIndex(par.ParVar.ModeCtrMap[3]);
                cb_CH6_C.SelectedIndex = GetModeIndex(par.ParVar.ModeCtrMap[4]);
                // Any nonzero byte ticks the box.
                cb_lowvoltage_rth.IsChecked = Convert.ToBoolean(par.ParVar.RTH_LowVoltage);
            }

            // The live mode comes from pCom, the record last received, not the one being edited.
            // An unknown value shows the first name.
            l_Mode.Content = ModeMapNameList[GetModeIndex(pCom.WorkMode)];

            tb_voltage.Text = (pCom.BatteryVoltage / 10.0f).ToString("F1") + "v";
        }

        /// <summary>
        /// Cuts str at the first occurrence of flag and drops everything after it. For example,
        /// "12.5v" with "v" gives "12.5". If flag is not found, str is returned unchanged.
        /// </summary>
        private string getstrpar(string str, string flag)
        {
            if (str.IndexOf(flag) > -1) str = str.Remove(str.IndexOf(flag));
            return str;
        }



        /// <summary>
        /// Copies the UI into par. A voltage that does not parse keeps its old value, and the
        /// other fields are still copied.
        /// </summary>
        public void GetParameter(bool SaveReq, ref SGlobalVariable.tSimpleFcParameter par, ref SGlobalVariable.tSimpleFcParameter pCom)
        {
            // Any exception stops the copy at that statement. Fields written before it keep their
            // new values, and nothing is reported.
            try
            {
                double v;
                // The unit suffix is removed before parsing and the value is scaled back to
                // tenths. For example, "12.5v" becomes 125.
                if (double.TryParse(getstrpar(tb_alarm_voltage1.Text, "v"), out v)) par.ParVar.AlarmVoltage = (byte)(v * 10.0f);
                if (double.TryParse(getstrpar(tb_alarm_voltage2.Text, "v"), out v)) par.ParVar.LandVoltage = (byte)(v * 10.0f);

                // Inverse of the ×5 in ShowParameter. For example, a slider value of 200 is stored
                // as 40.
                par.ParVar.Limit_Distance = (byte)(S_ALM_Distance.Value / 5.0f);
                par.ParVar.Limit_Height = (byte)S_ALM_Height.Value;
                par.ParVar.RTH_Height = (byte)S_ALM_RTH_Height.Value;

                // Inverse of the index mapping in ShowParameter. For example, index 3 becomes 70.
                par.ParVar.MaxFlySpeed = (byte)((cb_MaxSpeed.SelectedIndex + 4) * 10);
                par.ParVar.JoystickScale = (byte)s_joystick.Value;

                // Each selected position picks the matching mode byte from ModeMapVal.
                par.ParVar.ModeCtrMap[0] = ModeMapVal[cb_CH5_A.SelectedIndex];
                par.ParVar.ModeCtrMap[1] = ModeMapVal[cb_CH5_B.SelectedIndex];
                par.ParVar.ModeCtrMap[2] = ModeMapVal[cb_CH5_C.SelectedIndex];
                par.ParVar.ModeCtrMap[3] = ModeMapVal[cb_CH6_B.SelectedIndex];
                par.ParVar.ModeCtrMap[4] = ModeMapVal[cb_CH6_C.SelectedIndex];

                // A ticked box is stored as 1. An unticked box or a null IsChecked is stored as 0.
                par.ParVar.RTH_LowVoltage = Convert.ToByte(cb_lowvoltage_rth.IsChecked);
            }
            catch (Exception)
            {
            }
        }
    }
}
