/*
 * Converts colours between RGB and hue, saturation and brightness, using the same scales as
 * Color.GetHue, GetSaturation and GetBrightness: hue in degrees from 0 to 360, and the other two
 * from 0 to 1. Each helper reads the components of the input colour, replaces or transforms some
 * of them, and rebuilds the result through FromAhsb, keeping the original alpha.
 */
using System;
using System.Drawing;

namespace Console.Controls.Wizard
{
    public static class ColorAid
    {
        #region ChangeHue()
        public static Color ChangeHue(Color color, Single hue)
        {
            return FromAhsb(color.A, hue, color.GetSaturation(), color.GetBrightness());
        }
        #endregion

        #region ChangeSaturation()
        public static Color ChangeSaturation(Color color, Single saturation)
        {
            return FromAhsb(color.A, color.GetHue(), saturation, color.GetBrightness());
        }
        #endregion

        #region ChangeBrightness()
        public static Color ChangeBrightness(Color color, Single brightness)
        {
            return FromAhsb(color.A, color.GetHue(), color.GetSaturation(), brightness);
        }
        #endregion

        #region GetComplement()
        public static Color GetComplement(Color color)
        {
            Single hue = color.GetHue();
            Single saturation = color.GetSaturation();
            Single brightness = color.GetBrightness();

            // Rotates the hue half a turn, for example 30 to 210 and 200 to 20, and mirrors the
            // lightness, which in HSL gives the inverse colour (255 minus each channel).
            Single h2 = hue < 180f ? hue + 180f : hue - 180f;
            Single s2 = saturation;
            Single b2 = 1f - brightness;

            return FromAhsb(color.A, h2, s2, b2);
        }
        #endregion

        #region FromAhsb()
        /// <summary>
        /// Standard HSL to RGB conversion. Zero brightness gives black, and zero saturation gives a
        /// grey of that brightness. Otherwise each channel samples a piecewise linear ramp at the
        /// hue shifted by +1/3, 0 and -1/3 of a turn. Example: hue 0, saturation 1 and brightness
        /// 0.5 give t2 = 1 and t1 = 0 and positions 1/3, 0 and 2/3, so the result is red 255, green
        /// 0, blue 0.
        /// </summary>
        public static Color FromAhsb(Int32 alpha, Single hue, Single saturation, Single brightness)
        {
            double red, green, blue;

            double h = hue / 360d;

            if (brightness == 0)
            {
                red = 0;
                green = 0;
                blue = 0;
            }
            else if (saturation == 0)
            {
                red = brightness;
                green = brightness;
                blue = brightness;
            }
            else
            {
                double t2 = (brightness <= 0.5) ? brightness * (1.0 + saturation) : brightness + saturation - (brightness * saturation);
                double t1 = 2 * brightness - t2;

                double[] c = new double[] { h + 1.0 / 3.0, h, h - 1.0 / 3.0 };

                double[] t3 = new double[3];

                // Each position is wrapped into the range 0 to 1 before its ramp segment is
                // chosen.
                for (Int32 i = 0; i < 3; i++)
                {
                    if (c[i] < 0)
                        c[i]++;
                    if (c[i] > 1)
                        c[i]--;

                    if ((6.0 * c[i]) < 1.0)
                        t3[i] = t1 + (t2 - t1) * c[i] * 6;
                    else if ((2.0 * c[i]) < 1.0)
                        t3[i] = t2;
                    else if ((3.0 * c[i]) < 2.0)
                        t3[i] = t1 + (t2 - t1) * ((2.0 / 3.0) - c[i]) * 6;
                    else
                        t3[i] = t1;
                }

                red = t3[0];
                green = t3[1];
                blue = t3[2];
            }

            // Channels are truncated, not rounded. Inputs outside the expected ranges can give
            // values outside 0 to 255, which Color.FromArgb rejects with an ArgumentException.
            return Color.FromArgb(alpha, (Int32)(255 * red), (Int32)(255 * green), (Int32)(255 * blue));
        }
        #endregion
    }
}
