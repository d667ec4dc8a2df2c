/*
 * Maps six gain sliders (gyro pitch, roll and yaw, attitude, altitude and position) to and from
 * the parameter record's gain bytes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Timers;

using VellaRenShark;
using System.Windows.Threading; 


namespace FlightTools_V2
{ 
    /// <summary>
    /// Interaction logic for page_set_base.xaml
    /// </summary>
    public partial class Page_set_base : System.Windows.Controls.Page
    {
        public Page_set_base()
        {
            InitializeComponent();
        }

        public void ShowParameter(bool SaveReq, ref SGlobalVariable.tSimpleFcParameter par, ref SGlobalVariable.tSimpleFcParameter pCom)
        {
            // While a save is pending the sliders are left alone, so edits that have not been sent
            // are kept.
            if (SaveReq) return;
            S_Gain_p.Value = par.ParVar.Gain_Gyro_pitch;
            S_Gain_r.Value = par.ParVar.Gain_Gyro_roll;
            S_Gain_y.Value = par.ParVar.Gain_Gyro_yaw;
            S_Gain_att.Value = par.ParVar.Gain_Attitude;
            S_Gain_alt.Value = par.ParVar.Gain_Altitude;
            S_Gain_gps.Value = par.ParVar.Gain_Position;
        }


        /// <summary>
        /// Slider values are cast straight to byte, which drops any fractional part, and the fields
        /// are written on every call.
        /// </summary>
        public void GetParameter(bool SaveReq, ref SGlobalVariable.tSimpleFcParameter par, ref SGlobalVariable.tSimpleFcParameter pCom)
        {
            par.ParVar.Gain_Gyro_pitch = (byte)S_Gain_p.Value;
            par.ParVar.Gain_Gyro_roll = (byte)S_Gain_r.Value;
            par.ParVar.Gain_Gyro_yaw = (byte)S_Gain_y.Value;
            par.ParVar.Gain_Attitude = (byte)S_Gain_att.Value;
            par.ParVar.Gain_Altitude = (byte)S_Gain_alt.Value;
            par.ParVar.Gain_Position = (byte)S_Gain_gps.Value;
        }
    }
}
