/*
 * Measures how different two colours look. Each sRGB colour is decoded to linear light, converted
 * through CIE XYZ to CIELAB, and the two Lab triples are compared with the CIEDE2000 formula. That
 * formula weights the lightness, chroma and hue differences and adds a rotation term for blues.
 * RgbColor holds encoded components, so glTF's linear factors must go through FromLinear first.
 */
using System;

namespace EvteTix.ImageProcessing
{
    /// <summary>An sRGB colour with components in [0, 1].</summary>
    public readonly struct RgbColor
    {
        public double R { get; }
        public double G { get; }
        public double B { get; }

        public RgbColor(double r, double g, double b)
        {
            R = r;
            G = g;
            B = b;
        }

        /// <summary>Encodes linear components (glTF factors) with the sRGB transfer curve.</summary>
        public static RgbColor FromLinear(float r, float g, float b) => new RgbColor(Encode(r), Encode(g), Encode(b));

        private static double Encode(double c)
        {
            // Clamping first keeps Pow away from negative bases, which would give NaN, and caps
            // values above 1 at white.
            c = Math.Min(1.0, Math.Max(0.0, c));
            // For example, linear 0.5 encodes to 1.055 * 0.5^(1/2.4) - 0.055, which is about
            // 0.735.
            return c <= 0.0031308 ? 12.92 * c : 1.055 * Math.Pow(c, 1.0 / 2.4) - 0.055;
        }

        /// <summary>
        /// This is the inverse of Encode, without clamping; for example, 0.735 decodes back to
        /// about 0.5.
        /// </summary>
        internal static double Decode(double c) => c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    /// <summary>CIEDE2000 colour difference of two sRGB colours (D65 white, via CIELAB).</summary>
    public static class Ciede2000
    {
        public static double ComputeDifference(in RgbColor a, in RgbColor b)
        {
            ToLab(a, out double l1, out double a1, out double b1);
            ToLab(b, out double l2, out double a2, out double b2);

            double c1 = Math.Sqrt(a1 * a1 + b1 * b1), c2 = Math.Sqrt(a2 * a2 + b2 * b2);
            double cBar7 = Math.Pow((c1 + c2) / 2, 7);
            // G stretches a* for colours with low chroma. At a mean chroma of 0 it is 0.5, so a*
            // is scaled by 1.5, and it falls toward 0 once chroma passes about 25.
            double g = 0.5 * (1 - Math.Sqrt(cBar7 / (cBar7 + Math.Pow(25, 7))));
            double ap1 = (1 + g) * a1, ap2 = (1 + g) * a2;
            double cp1 = Math.Sqrt(ap1 * ap1 + b1 * b1), cp2 = Math.Sqrt(ap2 * ap2 + b2 * b2);
            double hp1 = Hue(b1, ap1), hp2 = Hue(b2, ap2);

            double dL = l2 - l1, dC = cp2 - cp1;
            // When either primed chroma is zero the hue is undefined. The hue difference then
            // stays 0, and only lightness and chroma count.
            double dh = 0;
            if (cp1 * cp2 != 0)
            {
                dh = hp2 - hp1;
                // Take the shorter way round the hue circle; for example, hues 10 and 350 differ
                // by 340, which is corrected to -20.
                if (dh > 180) dh -= 360;
                else if (dh < -180) dh += 360;
            }
            double dH = 2 * Math.Sqrt(cp1 * cp2) * Math.Sin(Rad(dh / 2));

            double lBar = (l1 + l2) / 2, cpBar = (cp1 + cp2) / 2;
            // For a zero-chroma pair the sum is kept unhalved. Otherwise, hues more than 180 apart
            // are averaged across 0; for example, 350 and 10 sum to 360, which becomes 0, so the
            // mean is 0 rather than 180.
            double hBar = hp1 + hp2;
            if (cp1 * cp2 != 0)
            {
                if (Math.Abs(hp1 - hp2) > 180) hBar += hBar < 360 ? 360 : -360;
                hBar /= 2;
            }

            double t = 1 - 0.17 * Math.Cos(Rad(hBar - 30)) + 0.24 * Math.Cos(Rad(2 * hBar))
                       + 0.32 * Math.Cos(Rad(3 * hBar + 6)) - 0.20 * Math.Cos(Rad(4 * hBar - 63));
            // The rotation term peaks at 30 degrees when the mean hue is 275 and fades within
            // about 25 degrees either side. Through rt it couples the chroma and hue differences.
            double dTheta = 30 * Math.Exp(-Math.Pow((hBar - 275) / 25, 2));
            double cpBar7 = Math.Pow(cpBar, 7);
            double rc = 2 * Math.Sqrt(cpBar7 / (cpBar7 + Math.Pow(25, 7)));
            double l50 = (lBar - 50) * (lBar - 50);
            // The lightness weight is 1 at L 50 and grows toward darker and lighter colours.
            double sl = 1 + 0.015 * l50 / Math.Sqrt(20 + l50);
            double sc = 1 + 0.045 * cpBar;
            double sh = 1 + 0.015 * cpBar * t;
            double rt = -Math.Sin(Rad(2 * dTheta)) * rc;

            // The weighting factors kL, kC and kH are all taken as 1.
            double x = dL / sl, y = dC / sc, z = dH / sh;
            return Math.Sqrt(x * x + y * y + z * z + rt * y * z);
        }

        private static double Rad(double deg) => deg * Math.PI / 180;

        private static double Hue(double b, double a)
        {
            if (a == 0 && b == 0) return 0;
            double h = Math.Atan2(b, a) * 180 / Math.PI;
            return h < 0 ? h + 360 : h;
        }

        private static void ToLab(in RgbColor c, out double l, out double a, out double b)
        {
            double r = RgbColor.Decode(c.R), g = RgbColor.Decode(c.G), bl = RgbColor.Decode(c.B);
            // Converts linear sRGB to XYZ, with X and Z divided by the D65 white point, so white
            // maps to (1, 1, 1) and to L 100.
            double x = (0.4124564 * r + 0.3575761 * g + 0.1804375 * bl) / 0.95047;
            double y = 0.2126729 * r + 0.7151522 * g + 0.0721750 * bl;
            double z = (0.0193339 * r + 0.1191920 * g + 0.9503041 * bl) / 1.08883;
            double fx = F(x), fy = F(y), fz = F(z);
            l = 116 * fy - 16;
            a = 500 * (fx - fy);
            b = 200 * (fy - fz);
        }

        /// <summary>
        /// Above 216/24389 this is a cube root, and below it a linear segment joins it
        /// continuously. Black therefore gives 16/116, and so L 0.
        /// </summary>
        private static double F(double t) => t > 216.0 / 24389 ? Math.Pow(t, 1.0 / 3) : (24389.0 / 27 * t + 16) / 116;
    }
}
