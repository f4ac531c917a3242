/*
 * Maps locator modes, given as an enum value or as a name, to fixed KML colour strings. Both
 * lookups share the same seven static Colour instances and return opaque black when nothing
 * matches.
 */
using System;

namespace CalbeRel.LocatorUtils
{
    public class LocatorModeColours
    {
        /// <summary>
        /// Each member has one static colour below and one case in each lookup; a member with no
        /// case gets the black fallback.
        /// </summary>
        public enum Mode { Power, Radio, F8kHz, F33kHz, Auto, F512Hz, F640Hz };

        /// <summary>
        /// Arguments are alpha, red, green, blue, all fully opaque; PowerColour renders as
        /// "FF1400FF" because KML writes blue before red.
        /// </summary>
        private static Colour PowerColour = new Colour(0xff, 0xff, 0x00, 0x14);
        private static Colour RadioColour = new Colour(0xff, 0x80, 0x00, 0xff);
        private static Colour F8kHzColour = new Colour(0xff, 0xff, 0x78, 0x14);
        private static Colour F33kHzColour = new Colour(0xff, 0x00, 0xf0, 0x14);
        private static Colour AutoColour = new Colour(0xff, 0x00, 0x00, 0xff);
        private static Colour F512HzColour = new Colour(0xff, 0x14, 0x78, 0xf0);
        private static Colour F640HzColour = new Colour(0xff, 0xff, 0xf0, 0x14);

        public static String getKmlColourString(Mode mode)
        {
            // Returned unchanged for an enum value outside the seven listed, such as a cast
            // integer.
            String output = "FF000000";
            switch (mode)
            {
                case Mode.Power:
                    output = PowerColour.toKmlString();
                    break;
                case Mode.Radio:
                    output = RadioColour.toKmlString();
                    break;
                case Mode.F8kHz:
                    output = F8kHzColour.toKmlString();
                    break;
                case Mode.F33kHz:
                    output = F33kHzColour.toKmlString();
                    break;
                case Mode.Auto:
                    output = AutoColour.toKmlString();
                    break;
                case Mode.F512Hz:
                    output = F512HzColour.toKmlString();
                    break;
                case Mode.F640Hz:
                    output = F640HzColour.toKmlString();
                    break;
            }
            return output;
        }

        /// <summary>
        /// Matching ignores case through ToUpper, so "power" hits POWER; a null mode throws before
        /// the switch.
        /// </summary>
        public static String getKmlColourString(String mode)
        {
            String output = "FF000000";
            switch (mode.ToUpper())
            {
                case "POWER":
                    output = PowerColour.toKmlString();
                    break;
                case "RADIO":
                    output = RadioColour.toKmlString();
                    break;
                // Frequency names have no leading F here, so "8kHz" matches but the enum name
                // "F8kHz" falls to the default.
                case "8KHZ":
                    output = F8kHzColour.toKmlString();
                    break;
                case "33KHZ":
                    output = F33kHzColour.toKmlString();
                    break;
                case "AUTO":
                    output = AutoColour.toKmlString();
                    break;
                case "512HZ":
                    output = F512HzColour.toKmlString();
                    break;
                case "640HZ":
                    output = F640HzColour.toKmlString();
                    break;
            }
            return output;
        }

    }
}
