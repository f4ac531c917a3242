using CalbeRel.Locators;
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace selrovel
{
    /// <summary>
    /// A format file's first line is &lt;LOGICATEXP&gt;, followed by lines such as sep=;, hdr=NAME,
    /// Label and bdy=NAME, Label, in that order.
    /// </summary>
    public class CustomCsv
    {
        public static void setFormatPath(string pathForFormats)
        {
            formatPath = pathForFormats;
        }




        //read a custom CSV format from disk
        //including all the fields and the file format
        //PARAMETERS
        // formatName           name of the format to read 
        // format               format object to fill up with the format definition
        //RETURNS   the result of the filreading process as an enumerator

        public static Result readCustomCsvFormat(string formatName, ref CustomCsvFormat format)
        {
            try
            {
                // The format name becomes the file name with the .lef extension inside formatPath.
                string fileDescriptionName = Path.Combine(formatPath, formatName + ".lef");
                StreamReader streamReader = new System.IO.StreamReader(fileDescriptionName);

                // first, check whether the file is correct
                string checkFileRead = streamReader.ReadLine();
                if (checkFileRead == null) { streamReader.Close(); return Result.EmptyFile; }
                // The header check ignores case and surrounding spaces, so "<logicatexp> " is
                // accepted.
                if (checkFileRead.Trim().ToUpper() != "<LOGICATEXP>") { streamReader.Close(); return Result.IncorrectHeader; }

              
                //clear the old intances if they exist
                format.headerFields.Clear();
                // The lists are cleared only after the header checks pass, so an empty or foreign
                // file leaves format untouched. The separator is kept when no sep line exists.
                format.bodyFields.Clear();


                //and store them again ...
                while ((checkFileRead = streamReader.ReadLine()) != null)
                {
                    // Only the text up to the second '=' is used. For example, "sep==" splits into
                    // "sep", "" and "", which gives an empty separator.
                    string[] tokenline = checkFileRead.Split('=');              //split into instruction and value
                    if (tokenline.Length < 2) continue;
                    switch (tokenline[0].Trim().ToUpper())
                    {
                       //all header fields have form of > hdr=TRACENAME, Trace name   (name, UI name)
                        case "SEP":
                            // The separator is not trimmed, so a space or a tab separator survives
                            // the round trip.
                            format.separator = tokenline[1];
                            break;
                           
                        case "HDR":
                            // Only the first two comma parts are used, so "hdr=A, x, y" gives the
                            // label "x". Lines with fewer than two parts are skipped.
                            string[] headerField = tokenline[1].Split(',');
                            if (headerField.Length < 2) continue;
                            format.headerFields.Add(new CustomField(headerField[0].Trim(), headerField[1].Trim()));
                        break;
                        //all body fields have form of > bdy=TRACENAME, Trace name    (name, UI name)
                        case "BDY":
                            string[] bodyField = tokenline[1].Split(',');
                            if (bodyField.Length >= 2)        //if the data is ok we add it to the list of fields
                            {
                                format.bodyFields.Add(new CustomField(bodyField[0].Trim(), bodyField[1].Trim()));
                            }
                            break;
                    }
                   
                }
                streamReader.Close();
            }
            catch
            {
                return Result.Exception;
            }
            return Result.Ok;
        }

        //write a custom CSV format to disk
        //including all the fields and the file format

        public static Result writeCustomCsvFormat(string formatName, CustomCsvFormat format)
        {
            try
            {
                string fileDescriptionName = Path.Combine(formatPath, formatName + ".lef");
                // StreamWriter replaces any existing file of that name.
                StreamWriter streamWriter = new System.IO.StreamWriter(fileDescriptionName);

                //write the description file header
                streamWriter.WriteLine("<LOGICATEXP>");
                streamWriter.WriteLine("sep=" + format.separator);              //write separator character
                
                
                //write the fields of the header section
                foreach( CustomField field in format.headerFields)
                {
                    // The writer puts ", " between name and label, and the reader trims both parts
                    // back.
                    streamWriter.WriteLine("hdr=" + field.name + ", " + field.label);
                }
                foreach (CustomField field in format.bodyFields)
                {
                    streamWriter.WriteLine("bdy=" + field.name + ", " + field.label);
                }

                streamWriter.Close();
            }
            catch
            {
                return Result.Exception;
            }
            return Result.Ok;
        }

        //delete a custom CSV format                
        // formatname, name of the CSV format to be deleted
        //returns Result.Ok also if the file does not exist

        public static Result deleteCustomCsvFormat(string formatName)
        {
            try
            {
                string fileDescriptionName = Path.Combine(formatPath, formatName + ".lef");
                // File.Delete does not throw when the file is missing, so deleting an absent
                // format returns Ok.
                File.Delete(fileDescriptionName);
            }
            catch
            {
                return Result.Exception;
            }

            return Result.Ok;
        }

        //get a string array of all the formats on the disk
        public static string[] getCustomCsvFormats()
        {
            // When the folder is missing or unreadable, an empty array is returned instead of an
            // exception.
            string[] result = new string[0];
            try
            {
                result = Directory.GetFiles(formatPath, "*.lef");
                for( int i=0; i<result.Length; i++)
                {
                    result[i] = Path.GetFileNameWithoutExtension(result[i]);

                }
            }
            catch
            { }
            
            return result;
        }




        public enum Result
        {
            Ok = 0,
            EmptyFile = 1,
            IncorrectHeader = 2,
            Exception = 3,

        }

        /// <summary>
        /// This is a relative path, so it resolves against the process's current directory unless
        /// setFormatPath replaces it.
        /// </summary>
        private static string formatPath = "Data\\";



    }

}
