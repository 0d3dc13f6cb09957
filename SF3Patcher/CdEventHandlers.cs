/*
 * Declares delegate signatures and empty event-argument types for CD read-progress and data-read
 * events.
 */
namespace SF3Patcher
{
    public delegate void CdReadProgressEventHandler(object sender, ReadProgressEventArgs ea);
    public delegate void CdDataReadEventHandler(object sender, DataReadEventArgs ea);

    public class ReadProgressEventArgs : System.EventArgs
    {
    }

    public class DataReadEventArgs : System.EventArgs
    {
    }
}
