/*
 * Builds the dashboard in code: a two-colour horizon canvas under a fixed yellow aircraft line and
 * a white heading triangle, on a 100-unit face that is clipped to its bounds and scaled to the
 * control by a Viewbox. SetAttAngle only changes the three transforms, so nothing is rebuilt.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FlightTools_V2
{
    /// <summary>
    /// Attitude dashboard: a horizon that tilts with roll and moves with pitch, and a heading mark
    /// that turns with yaw. Angles in degrees, one degree of pitch a unit of the 100 x 100 face.
    /// </summary>
    public class UC_AttDashBoard2 : UserControl
    {
        private TranslateTransform PitchTrans = new TranslateTransform();
        private RotateTransform RollTrans = new RotateTransform(0, 50, 50);
        private RotateTransform YawTrans = new RotateTransform(0, 50, 50);

        public UC_AttDashBoard2()
        {
            Canvas horizon = new Canvas();
            // The sky spans y -100 to 50 and the ground 50 to 200, so with no pitch the horizon
            // lies on the face's centre line; a pitch past ±50 moves it off the face.
            horizon.Children.Add(Place(new Rectangle { Width = 300, Height = 150, Fill = Brushes.SkyBlue }, -100, -100));
            horizon.Children.Add(Place(new Rectangle { Width = 300, Height = 150, Fill = Brushes.SaddleBrown }, -100, 50));
            TransformGroup att = new TransformGroup();
            // The translation is applied before the rotation about the face centre (50, 50): pitch
            // 10 with roll 0 puts the horizon at y 60, and any roll then turns that shifted line
            // about the centre.
            att.Children.Add(PitchTrans);
            att.Children.Add(RollTrans);
            horizon.RenderTransform = att;

            Canvas face = new Canvas { Width = 100, Height = 100, ClipToBounds = true };
            face.Children.Add(horizon);
            face.Children.Add(new Line { X1 = 30, Y1 = 50, X2 = 70, Y2 = 50, Stroke = Brushes.Yellow, StrokeThickness = 2 });
            face.Children.Add(new Polygon { Points = new PointCollection { new Point(50, 2), new Point(45, 12), new Point(55, 12) }, Fill = Brushes.White, RenderTransform = YawTrans });
            Content = new Viewbox { Child = face };
        }

        private static UIElement Place(UIElement e, double left, double top)
        {
            Canvas.SetLeft(e, left);
            Canvas.SetTop(e, top);
            return e;
        }

        public void SetAttAngle(double pitch, double roll, double yaw)
        {
            PitchTrans.Y = pitch;
            // A positive RotateTransform angle turns clockwise on screen, so roll 20 turns the
            // horizon 20° counterclockwise.
            RollTrans.Angle = -roll;
            YawTrans.Angle = yaw;
        }
    }
}
