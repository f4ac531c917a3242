/*
 * Holds the reply to the all-senders request: the account, the server's response code as text and
 * mapped, and the listed senders with their departments.
 */
using System.Collections.Generic;

namespace CalbeRel.CableTracks
{
    public class Sender
    {
        public string Name { get; set; }
        public string Department { get; set; }
    }

    public class AllSenders
    {
        public AllSenders()
        {
            
        }
        public string Account { get; set; }
        public string ResponseCodeString { get; set; }
        public ResponseCode ResponseCode { get; set; }
        public List<Sender> Senders = new List<Sender>();
    }
}
