/*
 * Holds one colour as four byte channels, opaque black by default, and renders it as a KML hex
 * colour string.
 */
using System;

namespace CalbeRel.LocatorUtils
{
    public  class Colour
    {
        public Byte alpha;
        public Byte red;
        public Byte green;
        public Byte blue;

       public Colour()
        {
            alpha = 0xff;
            red = 0x0;
            green = 0x0;
            blue = 0x0;
        }

       public Colour(Byte a, Byte r, Byte g, Byte b)
        {
            alpha = a;
            red = r;
            green = g;
            blue = b;
        }

       /// <summary>
       /// KML orders channels alpha, blue, green, red, so an opaque pure red gives "FF0000FF".
       /// </summary>
       public string toKmlString()
       {
           string encoding = "{0:X2}{1:X2}{2:X2}{3:X2}";
           string output = String.Format(encoding, alpha, blue, green, red);

           return output;
       }
    }
}
