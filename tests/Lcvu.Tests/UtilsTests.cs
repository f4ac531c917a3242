/*
 * Checks three things in the locator utilities: NMEA to decimal-degree conversion and back with
 * the sign kept on the whole value, KML colour strings picked by mode or mode name, and the list
 * of cultures that have a UI string table.
 */
using CalbeRel.LocatorUtils;
using selrovel.StringTables;
using System.Globalization;
using System.Linq;
using Xunit;

namespace selrovel.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void NmeaAndDegreesConvertBothWaysKeepingTheSign()
        {
            // degreesToNmea writes whole degrees times 100 plus minutes: 51.5 gives 51 × 100 + 0.5
            // × 60 = 5130, and −0.25 gives −15. Null gives 0.
            Assert.Equal(5130, LocatorFunctions.degreesToNmea(51.5), 9);
            Assert.Equal(-15, LocatorFunctions.degreesToNmea(-0.25), 9);
            Assert.Equal(-130.5, LocatorFunctions.degreesToNmea(-(1 + 30.5 / 60)), 9);
            Assert.Equal(0, LocatorFunctions.degreesToNmea(null));

            Assert.Equal(51.5, LocatorFunctions.nmeaTodegrees(5130), 9);
            Assert.Equal(-0.25, LocatorFunctions.nmeaTodegrees(-15), 9);
            Assert.Equal(-(1 + 30.5 / 60), LocatorFunctions.nmeaTodegrees(-130.5), 9);
            Assert.Equal(0, LocatorFunctions.nmeaTodegrees(null));
        }

        [Fact]
        public void KmlColoursAreWrittenAabbggrrByModeOrNameAndBlackOtherwise()
        {
            // Strings follow KML's alpha-blue-green-red order. The name "power" in lower case
            // matches Mode.Power, and an unknown name like Sonde gives black.
            Assert.Equal("FF1400FF", LocatorModeColours.getKmlColourString(LocatorModeColours.Mode.Power));
            Assert.Equal("FFFF0080", LocatorModeColours.getKmlColourString(LocatorModeColours.Mode.Radio));
            Assert.Equal("FF1478FF", LocatorModeColours.getKmlColourString("8KHz"));
            Assert.Equal("FF1400FF", LocatorModeColours.getKmlColourString("power"));
            Assert.Equal("FF000000", LocatorModeColours.getKmlColourString("Sonde"));
        }

        /// <summary>
        /// The Settings tab lists the cultures that have a string table, as DisplaySupportedLanguages
        /// finds them.
        /// </summary>
        [Fact]
        public void LanguageListHoldsTheNeutralLanguage()
        {
            // Keeps non-invariant cultures that have their own string table, without creating sets
            // or trying parents; only en-GB qualifies.
            var listed = CultureInfo.GetCultures(CultureTypes.AllCultures)
                .Where(c => c.ToString() != "" && UiStrings.ResourceManager.GetResourceSet(c, true, false) != null)
                .Select(c => c.NativeName + "\t[" + c + "]");
            Assert.Equal(new[] { new CultureInfo("en-GB").NativeName + "\t[en-GB]" }, listed);
        }
    }
}
