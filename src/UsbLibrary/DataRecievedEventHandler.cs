using System.Linq;

namespace UsbLibrary
{
    /// <summary>
    /// The DataSendEventHandler class is used when we send data to a device
    /// </summary>
    public delegate void DataSendEventHandler(object sender, DataSendEventArgs args);

    /// <summary>
    /// The DataRecievedEventHandler class is used when we recieve data from a device
    /// </summary>
    public delegate void DataRecievedEventHandler(object sender, DataRecievedEventArgs args);
}
