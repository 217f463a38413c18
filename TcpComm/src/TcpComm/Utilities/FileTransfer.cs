namespace TcpComm.Utilities
{
    /// <summary>
    /// The ends of a file transfer over a data stream; a session keeps them by stream name.
    /// </summary>
    public class FileTransfer
    {
        public class Reader
        {
        }

        public class Writer
        {
        }
    }
}
