/*
 * Holds the sender information reply: the sender's name, the response code as text and mapped, and
 * departments, the top-level one first, then its children.
 */
using System.Collections.Generic;
namespace CalbeRel.CableTracks
{
    public class Department
    {
        public string Name { get; set; }
        public FrequencyCode UploadFrequency { get; set; }
    }

    public class SenderInformation
    {
        public string Name { get; set; }
        public string ResponseCodeString { get; set; }
        public ResponseCode ResponseCode { get; set; }
        public List<Department> Departments = new List<Department>();
    }
}
