/*
 * Holds an upload reply: the response code as text and mapped, and the returned process ID.
 */
namespace CalbeRel.CableTracks
{
    public class ProcessInfo
    {
        public int ID { get; set; }
    }

    public class UploadReply
    {
        public ProcessInfo Process { get; set; }
        public string ResponseCodeString { get; set; }
        public ResponseCode ResponseCode { get; set; }
    }
}
