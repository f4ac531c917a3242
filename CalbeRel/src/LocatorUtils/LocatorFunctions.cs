/*
 * Converts between decimal degrees and NMEA-style values packed as degrees times 100 plus minutes,
 * and returns 0 for a null input.
 */
using System;

namespace CalbeRel.LocatorUtils
{
    public class LocatorFunctions
    {
        /// <summary>
        /// The sign is removed, whole degrees are scaled by 100 and the fraction becomes minutes,
        /// then the sign is put back; 12.5 gives 1200 + 30 = 1230.
        /// </summary>
        public static double degreesToNmea(double? degrees)
        {
            if (degrees == null)
            {
                return 0;
            }

            double nmea;
            double minDec;
            bool neg = false;

            if (degrees < 0 && degrees != null)
            {
                neg = true;
                degrees = -1 * degrees;
            }

            nmea = Math.Floor((double)degrees);
            minDec = (double)degrees - nmea;
            nmea = nmea * 100 + minDec * 60;

            if (neg)
            {
                nmea = -1 * nmea;
            }

            return nmea;
        }

        /// <summary>
        /// Reverses degreesToNmea: 1230 splits into 12 degrees and 30 minutes, giving 12.5.
        /// </summary>
        public static double nmeaTodegrees(double? nmea)
        {
            if (nmea == null)
            {
                return 0;
            }

            double degrees;
            double min;
            int neg = 1;

            if (nmea < 0 && nmea != null)
            {
                neg = -1;
                nmea = -1 * nmea;
            }

            degrees = Math.Floor((double)nmea / 100);
            min = (double)nmea - degrees * 100;
            degrees = degrees + min / 60;

            if (neg == -1)
            {
                degrees = -1 * degrees;
            }

            return degrees;
        }
    }
}
