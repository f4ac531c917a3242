/*
 * Builds the column layout of a complete .dat file as a CustomCsvFormat: comma separator, ten
 * header fields and twelve body fields. Each field is given as a compact identifier plus a spaced,
 * readable label, for example "FileStartAddress" and "File Start Address". Nothing is cached, so
 * each call constructs a new format object that the caller can change without affecting other
 * callers.
 */
using CalbeRel.LocatorUtils;
using System;

namespace CalbeRel.Locators
{
    /// <summary>
    /// Fields in file format, i.e. for dat file
    /// </summary>
    public class LocatorFileFieldList
    {
        /// <summary>
        /// Returns fields in complete .dat file
        /// </summary>
        /// <returns></returns>
        public static CustomCsvFormat getFullFieldList()
        {
            //create list of fields in file
            CustomCsvFormat customCsvFormat = new CustomCsvFormat();
            // Comma-separated columns.
            customCsvFormat.separator = ",";
            //header fields
            customCsvFormat.headerFields.Add(new CustomField("FileIndex", "File Index"));
            // Header fields describe the transfer and the device as a whole, from file index
            // through transfer time and user.
            customCsvFormat.headerFields.Add(new CustomField("FileLength", "File Length"));
            customCsvFormat.headerFields.Add(new CustomField("FileStartAddress", "File Start Address"));
            customCsvFormat.headerFields.Add(new CustomField("FirmwareVersion", "Firmware Version"));
            customCsvFormat.headerFields.Add(new CustomField("Model", "Model"));
            customCsvFormat.headerFields.Add(new CustomField("LocatorDateTime", "Locator Date/Time"));
            customCsvFormat.headerFields.Add(new CustomField("SerialNumber", "Serial Number"));
            customCsvFormat.headerFields.Add(new CustomField("TransferredBy", "Transferred By"));
            customCsvFormat.headerFields.Add(new CustomField("TransferDateTime", "Transfer Date/Time"));
            customCsvFormat.headerFields.Add(new CustomField("User", "User"));
            //body fields
            customCsvFormat.bodyFields.Add(new CustomField("Battery", "Battery"));
            // Body fields are per-record values; their keys are added in alphabetical order, from
            // Battery to Unit.
            customCsvFormat.bodyFields.Add(new CustomField("CalDue", "Cal Due"));
            customCsvFormat.bodyFields.Add(new CustomField("DateTime", "Date/Time"));
            customCsvFormat.bodyFields.Add(new CustomField("Depth", "Depth"));
            customCsvFormat.bodyFields.Add(new CustomField("EST", "EST"));
            customCsvFormat.bodyFields.Add(new CustomField("Hazard", "Hazard"));
            customCsvFormat.bodyFields.Add(new CustomField("Latitude", "Latitude"));
            customCsvFormat.bodyFields.Add(new CustomField("LineSonde", "Line/Sonde"));
            customCsvFormat.bodyFields.Add(new CustomField("Longitude", "Longitude"));
            customCsvFormat.bodyFields.Add(new CustomField("Mode", "Mode"));
            customCsvFormat.bodyFields.Add(new CustomField("Signal", "Signal"));
            customCsvFormat.bodyFields.Add(new CustomField("Unit", "Unit"));
            // Returns the newly built object; callers own it and may add or remove fields.
            return customCsvFormat;
        }
    }
}
