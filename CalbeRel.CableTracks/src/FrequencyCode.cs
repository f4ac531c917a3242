/*
 * Maps the upload frequency number that a server reply gives for a department to an enum. The
 * member values match that number one for one, so 0 to 6 convert directly; for example 4 gives
 * MonthlyWithReminder.
 */
namespace CalbeRel.CableTracks
{
    public enum FrequencyCode
    {
        NoneConfigured = 0,
        Quarterly = 1,
        QuarterlyWithReminder = 2,
        Monthly = 3,
        MonthlyWithReminder = 4,
        Weekly = 5,
        WeeklyWithReminder = 6
    }

    public static class FrequencyCodeUtils
    {
        public static FrequencyCode getFrequencyCode(int frequency)
        {
            var frequencyCode = FrequencyCode.NoneConfigured;

            switch (frequency)
            {
                case 0:
                    frequencyCode = FrequencyCode.NoneConfigured;
                    break;
                case 1:
                    frequencyCode = FrequencyCode.Quarterly;
                    break;
                case 2:
                    frequencyCode = FrequencyCode.QuarterlyWithReminder;
                    break;
                case 3:
                    frequencyCode = FrequencyCode.Monthly;
                    break;
                case 4:
                    frequencyCode = FrequencyCode.MonthlyWithReminder;
                    break;
                case 5:
                    frequencyCode = FrequencyCode.Weekly;
                    break;
                case 6:
                    frequencyCode = FrequencyCode.WeeklyWithReminder;
                    break;
                // Numbers outside 0 to 6, such as 9 or -1, fall back to NoneConfigured, the same
                // result as 0, so an unknown setting reads as unconfigured.
                default:
                    frequencyCode = FrequencyCode.NoneConfigured;
                    break;
            }

            return frequencyCode;
        }
    }
}
