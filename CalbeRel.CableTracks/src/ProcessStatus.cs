/*
 * Holds a process status reply: the response code as text and mapped, and the process ID, status,
 * progress and message.
 */
namespace CalbeRel.CableTracks
{
    public class ProcessStatus
    {
        public int ID { get; set; }
        public string Message { get; set; }
        public int Status { get; set; }
        public int Progress { get; set; }
    }

    public class ProcessStatusReply
    {
        public ProcessStatus Process { get; set; }
        public string ResponseCodeString { get; set; }
        public ResponseCode ResponseCode { get; set; }
    }
}
