using System.Windows;

namespace FlightTools_V2
{
    public partial class App : Application
    {
    }
}
