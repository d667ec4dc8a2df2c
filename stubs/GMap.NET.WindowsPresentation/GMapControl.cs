// Stand-in for the GMap.NET.WindowsPresentation map control, which no registry here serves. No
// map tiles are fetched or drawn: the control keeps the map's Web-Mercator geometry (256-pixel
// tiles, Position at the control's centre), so the map page's own code computes real places and
// distances, and it draws the markers' shapes at their projected places. Only the members the
// map page calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GMap.NET
{
    public struct PointLatLng
    {
        public double Lat;
        public double Lng;

        public PointLatLng(double lat, double lng)
        {
            Lat = lat;
            Lng = lng;
        }
    }

    /// <summary>A place on the control, in pixels.</summary>
    public struct GPoint
    {
        public long X;
        public long Y;

        public GPoint(long x, long y)
        {
            X = x;
            Y = y;
        }
    }

    public enum AccessMode { ServerAndCache, CacheOnly }

    public class MapManager
    {
        public AccessMode Mode;
    }
}

namespace GMap.NET.MapProviders
{
    public class MapProvider
    {
        public readonly string Name;
        public MapProvider(string name) { Name = name; }
    }

    public static class GMapProviders
    {
        public static readonly MapProvider BingSatelliteMap = new MapProvider("BingSatelliteMap");
    }
}

namespace GMap.NET.WindowsPresentation
{
    public class GMapControl : ContentControl
    {
        private Canvas Layer = new Canvas { Background = Brushes.Transparent, ClipToBounds = true };
        private PointLatLng position;
        private double zoom;

        public MapManager Manager { get; } = new MapManager();
        public MapProviders.MapProvider MapProvider { get; set; }
        public int MinZoom { get; set; } = 1;
        public int MaxZoom { get; set; } = 20;
        public ObservableCollection<GMapMarker> Markers { get; } = new ObservableCollection<GMapMarker>();

        public GMapControl()
        {
            Content = Layer;
            Markers.CollectionChanged += (s, e) => ShowMarkers();
            SizeChanged += (s, e) => Refresh();
        }

        public PointLatLng Position
        {
            get { return position; }
            set { position = value; Refresh(); }
        }

        public double Zoom
        {
            get { return zoom; }
            set { zoom = value; Refresh(); }
        }

        /// <summary>Width of the whole world map at the current zoom, in pixels.</summary>
        private double WorldSize { get { return 256 * Math.Pow(2, zoom); } }

        /// <summary>Pixel of a place on the whole world map at the current zoom.</summary>
        private Point ToWorld(PointLatLng p)
        {
            double size = WorldSize;
            double sin = Math.Sin(p.Lat * Math.PI / 180);
            return new Point((p.Lng + 180) / 360 * size, (0.5 - Math.Log((1 + sin) / (1 - sin)) / (4 * Math.PI)) * size);
        }

        public GPoint FromLatLngToLocal(PointLatLng p)
        {
            Point w = ToWorld(p), c = ToWorld(position);
            return new GPoint((long)Math.Round(w.X - c.X + ActualWidth / 2), (long)Math.Round(w.Y - c.Y + ActualHeight / 2));
        }

        public PointLatLng FromLocalToLatLng(int x, int y)
        {
            double size = WorldSize;
            Point c = ToWorld(position);
            double wx = (c.X + x - ActualWidth / 2) / size, wy = (c.Y + y - ActualHeight / 2) / size;
            return new PointLatLng(90 - 360 * Math.Atan(Math.Exp((wy - 0.5) * 2 * Math.PI)) / Math.PI, wx * 360 - 180);
        }

        private void ShowMarkers()
        {
            Layer.Children.Clear();
            foreach (GMapMarker m in Markers)
            {
                m.Map = this;
                if (m.Shape == null) continue;
                Panel.SetZIndex(m.Shape, m.ZIndex);
                Layer.Children.Add(m.Shape);
            }
            Refresh();
        }

        private void Refresh()
        {
            foreach (GMapMarker m in Markers)
                m.Place();
        }
    }

    public class GMapMarker
    {
        protected PointLatLng position;
        internal GMapControl Map;

        public UIElement Shape { get; set; }
        public int ZIndex { get; set; }

        public GMapMarker(PointLatLng pos)
        {
            position = pos;
        }

        public PointLatLng Position
        {
            get { return position; }
            set { position = value; Place(); }
        }

        /// <summary>Centres the shape on the marker's place.</summary>
        internal virtual void Place()
        {
            if (Map == null || Shape == null) return;
            Shape.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            GPoint p = Map.FromLatLngToLocal(position);
            Canvas.SetLeft(Shape, p.X - Shape.DesiredSize.Width / 2);
            Canvas.SetTop(Shape, p.Y - Shape.DesiredSize.Height / 2);
        }
    }

    /// <summary>A line through Points, drawn into its Shape, a Path; its Position is the first point.</summary>
    public class GMapPolygon : GMapMarker
    {
        public List<PointLatLng> Points;

        public GMapPolygon(IEnumerable<PointLatLng> points) : base(new PointLatLng())
        {
            Points = new List<PointLatLng>(points);
        }

        public void RegenerateShape(GMapControl map)
        {
            Map = map;
            Place();
        }

        internal override void Place()
        {
            Path path = Shape as Path;
            if (Map == null || path == null || Points.Count == 0) return;
            position = Points[0];
            PointCollection local = new PointCollection();
            foreach (PointLatLng p in Points)
            {
                GPoint g = Map.FromLatLngToLocal(p);
                local.Add(new Point(g.X, g.Y));
            }
            PathFigure figure = new PathFigure { StartPoint = local[0] };
            figure.Segments.Add(new PolyLineSegment(local, true));
            path.Data = new PathGeometry(new PathFigure[] { figure });
        }
    }
}
