/*
 * Shows a satellite map with a home marker, an aircraft marker and a red line through the route,
 * lets the user place waypoints and send them with navigation commands over a serial link. Points
 * are added by double-click or by drawing with the left button held, and their altitude, speed and
 * hover time are edited in text boxes. A 50 ms timer reads incoming packets: flight-state packets
 * refresh the display and resend the pending command, and acknowledgement packets release the
 * upload worker waiting in SendPointData. NavCmd holds the chosen command for Task_NavCommand and
 * PackPointDataToSend to send, and an acknowledged return-home, take-off or land sets it back to
 * waypoint mode.
 */
using GMap.NET;
using GMap.NET.WindowsPresentation;
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;

using System.IO.Ports;
using WpfMap;
using Demo.WindowsPresentation.CustomMarkers;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows;
using System.ComponentModel;
using System.Windows.Shapes;
using MiroTec;
using VellaRenShark;

namespace MiroTec.mPage
{
    /// <summary>
    /// P_Map.xaml 的交互逻辑
    /// </summary>
    public partial class P_Map : System.Windows.Controls.Page
    {
        /// <summary>
        /// Shows the home position reported in each flight-state packet; the route line ends here
        /// and the 1 km placement limit is measured from it.
        /// </summary>
        GMapMarker HomeMarker;
        /// <summary>
        /// Aircraft marker, moved to the reported position; the route line starts here and the
        /// first waypoint's distance is measured from it.
        /// </summary>
        GMapMarker currentMarker;

        Demo.WindowsPresentation.CustomMarkers.Cross mCross;
        GMapPolygon mGMapPolygon;
        /// <summary>
        /// Route in flight order; a waypoint's index here is its Id in the upload and is compared
        /// against the NavId the aircraft reports. Null until the first point is added.
        /// </summary>
        List<GMapMarker> WayPoints;
        /// <summary>
        /// Selected waypoint whose values the 200 ms timer overwrites from the edit boxes; null
        /// after a delete, which stops those updates.
        /// </summary>
        GMapMarker Marker_Edit;


        int WayPointUploadCnt = 0;
       
        /// <summary>
        /// Set once a drag has added its first point, so releasing the button adds the end point as
        /// well.
        /// </summary>
        bool IsDrawPath = false;
        /// <summary>
        /// Three screen points of the stroke being drawn: slot 0 starts the current segment, slots
        /// 1 and 2 are used for the turn test. Null when no left-button drag is in progress.
        /// </summary>
        Point[] DrawPathPint;
        /// <summary>
        /// True until the current drag has moved 10 m from where it started; the first such move
        /// adds the press point as a waypoint.
        /// </summary>
        bool IsFirstPath = false;
        /// <summary>
        /// Slot of DrawPathPint that the next mouse move writes: 1 just after press or after a
        /// corner, 2 once the first segment is filled.
        /// </summary>
        int PointFillCnt = 0;
        /// <summary>
        /// 1 means clicks and drags add waypoints; 2 means single-point mode, where a double-click
        /// moves the one target instead.
        /// </summary>
        int PointWayMode = 0;
        /// <summary>
        /// Command byte placed at the head of every navigation packet; it also decides what
        /// Task_NavCommand sends on each flight-state packet.
        /// </summary>
        byte NavCmd = 0;
        UsartComm mUsartComm;
        byte ComLastCmd;
        /// <summary>
        /// Set by timer_Tick_CheckCom on the UI thread when a navigation-data packet arrives, and
        /// polled by SendPointData on the worker thread.
        /// </summary>
        bool NavAckRec = false;
        byte[] ComRecData;
        byte ComLastRecDataLen;
        BackgroundWorker bw_SendNavPoint;
        int CommRecPackCnt = 0;

        SGlobalVariable.tFlyStateData mFlyStateData;

        DispatcherTimer TimeTask;

        /// <summary>
        /// Number of send attempts that got no acknowledgement during the last upload; shown in a
        /// message box when the upload ends.
        /// </summary>
        int ComResend = 0;

        bool IsPointEdit = false;

        public P_Map()
        {
            InitializeComponent();

            // Runs before the timers start because ShowFlyData and the add-point handler use
            // HomeMarker, currentMarker and mGMapPolygon, which InitMap creates.
            InitMap();
            this.Loaded += new RoutedEventHandler(P_Map_Loaded);
            Msg_Big.Visibility = System.Windows.Visibility.Hidden;


            // The upload waits up to 0.5 s per attempt for an acknowledgement, so it runs on a
            // worker thread and leaves the UI thread free to run the serial-polling timer that
            // sets that flag.
            bw_SendNavPoint = new BackgroundWorker();
            bw_SendNavPoint.WorkerSupportsCancellation = true;
            bw_SendNavPoint.WorkerReportsProgress = true;
            bw_SendNavPoint.DoWork += new DoWorkEventHandler(bw_SendNavPoint_DoWork);
            bw_SendNavPoint.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_SendNavPoint_Completed);
            bw_SendNavPoint.ProgressChanged += new ProgressChangedEventHandler(bw_SendNavPoint_ProgressChanged);

            // Both timers run on the UI dispatcher, so their handlers can touch controls directly.
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = new TimeSpan(0, 0, 0, 0, 200);
            timer.IsEnabled = true;
            timer.Tick += new EventHandler(timer_Tick_UpdatePointAttribute);

            timer = new DispatcherTimer();
            timer.Interval = new TimeSpan(0, 0, 0, 0, 50);
            timer.IsEnabled = true;
            timer.Tick += new EventHandler(timer_Tick_CheckCom);

            mUsartComm = new UsartComm();
            mUsartComm.Init();

            // Starts the page in add-waypoint mode; img_wp's parent grid is used to place the
            // selection highlight.
            Image_MouseLeftButtonDown_AddPoint(img_wp, null);

        }
        void P_Map_Loaded(object sender, RoutedEventArgs e)
        {
        }
        void bw_SendNavPoint_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the UI thread, so the progress bar can be set directly from the worker's
            // reports.
            PB_SendPoint.Value = e.ProgressPercentage;
        }

        void bw_SendNavPoint_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            MessageBox.Show(ComResend.ToString());
        }
        /// <summary>
        /// Builds one upload packet: a 4-byte header (command, index of the first point, point
        /// count, unused byte) and then one tNavData record per point. Speed goes out in tenths (12
        /// m/s becomes 120), and latitude and longitude are multiplied by 10^7 and truncated to int
        /// (22.6233997 becomes 226233997). Altitude and hover time are cast to a byte.
        /// </summary>
        byte[] PackPointDataToSend(int index, int PointNum_Send)
        {
            SGlobalVariable.tNavData[] NavData = new SGlobalVariable.tNavData[PointNum_Send];

            int NavDatalen = Marshal.SizeOf(NavData[0]);
            byte[] buf = new byte[NavDatalen * PointNum_Send + 4];
            // Written before the loop, because the loop advances index.
            buf[1] = (byte)index;
            for (int i = 0; i < PointNum_Send; i++)
            {
                // Each record's Id is its position in WayPoints, so the receiver can place it in
                // the route.
                NavData[i].Id = (byte)index;
                NavData[i].Altitude = (byte)((CustomMarkerRed)WayPoints[index].Shape).Altitude;
                NavData[i].Speed = (byte)(((CustomMarkerRed)WayPoints[index].Shape).FlySpeed * 10);
                NavData[i].Lat = (int)(WayPoints[index].Position.Lat * 10000000);
                NavData[i].Lng = (int)(WayPoints[index].Position.Lng * 10000000);
                NavData[i].HoveTime = (byte)((CustomMarkerRed)WayPoints[index].Shape).Hovertime;
                // Each record is serialised and copied after the 4-byte header at its own offset,
                // so records lie back to back in list order.
                byte[] dataptr = FlightTools_V2.ParameterLogic.StrutsToBytes(NavData[i], NavData[i].GetType());
                Array.Copy(dataptr, 0, buf, NavDatalen * i + 4, NavDatalen);
                index++;
            }
            buf[2] = (byte)PointNum_Send;

            buf[0] = NavCmd;
            return buf;
        }
        /// <summary>
        /// Sends the route in chunks of up to five points, each of which must be acknowledged, and
        /// stops at the first chunk that fails all five attempts. With 12 points the chunks start
        /// at 0, 5 and 10 with sizes 5, 5 and 2, and progress reads 41, 83 and 100.
        /// </summary>
        void bw_SendNavPoint_DoWork(object sender, DoWorkEventArgs e)
        {
            ComResend = 0;
            if (WayPoints == null  )
                    return  ;
            int indx = 0;
            int PointSend = WayPoints.Count;
            int PointNum_Send = 5;
            byte[] buf = new byte[8];
            while (PointSend > 0)
            {
                // Only the last chunk can be shorter than five.
                if (PointSend < PointNum_Send)
                    PointNum_Send = PointSend;

                buf = PackPointDataToSend(indx, PointNum_Send);
                indx += PointNum_Send ;
                PointSend -= PointNum_Send;

                if (!SendPointData(ref buf, true))
                    return ;
                bw_SendNavPoint.ReportProgress((int)(((double)indx / WayPoints.Count) * 100));
            }
            // After the last chunk a closing packet follows with a count of zero and the total
            // number of points as its index. It reuses the last chunk's buffer with the header
            // rewritten; with no waypoints it is the 8-byte zero buffer.
            buf[1] = (byte)indx;
            buf[2] = 0;
            buf[0] = NavCmd;
            if (!SendPointData(ref buf, true))
            {
            }
        }
        /// <summary>
        /// Without WaitAck the packet is sent once. Otherwise it makes up to five attempts, each
        /// polling every 100 ms for 0.5 s, so a packet that never gets an answer holds the worker
        /// for about 2.5 s before false is returned.
        /// </summary>
        bool SendPointData(ref byte[] SendBuf, bool WaitAck)
        {
            if (!WaitAck)
            {
                mUsartComm.SendPack(SGlobalVariable.CI_NavData, SendBuf, SendBuf.Length);
                return true;
            }
            for (int i = 0; i < 5; i++)
            {
                // Cleared before each send so that an acknowledgement from an earlier packet is
                // not taken for this one. Only timer_Tick_CheckCom sets it, on the UI thread,
                // which is why this wait has to run on the worker thread; a flight-state packet
                // after the acknowledgement leaves it set.
                NavAckRec = false;
                mUsartComm.SendPack(SGlobalVariable.CI_NavData, SendBuf, SendBuf.Length);
                for (int j = 0; j < 5; j++)
                {
                    System.Threading.Thread.Sleep(100);
                    if (NavAckRec)
                    {
                        return true;
                    }
                }
                // Counts each attempt that timed out, including the ones before a later success.
                ComResend++;
            }
            return false;
        }
        /// <summary>
        /// Runs for each flight-state packet. Return-home, take-off and land are sent without
        /// waiting for an answer, and go on being sent until the aircraft acknowledges and
        /// timer_Tick_CheckCom puts NavCmd back to waypoint mode. In single-point mode the single
        /// target, WayPoints[0], is resent the same way.
        /// </summary>
        void Task_NavCommand()
        {
            byte[] buf;
            if (NavCmd == SGlobalVariable.NavCmd_RTH || NavCmd == SGlobalVariable.NavCmd_TakeOff || NavCmd == SGlobalVariable.NavCmd_Land)
            {
                byte[] buf1 = new byte[3];
                buf1[0] = NavCmd;
                buf1[1] = 0;
                buf1[2] = 0;
                mUsartComm.SendPack(SGlobalVariable.CI_NavData, buf1, buf1.Length);
                
            }
            if (WayPoints == null || WayPoints.Count == 0)
                return;
            if (NavCmd == SGlobalVariable.NavCmd_SinglePoint)
            {
                buf = PackPointDataToSend(0, 1);
                SendPointData(ref buf, false);
                return;
            }
        }
        /// <summary>
        /// Reads packets until CheckComm returns a negative length; only that ends the tick. The
        /// first byte of a packet selects how it is handled.
        /// </summary>
        void timer_Tick_CheckCom(object sender, EventArgs e)
        {

            while (true)
            {
                // A fresh 300-byte buffer for each read; ComRecData keeps a copy cut to the length
                // returned.
                byte[] Rec = new byte[300];
                int Lenth = mUsartComm.CheckComm(ref Rec);
                if (Lenth > 0)
                {
                    ComRecData = new byte[Lenth];
                    Array.Copy(Rec, ComRecData, Lenth);
                    ComLastCmd = Rec[0];
                    ComLastRecDataLen = (byte)Lenth;
                    // Command 1 is flight state: the bytes become the shared FlyStateData, the
                    // display is refreshed, and the pending navigation command is sent again.
                    if (ComLastCmd == 1)
                    {
                        SGlobalVariable.FlyStateData = (SGlobalVariable.tFlyStateData)FlightTools_V2.ParameterLogic.BytesToStruts(Rec, 0, SGlobalVariable.FlyStateData.GetType());
                        ShowFlyData(SGlobalVariable.FlyStateData);
                        Task_NavCommand();
                    }
                    if (ComLastCmd == SGlobalVariable.CI_NavData)
                    {
                        NavAckRec = true;
                        // Byte 2 of an acknowledgement echoes the command. For return-home,
                        // take-off and land, going back to add-point mode sets NavCmd to waypoint
                        // data, which stops Task_NavCommand from sending them again.
                        if (Rec[2] == SGlobalVariable.NavCmd_RTH)
                            Image_MouseLeftButtonDown_AddPoint(img_wp, null);
                        if (Rec[2] == SGlobalVariable.NavCmd_TakeOff)
                            Image_MouseLeftButtonDown_AddPoint(img_wp, null);
                        if (Rec[2] == SGlobalVariable.NavCmd_Land)
                            Image_MouseLeftButtonDown_AddPoint(img_wp, null);

                    }
                    CommRecPackCnt++;

                }
                if (Lenth < 0)
                {
                    return;
                }
            }
        }
        /// <summary>
        /// Runs every 200 ms and also straight after a point is added. It clamps the edit boxes
        /// (hover at most 250, speed at most 12, altitude at most 255) and copies them into the
        /// selected marker. Text that does not parse throws, so the marker keeps its old values.
        /// </summary>
        void timer_Tick_UpdatePointAttribute(object sender, EventArgs e)
        {
            if (Marker_Edit == null)
                return;
            try
            {
                if( Convert.ToInt32(PA_HTime.Text)> 250 )
                    PA_HTime.Text = "250";
                if( Convert.ToDouble(PA_Speed.Text)> 12 )
                    PA_Speed.Text = "12";
                if( Convert.ToInt32(PA_Alt.Text) > 255 )
                    PA_Alt.Text = "255";

                ((CustomMarkerRed)Marker_Edit.Shape).Altitude = (float)Convert.ToDouble(PA_Alt.Text);
                ((CustomMarkerRed)Marker_Edit.Shape).FlySpeed = (float)Convert.ToDouble(PA_Speed.Text);
                ((CustomMarkerRed)Marker_Edit.Shape).Hovertime = Convert.ToInt32(PA_HTime.Text);
            }
            catch (Exception er)
            {
                System.Console.Write(er.ToString());
            }
        }
        /// <summary>
        /// While a message is fading, further messages are ignored. Otherwise the label is shown
        /// and its opacity runs from 1 to 0 over 3 s, and then it is hidden.
        /// </summary>
        void ShowMsgBig(string str)
        {
            if (Msg_Big.IsVisible)
                return;
            Msg_Big.Visibility = System.Windows.Visibility.Visible;
            DoubleAnimation mDoubleAnimation = new DoubleAnimation(1, 0, new System.Windows.Duration(new TimeSpan(0, 0, 3)));
            mDoubleAnimation.Completed += new EventHandler(mDoubleAnimation_Completed);
            Msg_Big.Content = str;
            Msg_Big.BeginAnimation(System.Windows.Controls.Label.OpacityProperty, mDoubleAnimation);

        }
        void mDoubleAnimation_Completed(object sender, EventArgs e)
        {
            Msg_Big.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Shows one flight-state packet. Speed, altitude and voltage arrive in tenths and position
        /// in units of 10^-7 degrees. fState2 bit 0 raises the low-voltage alarm, bit 1 is shown
        /// masked as AltLock (0 or 2), and bits 2 to 4 are shown as Nsta.
        /// </summary>
        void ShowFlyData(SGlobalVariable.tFlyStateData fsd)
        {
            L1.Content = "Nid=" + fsd.NavId.ToString() +
                Environment.NewLine + "AltLock=" + (fsd.fState2 & 0x02).ToString() +
                Environment.NewLine + "Nsta=" + ((fsd.fState2 >> 2) & 0x07).ToString() +  //NavState
                Environment.NewLine + fsd.dd1.ToString() +
                Environment.NewLine + fsd.dd2.ToString();
            mFlyStateData = fsd;
            L2.Content = fsd.VSpeed.ToString() ;
            L_FlySpeed.Content = (fsd.FlySpeed / 10.00).ToString("F1");
            L_Altitude.Content = (fsd.Alttiude/10.0).ToString("F1");
            L_Volatge.Content = (fsd.Volatge/10.00).ToString("F1");
            L_GpsNum.Content = (fsd.SatelliteNum).ToString();
            // Moving these markers does not redraw the route line; that happens only when
            // UpdatePolygon runs.
            currentMarker.Position = new PointLatLng(fsd.Lat / 10000000.00, fsd.Lon / 10000000.00);
            HomeMarker.Position = new PointLatLng(fsd.hLat / 10000000.00, fsd.hLng / 10000000.00);
            ((CustomMarkerHome)HomeMarker.Shape).Title =  fsd.HomeDest.ToString();

            // Yaw is scaled down once here, so the aircraft icon and the attitude display both get
            // the scaled value, the icon with its sign flipped.
            fsd.ATTYaw /= 10;
            ((CustomMarkerAircraft)currentMarker.Shape).dSetAngle( -fsd.ATTYaw);
            AttDashBoard.SetAttAngle(fsd.ATTPicth / 10.0, fsd.ATTRoll / 10.0, fsd.ATTYaw);

            // The low seven bits of fState hold the flight mode as one set bit; any other value
            // leaves the label as it was. Bit 7 is tested elsewhere as the powered-on flag.
            int FlyModeLocal = fsd.fState & 0x7F;
            if (FlyModeLocal == 1)
                this.L_FlyMode.Content = Application.Current.Resources.MergedDictionaries[0]["LS_Balance"].ToString();
            if (FlyModeLocal == 2)
                L_FlyMode.Content = Application.Current.Resources.MergedDictionaries[0]["LS_Altitude"].ToString();
            if (FlyModeLocal == 4)
                L_FlyMode.Content = Application.Current.Resources.MergedDictionaries[0]["LS_GPS"].ToString();
            if (FlyModeLocal == 8)
                L_FlyMode.Content = Application.Current.Resources.MergedDictionaries[0]["LS_Cruise"].ToString();
            if (FlyModeLocal == 16)
                L_FlyMode.Content = Application.Current.Resources.MergedDictionaries[0]["LS_AOC"].ToString();
            if (FlyModeLocal == 32)
                this.L_FlyMode.Content = Application.Current.Resources.MergedDictionaries[0]["LS_Circular"].ToString();
            if (FlyModeLocal == 64)
                this.L_FlyMode.Content = Application.Current.Resources.MergedDictionaries[0]["LS_GoHome"].ToString();
           
            if ((fsd.fState2 & 0x01) != 0)
                ShowMsgBig("Low voltage alarm !!!!");
            if (WayPoints == null)
                return;
            if (WayPoints.Count < 1)
                return;
            // NavId is the index of the waypoint being flown to. Its marker is highlighted and the
            // aircraft label shows the distance to it in whole metres; an id outside the list is
            // ignored.
            if (fsd.NavId < WayPoints.Count)
            {
                double dd = GetDistance_cm(currentMarker.Position.Lat,
                                              currentMarker.Position.Lng,
                                                 WayPoints[fsd.NavId].Position.Lat,
                                                   WayPoints[fsd.NavId].Position.Lng) / 100;

                ((CustomMarkerRed)WayPoints[fsd.NavId].Shape).SetImg("red-dot.png");
                ((CustomMarkerAircraft)currentMarker.Shape).BTitle = dd.ToString("F0") + "m";
            }
        }
        /// <summary>
        /// Chooses online or cache-only tiles by whether a DNS lookup succeeds, then creates the
        /// home marker, the aircraft marker and the route line. All three start at the default
        /// centre and are added in the order line, home, aircraft.
        /// </summary>
        public void InitMap()
        {
            try
            {
                System.Net.Dns.GetHostEntry("www.bing.com");
                MainMap.Manager.Mode = GMap.NET.AccessMode.ServerAndCache;
            }
            catch
            {
                MainMap.Manager.Mode = GMap.NET.AccessMode.CacheOnly;
                MessageBox.Show("No internet connection available, going to CacheOnly mode.", "Map Load...", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            MainMap.MapProvider = GMap.NET.MapProviders.GMapProviders.BingSatelliteMap;
            MainMap.Position = new PointLatLng(22.6233997, 113.9315567);
            MainMap.Zoom = 18;

            HomeMarker = new GMapMarker(MainMap.Position);
            HomeMarker.Shape = new CustomMarkerHome(MainMap, HomeMarker, "Lat:" + MainMap.Position.Lat.ToString() + "Lng:" + MainMap.Position.Lng.ToString());
            HomeMarker.ZIndex = int.MaxValue;

            currentMarker = new GMapMarker(MainMap.Position);
            currentMarker.Shape = new CustomMarkerAircraft(MainMap, currentMarker, "Lat:" + MainMap.Position.Lat.ToString() + "Lng:" + MainMap.Position.Lng.ToString());
            currentMarker.ZIndex = int.MaxValue;
            ((CustomMarkerAircraft)currentMarker.Shape).CanDrag = false;

            PointLatLng[] pL1 = new PointLatLng[2];
            pL1[0] = currentMarker.Position;
            pL1[1] = HomeMarker.Position;
            mGMapPolygon = new GMapPolygon(pL1);
            Path mpath = new Path();
            mpath.Stroke = System.Windows.Media.Brushes.Red;
            mpath.StrokeThickness = 1;
            mpath.Fill = null;
            // The route line ignores hit tests, so clicks on it reach the map and the markers
            // below it.
            mpath.IsHitTestVisible = false;
            mGMapPolygon.Shape = mpath;
            MainMap.Markers.Add(mGMapPolygon);

            MainMap.Markers.Add(HomeMarker);
            MainMap.Markers.Add(currentMarker);
            mGMapPolygon.RegenerateShape(MainMap);
        }
        private void Image_MouseLeftButtonDown_edit(object sender, MouseButtonEventArgs e)
        {
        }
      
        void Grid_MouseDown_RightSide(object sender, MouseButtonEventArgs e)
        {
            // The sender grid's name selects the action. GO centres the map on the aircraft and
            // moves the home marker there too; In and Out change the zoom by one step within the
            // map's limits.
            if (((Grid)sender).Name == "Task_RightSide_GO")
            {
                MainMap.Position = currentMarker.Position;
                HomeMarker.Position = currentMarker.Position;
            }
            if (((Grid)sender).Name == "Task_RightSide_In")
            {
                if (MainMap.Zoom < MainMap.MaxZoom)
                    MainMap.Zoom = MainMap.Zoom + 1;
            }
            if (((Grid)sender).Name == "Task_RightSide_Out")
            {
                if (MainMap.Zoom > MainMap.MinZoom)
                    MainMap.Zoom = MainMap.Zoom - 1;
            }
        }
        void Grid_MouseMove_rightside(object sender, MouseEventArgs e)
        {
            Task_RightSide_Sel.Margin = ((Grid)sender).Margin;
        }
        /// <summary>
        /// Rebuilds the route line as aircraft, then each waypoint in list order, then home. While
        /// no waypoint has been added it leaves the line as it is.
        /// </summary>
        public void UpdatePolygon()
        {
            if (WayPoints == null)  
                return;
            
            mGMapPolygon.Points.Clear();
            mGMapPolygon.Points.Add(currentMarker.Position);  
            for (int i = 0; i < WayPoints.Count; i++)
            {
                mGMapPolygon.Points.Add(WayPoints[i].Position);
            }
            mGMapPolygon.Points.Add(HomeMarker.Position);
            mGMapPolygon.RegenerateShape(MainMap);
        }
        /// <summary>
        /// Labels gmm with the distance in metres between the last two entries of the map's marker
        /// list, which is gmm only when gmm was just added.
        /// </summary>
        public void SetMarketDistance(GMapMarker gmm)
        {
            if (MainMap.Markers.Count <= 1)
                return;
            int i = MainMap.Markers.Count - 1;
            double dd = GetDistance_cm(MainMap.Markers[i - 1].Position.Lat, MainMap.Markers[i - 1].Position.Lng,
                                       MainMap.Markers[i].Position.Lat, MainMap.Markers[i].Position.Lng);
            dd /= 100;
            ((CustomMarkerRed)gmm.Shape).BTitle = dd.ToString("F0") + "m";
        }
        /// <summary>
        /// Adds a waypoint at a screen position on the map. It is not added if it lies within 10 m
        /// of the last marker on the map (checked only once more than the three fixed markers are
        /// present), or if it lies more than 1 km from home, in which case any drawing in progress
        /// is also ended. The new point becomes the selected one and takes the current edit-box
        /// values.
        /// </summary>
        public void AddPoint(Point mpoint)
        {
            int i;
            GMapMarker mGMapMarker_Add = new GMapMarker(MainMap.FromLocalToLatLng((int)mpoint.X, (int)mpoint.Y));


            if (WayPoints == null)
                WayPoints = new List<GMapMarker>();
            else
                if (MainMap.Markers.Count > 3)
                {
                    i = MainMap.Markers.Count - 1;
                    double dd = GetDistance_cm(mGMapMarker_Add.Position.Lat,
                                                  mGMapMarker_Add.Position.Lng,
                                                    MainMap.Markers[i].Position.Lat,
                                                      MainMap.Markers[i].Position.Lng);

                    if (dd < 1000)
                        return;
                }



            if (DistanceLimitCheck(mGMapMarker_Add.Position))
            {
                DrawPathPint = null;
                IsDrawPath = false;
                return;
            }

            // The title is the point's index in WayPoints; Image_MouseLeftButtonDown_DelPoint
            // renumbers titles after a removal.
            mGMapMarker_Add.Shape = new CustomMarkerRed(MainMap, mGMapMarker_Add, WayPoints.Count.ToString());
            mGMapMarker_Add.ZIndex = int.MaxValue;
            mGMapMarker_Add.Shape.MouseLeftButtonUp += new MouseButtonEventHandler(Shape_MouseLeftButtonUp);
            ((CustomMarkerRed)mGMapMarker_Add.Shape).UserMouseLeftButtonDown += new MouseButtonEventHandler(Shape_MouseLeftButtonDown);
            Marker_Edit = mGMapMarker_Add;
            WayPoints.Add(mGMapMarker_Add);
           
            MainMap.Markers.Add(mGMapMarker_Add);
            UpdatePolygon();
            // Copies the edit-box values into the new point at once instead of waiting for the
            // next 200 ms tick.
            timer_Tick_UpdatePointAttribute(null, null);
            
            
                // Labels the new point with its distance in metres from the entry before it in the
                // map's marker list.
                if (MainMap.Markers.Count > 1)
                {
                    i = MainMap.Markers.Count - 1;
                    double dd = GetDistance_cm(MainMap.Markers[i - 1].Position.Lat, MainMap.Markers[i - 1].Position.Lng,
                                               MainMap.Markers[i].Position.Lat, MainMap.Markers[i].Position.Lng);
                    dd /= 100;
                    ((CustomMarkerRed)mGMapMarker_Add.Shape).BTitle = dd.ToString("F0") + "m";
                }

            

            
        }
        /// <summary>
        /// Moves the highlight onto the chosen command's grid and hides the upload panel; the
        /// add-point handler shows the panel again afterwards.
        /// </summary>
        void SetCmdBackground(Object sender)
        {
            img_sel.Margin = ((Grid)sender).Margin;
            UploadPlane.Visibility = System.Windows.Visibility.Hidden;
           
        }
        /// <summary>
        /// Returns to waypoint mode: NavCmd becomes waypoint data and clicks add points.
        /// timer_Tick_CheckCom calls this after an acknowledged return-home, take-off or land, so
        /// that command stops being sent.
        /// </summary>
        void Image_MouseLeftButtonDown_AddPoint(object sender, MouseButtonEventArgs e)
        {
            NavCmd = SGlobalVariable.NavCmd_NavData;
            PointWayMode = 1;
            UpdatePolygon();
            SetCmdBackground( VisualTreeHelper.GetParent((System.Windows.DependencyObject)sender));
            IsPointEdit = true;
            UploadPlane.Visibility = System.Windows.Visibility.Visible;
        }
        /// <summary>
        /// Unless single-point mode is already on, asks before switching. It then recentres the map
        /// and moves home onto the aircraft, clears every waypoint, and adds one waypoint at the
        /// aircraft's position. That point passes the 1 km check because home was just moved to the
        /// same place.
        /// </summary>
        void SwitchToSignelMode()
        {
            MainMap.Position = currentMarker.Position;
            HomeMarker.Position = currentMarker.Position;
            if(NavCmd!=SGlobalVariable.NavCmd_SinglePoint)
                if (MessageBox.Show(Application.Current.Resources.MergedDictionaries[0]["MsgBox_ToPointMode"].ToString(),
                                         this.Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                 return;
            NavCmd = SGlobalVariable.NavCmd_SinglePoint;
            PointWayMode = 2;
            Image_MouseLeftButtonDown_ClearPoint(null, null);
            GPoint gp = MainMap.FromLatLngToLocal(currentMarker.Position);



            Point mp = new Point(gp.X, gp.Y);
            AddPoint(mp);
            UpdatePolygon();
        }
        /// <summary>
        /// indx is the command from the image name: 1 return home, 2 single point, 3 land, 4 take
        /// off, 5 upload the route. Commands 1, 3 and 4 must be confirmed twice. 1, 3 and 4 only
        /// set NavCmd; the packet goes out with the next flight-state packet through
        /// Task_NavCommand.
        /// </summary>
        void NavCmdSel(Object sender,int indx)
        {
            string CmdStr = "Nav Command";
            if (indx == 4)
                CmdStr = Application.Current.Resources.MergedDictionaries[0]["LS_Takeoff"].ToString();

            if(indx == 1 || indx == 3 || indx == 4)
            {
              if (MessageBox.Show(Application.Current.Resources.MergedDictionaries[0]["MsgBox_Confirm1"].ToString(), CmdStr, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    return;
              if (MessageBox.Show(Application.Current.Resources.MergedDictionaries[0]["MsgBox_Confirm1"].ToString(), CmdStr, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    return;
            }

            switch (indx)
            {
                case 2:
                    SwitchToSignelMode();
                    break;
                case 1:
                    NavCmd = SGlobalVariable.NavCmd_RTH;
                    break;
                case 3:
                    NavCmd = SGlobalVariable.NavCmd_Land;
                    break;
                case 4:
                    NavCmd = SGlobalVariable.NavCmd_TakeOff;
                    break;
                case 5:
                    // Bit 7 of fState unset shows a warning, but the upload still starts.
                    if ((SGlobalVariable.FlyStateData.fState & 0x80) == 0)
                    {
                        MessageBox.Show(Application.Current.Resources.MergedDictionaries[0]["MsgBox_PowerOnFirst"].ToString(),
                            this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);

                    }
                    // An upload already running is left alone rather than started again.
                    if (!bw_SendNavPoint.IsBusy)
                    {
                        PB_SendPoint.Value = 0;
                        bw_SendNavPoint.RunWorkerAsync();
                    }
                    // Upload does not change the selected command, so it returns before the
                    // highlight is moved.
                    return;
             }
            SetCmdBackground(VisualTreeHelper.GetParent((System.Windows.DependencyObject)sender));
        }

        void Image_Nav_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A mouse event raised from a touch has a StylusDevice; it is skipped because
            // Image_Nav_TouchDown already handles the touch, so one tap does not run the command
            // twice.
            if( e.StylusDevice!=null)
                return;
            // The command number is the part of the image's name after its first eight characters;
            // a name whose tail is not a number throws here.
            int i = Convert.ToInt32(((Image)sender).Name.Substring(8));
            NavCmdSel(sender,i);
        }
        void Image_Nav_TouchDown(object sender, TouchEventArgs e)
        {
            int i = Convert.ToInt32(((Image)sender).Name.Substring(8));
            NavCmdSel(sender, i);
        }
        void Grid_MouseMove_LeftSide(object sender, MouseEventArgs e)
        {
            img_sel.Margin = ((Grid)sender).Margin;
        }
      
        /// <summary>
        /// Returns true, ends any drawing in progress and shows an error when Pos is more than
        /// 100,000 cm (1 km) from the home marker.
        /// </summary>
        bool DistanceLimitCheck(PointLatLng Pos)
        {
            double d = GetDistance_cm(Pos.Lat, Pos.Lng, HomeMarker.Position.Lat,
                                                           HomeMarker.Position.Lng);
            if (d > 100000)
            {
                DrawPathPint = null;
                IsDrawPath = false;
                MessageBox.Show(Application.Current.Resources.MergedDictionaries[0]["MsgBox_DisLimit"].ToString(), "GCS", MessageBoxButton.OK, MessageBoxImage.Error);
                return true;
            }
            return false;
        }

        /// <summary>
        /// In single-point mode, a double-click within 1 km of home moves the single target there.
        /// Then, only in waypoint mode, it adds a point at the click.
        /// </summary>
        void MapDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Point mPointF = Mouse.GetPosition(MainMap);
            if (NavCmd == SGlobalVariable.NavCmd_SinglePoint && WayPoints.Count > 0)
            {
                if (!DistanceLimitCheck(MainMap.FromLocalToLatLng((int)mPointF.X, (int)mPointF.Y)))
                    WayPoints[0].Position = MainMap.FromLocalToLatLng((int)mPointF.X, (int)mPointF.Y);
            }
            if (PointWayMode != 1)
                return;
            AddPoint(mPointF);
        }
        /// <summary>
        /// Ends a left-button drag. If the drag had started adding points, the release position is
        /// added as the last one, subject to the 10 m spacing in AddPoint.
        /// </summary>
        void MainMap_MouseUp(object sender, MouseButtonEventArgs e)
        {
            DrawPathPint = null;
            if (!IsDrawPath)
                return;
            IsDrawPath = false;
            Point mPointF = Mouse.GetPosition(MainMap);
            AddPoint(mPointF);
        }

        /// <summary>
        /// Starts a possible drag by filling all three slots with the press position.
        /// </summary>
        void MainMap_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point mPointF = Mouse.GetPosition(MainMap);
            DrawPathPint = new Point[3];
            DrawPathPint[0] = mPointF;
            DrawPathPint[1] = mPointF;
            DrawPathPint[2] = mPointF;
            PointFillCnt = 1;
        }
        /// <summary>
        /// Turns a left-button drag into waypoints. The current position goes into the open slot;
        /// until it is 10 m from the slot before it, nothing more happens and the next move
        /// overwrites that slot. Once two segments are filled, the turn between them is measured; a
        /// turn above 5 degrees adds a waypoint there. Otherwise slot 2 keeps moving with the
        /// cursor, so a straight stroke adds no points.
        /// </summary>
        void MainMap_MouseMove(object sender, MouseEventArgs e)
        {
            if (DrawPathPint == null)
            {
                IsDrawPath = false;
                IsFirstPath = true;
                return;
            }

            if (PointWayMode != 1)
            {
                IsDrawPath = false;
                IsFirstPath = true;
                return;
            }
            /********************draw the path**************/
            Point mPointF = Mouse.GetPosition(MainMap);
            DrawPathPint[PointFillCnt] = mPointF;

            PointLatLng OldPointLatLng = MainMap.FromLocalToLatLng((int)DrawPathPint[PointFillCnt - 1].X,
                                                                    (int)DrawPathPint[PointFillCnt - 1].Y);
            PointLatLng NewPointLatLng = MainMap.FromLocalToLatLng((int)DrawPathPint[PointFillCnt ].X,
                                                                    (int)DrawPathPint[PointFillCnt ].Y);
            double dd = GetDistance_cm(OldPointLatLng.Lat,
                                          OldPointLatLng.Lng,
                                           NewPointLatLng.Lat,
                                              NewPointLatLng.Lng);

            if (dd < 1000)
            {
                return;
            }




            DrawPathPint[PointFillCnt] = mPointF;
            if (IsFirstPath)
            {
                AddPoint(DrawPathPint[0]);
                IsFirstPath = false;
                IsDrawPath = true;
            }

            if (PointFillCnt < 2)
            {
                PointFillCnt++;
                return;
            }



            double lx = DrawPathPint[0].X - DrawPathPint[1].X;
            double ly = DrawPathPint[0].Y - DrawPathPint[1].Y;
            // Atan2 takes (dx, dy), so headings are screen angles in degrees measured from the Y
            // axis; only their difference is used.
            double heading1 = Math.Atan2(lx, ly) * 180 / Math.PI;



            lx = DrawPathPint[1].X - DrawPathPint[2].X;
            ly = DrawPathPint[1].Y - DrawPathPint[2].Y;
            double heading2 = Math.Atan2(lx, ly) * 180 / Math.PI;


            // The difference is wrapped into (-180, 180]: headings 170 and -175 give 345, which
            // becomes -15, a turn of 15 degrees, so a corner is added.
            double turn = heading1 - heading2;
            while (turn > 180)
                turn -= 360;
            while (turn < -180)
                turn += 360;


            if (Math.Abs(turn) > 5)
            {
                // The corner becomes a waypoint and the next segment starts from it; a corner
                // beyond the distance limit ends the drawing instead.
                AddPoint(DrawPathPint[2]);
                // AddPoint clears DrawPathPint when the corner is beyond the distance limit.
                if (DrawPathPint == null)
                    return;
                DrawPathPint[0] = DrawPathPint[2];
                PointFillCnt = 1;
            }
        }
        /**********************MouseDown of the Markers****************/
        void Shape_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Saves the waypoint's position before a drag, so Shape_MouseLeftButtonUp can put it
            // back when the drop is too far from home.
            PosInMouseDown = ((CustomMarkerRed)sender).Marker.Position;
        }
        PointLatLng PosInMouseDown = new PointLatLng();
        void Shape_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Every waypoint gets its plain image back, the previously selected one gets
            // ShowPop(null), and the dropped marker becomes the selection.
            foreach (GMapMarker marker in this.WayPoints)
                ((CustomMarkerRed)marker.Shape).SetImg("LP1.png");
            if (Marker_Edit != null)
            {
                ((CustomMarkerRed)Marker_Edit.Shape).ShowPop(null);
            }
            Marker_Edit = ((CustomMarkerRed)sender).Marker;
            if (DistanceLimitCheck(Marker_Edit.Position))
            {
                Marker_Edit.Position = PosInMouseDown;
            }

            UpdatePolygon();

            // Loads the edit boxes from the chosen point; the 200 ms timer then writes them back
            // into it.
            PA_Alt.Text = ((CustomMarkerRed)sender).Altitude.ToString("F0");
            PA_Speed.Text = ((CustomMarkerRed)sender).FlySpeed.ToString("F1");
            PA_HTime.Text = ((CustomMarkerRed)sender).Hovertime.ToString("F0");
            ((CustomMarkerRed)Marker_Edit.Shape).SetImg("red-dot.png");


            // The dragged point changes two distances: its own from the entry before it, and that
            // of the entry after it in the map's marker list.
            int indx = MainMap.Markers.IndexOf(Marker_Edit);
            if (indx > 0)
            {
                double dd = GetDistance_cm(MainMap.Markers[indx - 1].Position.Lat, MainMap.Markers[indx - 1].Position.Lng,
                                           MainMap.Markers[indx].Position.Lat, MainMap.Markers[indx].Position.Lng);
                dd /= 100;
                ((CustomMarkerRed)MainMap.Markers[indx].Shape).BTitle = dd.ToString("F0") + "m";
            }
            if (indx < MainMap.Markers.Count - 1)
            {
                double dd = GetDistance_cm(MainMap.Markers[indx].Position.Lat, MainMap.Markers[indx].Position.Lng,
                                          MainMap.Markers[indx + 1].Position.Lat, MainMap.Markers[indx + 1].Position.Lng);
                dd /= 100;
                ((CustomMarkerRed)MainMap.Markers[indx + 1].Shape).BTitle = dd.ToString("F0") + "m";
            }
        }

        /// <summary>
        /// Focuses the text box the event came from and selects all its text; marking the event
        /// handled keeps it from reaching later handlers.
        /// </summary>
        void TB_Event_SelectAll(object sender, MouseEventArgs e)
        {
            TextBox tb = e.Source as TextBox;
            tb.Focus();
            tb.SelectAll();
            e.Handled = true;
        }

        /// <summary>
        /// Removes the selected waypoint from the route and the map, redraws the line and renumbers
        /// titles from 0, so they match the Ids sent in an upload. With no selection the removal
        /// finds nothing.
        /// </summary>
        void Image_MouseLeftButtonDown_DelPoint(object sender, MouseButtonEventArgs e)
        {
            if (WayPoints == null)
                return;
            WayPoints.Remove(Marker_Edit);
            MainMap.Markers.Remove(Marker_Edit);
            Marker_Edit = null;
            
            UpdatePolygon();
            //fix title
            int indx= 0;
            foreach (GMapMarker marker in this.WayPoints)
            {
                ((CustomMarkerRed)marker.Shape).Title = indx.ToString();
                indx++;
            }
        }
        /// <summary>
        /// Removes every waypoint but keeps the list, then puts back the three fixed entries (home,
        /// aircraft, route line), so AddPoint's count of three still means no waypoint is present.
        /// </summary>
        void Image_MouseLeftButtonDown_ClearPoint(object sender, MouseButtonEventArgs e)
        {
            if(WayPoints!=null)
                WayPoints.Clear();
            MainMap.Markers.Clear();
            MainMap.Markers.Add(HomeMarker);
            MainMap.Markers.Add(currentMarker);
            MainMap.Markers.Add(mGMapPolygon);
            UpdatePolygon();
        }



        /// <summary>
        /// 计算经纬度对应的米制长度
        /// </summary>
        private const double EARTH_RADIUS = 6378.137;//地球半径
        /// <summary>
        /// Converts degrees to radians for GetDistance_cm.
        /// </summary>
        private static double rad(double d)
        {
            return d * Math.PI / 180.0;
        }
        //计算两点位置的距离，返回两点的距离，单位 厘米米
        public static double GetDistance_cm(double lat1, double lng1, double lat2, double lng2)
        {
            double radLat1 = rad(lat1);
            double radLat2 = rad(lat2);
            //delta 维度差
            double delta_lat = radLat1 - radLat2;
            double delta_lon = rad(lng1) - rad(lng2);
            // Haversine formula: the central angle in radians between the two points. The radius
            // is in km, so multiplying by 100000 gives centimetres, rounded to whole cm. A 0.001
            // degree step in latitude gives 1.745e-5 rad × 6378.137 = 0.11132 km, or 11132 cm.
            double result = 2 * Math.Asin(Math.Sqrt(Math.Pow(Math.Sin(delta_lat / 2), 2) + Math.Cos(radLat1) * Math.Cos(radLat2) * Math.Pow(Math.Sin(delta_lon / 2), 2)));
            result = result * EARTH_RADIUS;
            result = Math.Round(result * 100000);
            return result;
        }


        /// <summary>
        /// PointAttr_AM
        /// </summary>

        Point pa_plane_inloc;
        /// <summary>
        /// Records where inside the panel it was grabbed, so it does not jump to the cursor when
        /// moved.
        /// </summary>
        void PointAttr_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            pa_plane_inloc = Mouse.GetPosition((IInputElement)sender);
        }

        /// <summary>
        /// While the left button is held, moves the panel so the grab point follows the cursor,
        /// using page coordinates for the margin.
        /// </summary>
        void PointAttr_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Released)
                return;
            Grid pp = (Grid)sender;

            Point mPointF = Mouse.GetPosition(this);

            pp.Margin = new Thickness(mPointF.X - pa_plane_inloc.X, mPointF.Y - pa_plane_inloc.Y, 0, 0);

        }

        private void Page_MouseMove_1(object sender, MouseEventArgs e)
        {

        }
    }
}
