/*
 * Describes a CSV layout as two ordered lists of name-and-label fields, one for header rows and
 * one for body rows, plus a separator string.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CalbeRel.Locators
{
    public class CustomCsvFormat
    {
        public List<CustomField> headerFields = new List<CustomField>();

        public List<CustomField> bodyFields = new List<CustomField>();

        public CustomCsvFormat()
        {
            // Set here so a new format uses a comma unless changed.
            separator = ",";
        }

        public string separator { get; set; }
    }

    public class CustomField
    {
        public string name { get; set; }

        public string label { get; set; }

        public CustomField()
        {
        }

        public CustomField(string fieldName, string fieldLabel)
        {
            name = fieldName;
            label = fieldLabel;
        }
    }
}
