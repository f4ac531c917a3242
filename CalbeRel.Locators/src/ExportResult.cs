/*
 * Export outcome codes; Ok is zero, so an unassigned result reads as Ok.
 */
using System;

namespace CalbeRel.Locators
{
    public enum ExportResult
    {
        Ok,
        NoGpsData,
        Exception
    }
}
