using System;

namespace CalbeRel.Locators
{
    /// <summary>
    /// Type of character expected at end of locator response
    /// </summary>
    public enum LocatorExpectedEnding
    {
        /// <summary>
        /// Carriage return expected
        /// </summary>
        CR,
        /// <summary>
        /// Linefeed expected
        /// </summary>
        LF,
        /// <summary>
        /// CR OR LF expected
        /// </summary>
        CRorLF,
        /// <summary>
        /// Number of characters expected
        /// </summary>
        NumChars
    }
}
