using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using GMap.NET.WindowsPresentation;

namespace Demo.WindowsPresentation.CustomMarkers
{
    /// <summary>
    /// Waypoint marker: an image with the title on it and a line of text under it. The left
    /// button drags it over the map, moving Marker.Position.
    /// </summary>
    public class CustomMarkerRed : StackPanel
    {
        public GMapMarker Marker;
        public float Altitude;
        public float FlySpeed;
        public int Hovertime;
        public bool CanDrag = true;
        /// <summary>Raised when the left button goes down on the marker, before a drag.</summary>
        public event MouseButtonEventHandler UserMouseLeftButtonDown;

        protected GMapControl Map;
        protected Grid Body = new Grid();
        private Image Img = new Image { Width = 24, Height = 24 };
        private TextBlock TitleText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        private TextBlock BTitleText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.White };
        private Popup Pop = new Popup();

        public CustomMarkerRed(GMapControl map, GMapMarker marker, string title) : this(map, marker, title, "LP1.png")
        {
        }

        protected CustomMarkerRed(GMapControl map, GMapMarker marker, string title, string img)
        {
            Map = map;
            Marker = marker;
            Title = title;
            SetImg(img);
            Body.Children.Add(Img);
            Body.Children.Add(TitleText);
            Children.Add(Body);
            Children.Add(BTitleText);
            Pop.PlacementTarget = this;
            Pop.Child = new TextBlock { Background = Brushes.White };
        }

        public string Title
        {
            get { return TitleText.Text; }
            set { TitleText.Text = value; }
        }

        public string BTitle
        {
            get { return BTitleText.Text; }
            set { BTitleText.Text = value; }
        }

        /// <summary>Shows an image of the program's Resource folder.</summary>
        public void SetImg(string file)
        {
            Img.Source = new BitmapImage(new Uri("pack://application:,,,/Resource/" + file));
        }

        /// <summary>Shows msg in a pop-up beside the marker; null closes it.</summary>
        public void ShowPop(string msg)
        {
            ((TextBlock)Pop.Child).Text = msg;
            Pop.IsOpen = msg != null;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (UserMouseLeftButtonDown != null) UserMouseLeftButtonDown(this, e);
            if (CanDrag) CaptureMouse();
            // the map must not start drawing a path under the marker
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!IsMouseCaptured || e.LeftButton != MouseButtonState.Pressed) return;
            Point p = e.GetPosition(Map);
            Marker.Position = Map.FromLocalToLatLng((int)p.X, (int)p.Y);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            ReleaseMouseCapture();
        }
    }

    /// <summary>Home marker; it is not dragged.</summary>
    public class CustomMarkerHome : CustomMarkerRed
    {
        public CustomMarkerHome(GMapControl map, GMapMarker marker, string title) : base(map, marker, title, "red-dot.png")
        {
            CanDrag = false;
        }
    }

    /// <summary>Aircraft marker: an arrow turned to the heading.</summary>
    public class CustomMarkerAircraft : CustomMarkerRed
    {
        private RotateTransform Heading = new RotateTransform();

        public CustomMarkerAircraft(GMapControl map, GMapMarker marker, string title) : base(map, marker, title, "LP1.png")
        {
            Body.Children.Add(new Polygon
            {
                Points = new PointCollection { new Point(12, 0), new Point(4, 24), new Point(12, 18), new Point(20, 24) },
                Fill = Brushes.Yellow,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = Heading
            });
        }

        public void dSetAngle(double angle)
        {
            Heading.Angle = angle;
        }
    }

    /// <summary>A cross marker; the map page only declares one.</summary>
    public class Cross : FrameworkElement
    {
    }
}
