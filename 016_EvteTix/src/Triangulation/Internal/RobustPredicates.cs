/*
 * The orientation and incircle determinants are computed in stages. Each predicate first evaluates
 * in plain doubles and returns the value when its magnitude clears an error bound scaled to the
 * inputs. Otherwise it refines with tails and exact expansions, which are arrays of doubles whose
 * exact sum is the value. Once a later stage runs, magnitudes are approximate and callers should
 * rely on the sign.
 */
using System;

namespace EvteTix.Triangulation.Internal
{
    /// <summary>
    /// Exact 2D orient and incircle predicates based on adaptive exact arithmetic (Shewchuk-style).
    /// </summary>
    internal static class RobustPredicates
    {
        /// <summary>
        /// Unit roundoff for doubles: the largest relative error of one rounded operation under
        /// round-to-nearest.
        /// </summary>
        private static readonly double s_epsilon = Math.Pow(2, -53);
        private static readonly double s_resultErrBound = (3 + 8 * s_epsilon) * s_epsilon;

        /// <summary>
        /// Orientation bound coefficients: A guards the plain double result, B the estimate of the
        /// expansion built from rounded differences, and C the first-order tail correction.
        /// </summary>
        private static readonly double s_ccwErrBoundA = (3 + 16 * s_epsilon) * s_epsilon;
        private static readonly double s_ccwErrBoundB = (2 + 12 * s_epsilon) * s_epsilon;
        private static readonly double s_ccwErrBoundC = (9 + 64 * s_epsilon) * s_epsilon * s_epsilon;
        /// <summary>
        /// The same three stage coefficients for InCircle, multiplied by its permanent.
        /// </summary>
        private static readonly double s_iccErrBoundA = (10 + 96 * s_epsilon) * s_epsilon;
        private static readonly double s_iccErrBoundB = (4 + 48 * s_epsilon) * s_epsilon;
        private static readonly double s_iccErrBoundC = (44 + 576 * s_epsilon) * s_epsilon * s_epsilon;

        /// <summary>
        /// Returns a positive value if PC is to the left of AB, negative if to the right, and zero if collinear.
        /// </summary>
        public static double Orient2D(double p_ax, double p_ay, double p_bx, double p_by, double p_cx, double p_cy)
        {
            // Translating so c is the origin reduces the orientation determinant to a 2x2 one;
            // these subtractions may round, and the tails recovered later hold the lost part.
            double acx = p_ax - p_cx;
            double bcx = p_bx - p_cx;
            double acy = p_ay - p_cy;
            double bcy = p_by - p_cy;

            double detLeft = acx * bcy;
            double detRight = acy * bcx;
            double det = detLeft - detRight;

            // The products have opposite signs, so subtracting them adds magnitudes and rounding
            // cannot flip the sign, e.g. detLeft -3 and detRight 2 give -5.
            if (detLeft < 0.0 != detRight < 0.0)
            {
                return det;
            }
            // One product is zero, so det is the other product, possibly negated, with its sign
            // intact.
            if (detLeft == 0.0 || detRight == 0.0)
            {
                return det;
            }

            // Both products share a sign and may cancel; their summed magnitude scales the largest
            // error det can carry, and a det beyond that bound has the right sign.
            double detSum = Math.Abs(detLeft + detRight);
            double bound = s_ccwErrBoundA * detSum;
            if (Math.Abs(det) >= bound)
            {
                return det;
            }

            // Exact value of acx*bcy - acy*bcx for the already rounded differences; its component
            // sum is the stage-B estimate.
            double[] expansion = Expansions.TwoTwoDiff(acx, bcy, acy, bcx);
            det = Expansions.Estimate(expansion);

            bound = s_ccwErrBoundB * detSum;
            if (Math.Abs(det) >= bound)
            {
                return det;
            }

            // Rounding errors of the four differences, so each true difference equals the rounded
            // one plus its tail.
            double acxtail = Expansions.MinusTail(p_ax, p_cx, acx);
            double bcxtail = Expansions.MinusTail(p_bx, p_cx, bcx);
            double acytail = Expansions.MinusTail(p_ay, p_cy, acy);
            double bcytail = Expansions.MinusTail(p_by, p_cy, bcy);

            // No difference rounded, so the expansion already equals the true determinant.
            if (acxtail == 0.0 && bcxtail == 0.0 && acytail == 0.0 && bcytail == 0.0)
            {
                return det;
            }

            // Adds the terms linear in the tails and drops the tail-by-tail product; the bound is
            // widened for that omission and for the rounding of det.
            bound = s_ccwErrBoundC * detSum + s_resultErrBound * Math.Abs(det);
            det += (acx * bcytail + bcy * acxtail) - (acy * bcxtail + bcx * acytail);
            if (Math.Abs(det) >= bound)
            {
                return det;
            }

            // The exact determinant is the first expansion plus the three cross-term expansions of
            // (acx + acxtail)(bcy + bcytail) - (acy + acytail)(bcx + bcxtail); its largest
            // component gives the sign.
            return Expansions.MostSignificant(
                Expansions.Sum(
                    Expansions.Sum(
                        Expansions.Sum(expansion, Expansions.TwoTwoDiff(acxtail, bcy, acytail, bcx)),
                        Expansions.TwoTwoDiff(acx, bcytail, acy, bcxtail)),
                    Expansions.TwoTwoDiff(acxtail, bcytail, acytail, bcxtail)));
        }

        /// <summary>
        /// Returns a positive value if PD is inside circle ABC, negative if outside, and zero if on circle.
        /// </summary>
        public static double InCircle(double p_ax, double p_ay, double p_bx, double p_by, double p_cx, double p_cy,
            double p_dx, double p_dy)
        {
            // Translating so d is the origin reduces the incircle test to a 3x3 determinant of the
            // differences and their squared lengths.
            double adx = p_ax - p_dx;
            double bdx = p_bx - p_dx;
            double cdx = p_cx - p_dx;
            double ady = p_ay - p_dy;
            double bdy = p_by - p_dy;
            double cdy = p_cy - p_dy;

            double bdxcdy = bdx * cdy;
            double cdxbdy = cdx * bdy;

            double cdxady = cdx * ady;
            double adxcdy = adx * cdy;

            double adxbdy = adx * bdy;
            double bdxady = bdx * ady;

            double alift = adx * adx + ady * ady;
            double blift = bdx * bdx + bdy * bdy;
            double clift = cdx * cdx + cdy * cdy;

            // Cofactor expansion along the lift column: positive means d is inside for
            // counterclockwise a, b, c, and the sign flips when they are clockwise.
            double det = alift * (bdxcdy - cdxbdy) + blift * (cdxady - adxcdy) + clift * (adxbdy - bdxady);

            // The same expansion with every term taken absolutely, the magnitude scale for all
            // three bounds.
            double permanent = (System.Math.Abs(bdxcdy) + System.Math.Abs(cdxbdy)) * alift +
                (System.Math.Abs(cdxady) + System.Math.Abs(adxcdy)) * blift +
                (System.Math.Abs(adxbdy) + System.Math.Abs(bdxady)) * clift;
            double bound = s_iccErrBoundA * permanent;
            if (Math.Abs(det) >= bound)
            {
                return det;
            }

            var bc = Expansions.TwoTwoDiff(bdx, cdy, cdx, bdy);
            var ca = Expansions.TwoTwoDiff(cdx, ady, adx, cdy);
            var ab = Expansions.TwoTwoDiff(adx, bdy, bdx, ady);

            // Scaling a minor twice by coordinates builds, for example, adx*adx*bc + ady*ady*bc,
            // which is alift times the minor with no rounding.
            var axbc = Expansions.Scale(bc, adx);
            var aybc = Expansions.Scale(bc, ady);
            var bxca = Expansions.Scale(ca, bdx);
            var byca = Expansions.Scale(ca, bdy);
            var cxab = Expansions.Scale(ab, cdx);
            var cyab = Expansions.Scale(ab, cdy);

            var dalift = Expansions.Sum(Expansions.Scale(axbc, adx), Expansions.Scale(aybc, ady));
            var dblift = Expansions.Sum(Expansions.Scale(bxca, bdx), Expansions.Scale(byca, bdy));
            var dclift = Expansions.Sum(Expansions.Scale(cxab, cdx), Expansions.Scale(cyab, cdy));

            // Exact determinant of the rounded differences; Estimate reduces it to one double for
            // the stage-B test.
            var fin = Expansions.Sum(Expansions.Sum(dalift, dblift), dclift);
            det = Expansions.Estimate(fin);

            bound = s_iccErrBoundB * permanent;
            if (Math.Abs(det) >= bound)
            {
                return det;
            }

            double adxtail = Expansions.MinusTail(p_ax, p_dx, adx);
            double adytail = Expansions.MinusTail(p_ay, p_dy, ady);
            double bdxtail = Expansions.MinusTail(p_bx, p_dx, bdx);
            double bdytail = Expansions.MinusTail(p_by, p_dy, bdy);
            double cdxtail = Expansions.MinusTail(p_cx, p_dx, cdx);
            double cdytail = Expansions.MinusTail(p_cy, p_dy, cdy);

            // All six differences were exact, so fin is the true determinant.
            if ((adxtail == 0.0) && (bdxtail == 0.0) && (cdxtail == 0.0) &&
                (adytail == 0.0) && (bdytail == 0.0) && (cdytail == 0.0))
            {
                return det;
            }

            bound = s_iccErrBoundC * permanent + s_resultErrBound * Math.Abs(det);

            // First-order correction: each row adds its lift times the tail change of its minor,
            // plus twice its lift's tail change times its minor; products of two tails are
            // dropped.
            det += ((adx * adx + ady * ady) * ((bdx * cdytail + cdy * bdxtail) - (bdy * cdxtail + cdx * bdytail)) +
                (adxtail * adx + adytail * ady) * (bdx * cdy - bdy * cdx) * 2)
                + ((bdx * bdx + bdy * bdy) * ((cdx * adytail + ady * cdxtail) - (cdy * adxtail + adx * cdytail)) +
                (bdxtail * bdx + bdytail * bdy) * (cdx * ady - cdy * adx) * 2)
                + ((cdx * cdx + cdy * cdy) * ((adx * bdytail + bdy * adxtail) - (ady * bdxtail + bdx * adytail)) +
                (cdxtail * cdx + cdytail * cdy) * (adx * bdy - ady * bdx) * 2);
            if (Math.Abs(det) >= bound)
            {
                return det;
            }

            // Every bounded stage was inconclusive, so the determinant is recomputed from the raw
            // coordinates.
            return ExactInCircle(p_ax, p_ay, p_bx, p_by, p_cx, p_cy, p_dx, p_dy);
        }

        /// <summary>
        /// Works on the untranslated coordinates. Six exact minors combine into the orientations of
        /// the triples abc, bcd, cda and dab. Each is weighted by the remaining point's squared
        /// length with an alternating sign, and the largest component of the exact total is
        /// returned.
        /// </summary>
        private static double ExactInCircle(double p_ax, double p_ay, double p_bx, double p_by, double p_cx, double p_cy,
            double p_dx, double p_dy)
        {
            var aBxDy = Expansions.TwoTwoDiff(p_ax, p_by, p_bx, p_ay);
            var bCxDy = Expansions.TwoTwoDiff(p_bx, p_cy, p_cx, p_by);
            var cAxDy = Expansions.TwoTwoDiff(p_cx, p_dy, p_dx, p_cy);
            var dAxDy = Expansions.TwoTwoDiff(p_dx, p_ay, p_ax, p_dy);
            var aCxDy = Expansions.TwoTwoDiff(p_ax, p_cy, p_cx, p_ay);
            var bDxDy = Expansions.TwoTwoDiff(p_bx, p_dy, p_dx, p_by);

            // Each triple's orientation is the sum of its three edge minors; Negate turns aCxDy
            // into the reversed-order minor adet needs.
            var adet = Expansions.Sum(Expansions.Sum(aBxDy, bCxDy), Expansions.Negate(aCxDy));
            var bdet = Expansions.Sum(Expansions.Sum(bCxDy, cAxDy), Expansions.Negate(bDxDy));
            var cdet = Expansions.Sum(Expansions.Sum(cAxDy, dAxDy), aCxDy);
            var ddet = Expansions.Sum(Expansions.Sum(dAxDy, aBxDy), bDxDy);

            // Two scalings and a sum give the orientation times x*x + y*y exactly; blift and dlift
            // use negated coordinates to apply the cofactor sign.
            var alift = Expansions.Sum(Expansions.Scale(Expansions.Scale(bdet, p_ax), p_ax), Expansions.Scale(Expansions.Scale(bdet, p_ay), p_ay));
            var blift = Expansions.Sum(Expansions.Scale(Expansions.Scale(cdet, p_bx), -p_bx), Expansions.Scale(Expansions.Scale(cdet, p_by), -p_by));
            var clift = Expansions.Sum(Expansions.Scale(Expansions.Scale(ddet, p_cx), p_cx), Expansions.Scale(Expansions.Scale(ddet, p_cy), p_cy));
            var dlift = Expansions.Sum(Expansions.Scale(Expansions.Scale(adet, p_dx), -p_dx), Expansions.Scale(Expansions.Scale(adet, p_dy), -p_dy));

            var det = Expansions.Sum(Expansions.Sum(alift, blift), Expansions.Sum(clift, dlift));
            return Expansions.MostSignificant(det);
        }

        /// <summary>
        /// The helpers producing expansions order components smallest magnitude first, so the last
        /// entry dominates.
        /// </summary>
        private static class Expansions
        {
            /// <summary>
            /// Splitting with this constant leaves halves narrow enough that their products are
            /// exact.
            /// </summary>
            private const double Splitter = 134217729.0;  // = 2^27 + 1, used to split doubles into two parts

            /// <summary>
            /// Given x = a + b rounded, returns the error so that a + b = x + tail exactly; e.g. a
            /// = 1, b = 2^-60 gives x = 1, bvirt 0 and tail 2^-60.
            /// </summary>
            public static double PlusTail(double p_a, double p_b, double p_x)
            {
                double bvirt = p_x - p_a;
                double avirt = p_x - bvirt;
                double bround = p_b - bvirt;
                double around = p_a - avirt;
                return around + bround;
            }

            /// <summary>
            /// Exact only when |a| &gt;= |b|; callers pass the larger operand first.
            /// </summary>
            public static double FastPlusTail(double p_a, double p_b, double p_x)
            {
                double bvirt = p_x - p_a;
                return p_b - bvirt;
            }

            /// <summary>
            /// Given x = a - b rounded, returns the error so that a - b = x + tail exactly.
            /// </summary>
            public static double MinusTail(double p_a, double p_b, double p_x)
            {
                double bvirt = p_a - p_x;
                double avirt = p_x + bvirt;
                double bround = bvirt - p_b;
                double around = p_a - avirt;
                return around + bround;
            }

            private static (double Hi, double Lo) Split(double p_a)
            {
                double c = Splitter * p_a;
                double abig = c - p_a;
                double ahi = c - abig;
                double alo = p_a - ahi;
                return (ahi, alo);
            }

            /// <summary>
            /// Given p = a * b rounded, peels the exact half products off p in order; the remainder
            /// is the error, so that a * b = p + tail.
            /// </summary>
            public static double MultTail(double p_a, double p_b, double p_p)
            {
                (double ahi, double alo) = Split(p_a);
                (double bhi, double blo) = Split(p_b);
                double err1 = p_p - (ahi * bhi);
                double err2 = err1 - (alo * bhi);
                double err3 = err2 - (ahi * blo);
                return (alo * blo) - err3;
            }

            // Computes p_ax * p_by - p_bx * p_ay exactly as a nonoverlapping expansion,
            // ordered by increasing magnitude with zero components dropped.
            public static double[] TwoTwoDiff(double p_ax, double p_by, double p_ay, double p_bx)
            {
                double axby1 = p_ax * p_by;
                double axby0 = MultTail(p_ax, p_by, axby1);
                double bxay1 = p_bx * p_ay;
                double bxay0 = MultTail(p_bx, p_ay, bxay1);
                // Two-diff and two-sum steps fold the four pieces so that x3 holds the rounded
                // total and x0 to x2 the errors.
                double _i = axby0 - bxay0; double x0 = MinusTail(axby0, bxay0, _i);
                double _j = axby1 + _i; double _0 = PlusTail(axby1, _i, _j);
                double _k = _0 - bxay1; double x1 = MinusTail(_0, bxay1, _k);
                double x3 = _j + _k; double x2 = PlusTail(_j, _k, x3);

                // The result holds zero to four entries; ToArray copies them off the stack.
                Span<double> res = stackalloc double[4];
                int index = 0;
                if (x0 != 0) { res[index++] = x0; }
                if (x1 != 0) { res[index++] = x1; }
                if (x2 != 0) { res[index++] = x2; }
                if (x3 != 0) { res[index++] = x3; }
                return res[..index].ToArray();
            }

            public static double[] Sum(double[] p_e, double[] p_f)
            {
                int eLen = p_e.Length;
                int fLen = p_f.Length;
                // An empty expansion is zero; the other argument is returned as is, so a result
                // may be the same array as an input.
                if (eLen == 0) { return p_f; }
                if (fLen == 0) { return p_e; }

                var merged = MergeByAbs(p_e, p_f);
                int hLen = eLen + fLen;
                int hIndex = 0;

                // Merged order makes |merged[1]| >= |merged[0]|, which FastPlusTail needs.
                double enow = merged[0];
                double fnow = merged[1];
                double Q = enow + fnow;
                double h0 = FastPlusTail(fnow, enow, Q);
                enow = Q;

                // Sized for one output per input, then trimmed by the final slice, which copies.
                double[] h = new double[hLen];
                if (h0 != 0) { h[hIndex++] = h0; }

                // Each next-larger component joins the running sum, and that addition's rounding
                // error is emitted as an output component.
                for (int i = 2; i < hLen; i++)
                {
                    fnow = merged[i];
                    Q = enow + fnow;
                    h0 = PlusTail(enow, fnow, Q);
                    enow = Q;
                    if (h0 != 0) { h[hIndex++] = h0; }
                }
                if (enow != 0) { h[hIndex++] = enow; }
                return h[..hIndex];
            }

            /// <summary>
            /// Merges two magnitude-sorted arrays by magnitude, taking from p_e on ties; zeros are
            /// kept.
            /// </summary>
            private static double[] MergeByAbs(double[] p_e, double[] p_f)
            {
                double[] merged = new double[p_e.Length + p_f.Length];
                int ei = 0;
                int fi = 0;
                int mi = 0;
                while (ei < p_e.Length && fi < p_f.Length)
                {
                    merged[mi++] = Math.Abs(p_e[ei]) <= Math.Abs(p_f[fi]) ? p_e[ei++] : p_f[fi++];
                }
                while (ei < p_e.Length)
                {
                    merged[mi++] = p_e[ei++];
                }
                while (fi < p_f.Length)
                {
                    merged[mi++] = p_f[fi++];
                }
                return merged;
            }

            public static double[] Scale(double[] p_e, double p_b)
            {
                int eLen = p_e.Length;
                // An empty input or a zero factor yields the empty expansion, meaning zero.
                if (eLen == 0 || p_b == 0)
                {
                    return Array.Empty<double>();
                }

                double[] h = new double[2 * eLen];
                int index = 0;
                double Q = p_e[0] * p_b;
                double bvirt = MultTail(p_e[0], p_b, Q);
                if (bvirt != 0) { h[index++] = bvirt; }

                for (int i = 1; i < eLen; i++)
                {
                    double p1 = p_e[i] * p_b;
                    double p2 = MultTail(p_e[i], p_b, p1);

                    // The product's error and then its rounded part are added to Q, each addition
                    // emitting its rounding error; Q carries the high part forward and ends last.
                    double _i = Q + p2;
                    bvirt = PlusTail(Q, p2, _i);
                    if (bvirt != 0) { h[index++] = bvirt; }

                    double _j = p1 + _i;
                    bvirt = FastPlusTail(p1, _i, _j);
                    if (bvirt != 0) { h[index++] = bvirt; }
                    Q = _j;
                }
                if (Q != 0) { h[index++] = Q; }
                return h[..index];
            }

            public static double[] Negate(double[] p_e)
            {
                double[] result = new double[p_e.Length];
                for (int i = 0; i < p_e.Length; i++)
                {
                    result[i] = -p_e[i];
                }
                return result;
            }

            /// <summary>
            /// Sums smallest first, which gives a single rounded double, not the exact value.
            /// </summary>
            public static double Estimate(double[] p_e)
            {
                double result = 0;
                foreach (double part in p_e)
                {
                    result += part;
                }
                return result;
            }

            /// <summary>
            /// The last, largest component carries the expansion's sign; an empty expansion counts
            /// as zero.
            /// </summary>
            public static double MostSignificant(double[] p_e)
                => p_e.Length == 0 ? 0.0 : p_e[^1];
        }
    }
}
