/*
 * Lets the user pick one of eight frame tiles, f1 to f8, and store that choice in the parameter
 * record. Hovering a tile moves a black highlight onto it. Clicking a tile moves a red highlight
 * and sets framenum. ShowParameter selects the tile named by the received record. GetParameter
 * writes the motor bias and frame number, copies the matching 32-entry motor table row, and
 * records which motor is under test.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media; 

using VellaRenShark;
using System.Windows.Threading;
  

namespace FlightTools_V2
{
    /// <summary>
    /// Interaction logic for Page_frame.xaml
    /// </summary>
    public partial class Page_frame : System.Windows.Controls.Page
    {
        /// <summary>
        /// Tiles in frame order: index N-1 holds tile fN.
        /// </summary>
        private Grid[] glist;
        private byte framenum = 0;
        /// <summary>
        /// 100 means no test is requested. Otherwise it holds the motor combo-box index taken while
        /// the test button is held.
        /// </summary>
        public byte MotorTestRequrest = 100;

        public Page_frame()
        {
            InitializeComponent();
            glist = new Grid[] { f1, f2, f3, f4, f5, f6, f7, f8 };
        }

        private void Grid_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The black highlight takes the grid cell of whichever tile the mouse is over.
            Grid.SetRow(Grid_SelBoard_black, Grid.GetRow((UIElement)sender));
            Grid.SetColumn(Grid_SelBoard_black, Grid.GetColumn((UIElement)sender));
        }

        private void Grid_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        private void Image_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The tile is taken from the clicked image's parent grid. Its name supplies the
            // number: "f3" gives 3, so framenum is 2.
            Grid pgrid = (Grid)(VisualTreeHelper.GetParent((DependencyObject)sender));

            framenum = (byte)(Convert.ToInt32(pgrid.Name.Substring(1)) - 1);
            pgrid = glist[framenum];
            Grid.SetRow(Grid_SelBoard_red, Grid.GetRow(pgrid));
            Grid.SetColumn(Grid_SelBoard_red, Grid.GetColumn(pgrid));
        }



        /// <summary>
        /// No-op while a save is pending. A FrameNum of 8 or more from the controller names no tile
        /// and is passed over, so the last frame shown stays selected.
        /// </summary>
        public void ShowParameter(bool SaveReq, ref SGlobalVariable.tSimpleFcParameter par, ref SGlobalVariable.tSimpleFcParameter pCom)
        {
            if (SaveReq) return;
            s_is.Value = par.ParVar.MotorBias;
            // framenum changes only when the record holds a valid tile index.
            if (par.ParVar.FrameNum < glist.Length) framenum = par.ParVar.FrameNum;
            Grid pgrid = glist[framenum];
            Grid.SetRow(Grid_SelBoard_red, Grid.GetRow(pgrid));
            Grid.SetColumn(Grid_SelBoard_red, Grid.GetColumn(pgrid));
        }


        public void GetParameter(bool SaveReq, ref SGlobalVariable.tSimpleFcParameter par, ref SGlobalVariable.tSimpleFcParameter pCom)
        {

            // Eight rows, one per frame, each with 32 signed entries. The row is chosen by
            // framenum.
            sbyte[,] MotorRunTestSpeedTable = new sbyte[,] {
                {-100,100,100,-100,0,0,0,0,-100,-100,100,100,0,0,0,0,100,-100,100,-100,0,0,0,0,100,100,100,100,0,0,0,0},
                {-100,0,100,0,0,0,0,0,0,-100,0,100,0,0,0,0,100,-100,100,-100,0,0,0,0,100,100,100,100,0,0,0,0},
                {-100,0,100,100,0,-100,0,0,-100,-100,-100,100,100,100,0,0,100,-100,100,-100,100,-100,0,0,100,100,100,100,100,100,0,0},
                {-100,-100,100,100,100,-100,0,0,0,-100,-100,0,100,100,0,0,100,-100,100,-100,100,-100,0,0,100,100,100,100,100,100,0,0,},
                {-50,100,-50,-50,100,-50,0,0,-50,0,50,-50,0,50,0,0,100,100,100,-100,-100,-100,0,0,100,100,100,100,100,100,0,0},
                {-100,-100,0,100,100,100,0,-100,0,-100,-100,-100,0,100,100,100,100,-100,100,-100,100,-100,100,-100,100,100,100,100,100,100,100,100},
                {-50,50,50,-50,-50,50,50,-50,-50,-50,50,50,-50,-50,50,50,50,50,50,50,-50,-50,-50,-50,50,50,50,50,50,50,50,50},
                { -100, -100, 100, 100, 100, 100, -100, -100, -100, -100, -100, -100, 100, 100, 100, 100, 100, -100, 100, -100, 100, -100, 100, -100, 100, 100, 100, 100, 100, 100, 100, 100 }
            };

            par.ParVar.MotorBias = (byte)s_is.Value;
            // The frame number and its table row are written together, so MotorMixMap always
            // matches FrameNum.
            par.ParVar.FrameNum = framenum;
            for (int i = 0; i < 32; i++)
                par.ParVar.MotorMixMap[i] = MotorRunTestSpeedTable[framenum, i];
            // IsPressed is checked on each call, so a test request holds only while the button is
            // being pressed.
            if (btn_test.IsPressed) MotorTestRequrest = (byte)CB_MotSel.SelectedIndex;
            else MotorTestRequrest = 100;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {

        }
    }
}
