/*
 * Declares the delegate, empty argument type and insert or remove kinds for device change
 * notifications.
 */
namespace SF3Patcher
{
    internal delegate void DeviceChangeEventHandler(object sender, DeviceChangeEventArgs ea);

    internal class DeviceChangeEventArgs : System.EventArgs
    {
    }

    internal enum DeviceChangeEventType
    {
        DeviceInserted,
        DeviceRemoved
    }
}
