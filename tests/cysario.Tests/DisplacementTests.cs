using cysario.unity.math;
using UnityEngine;
using Xunit;

namespace cysario.Tests
{
    /// <summary>The frame algebra that the Studio's undo history, URDF import and joint axes compute with.</summary>
    public class DisplacementTests
    {
        static void Near(Vector3 expected, Vector3 actual)
        {
            Assert.InRange((expected - actual).magnitude, 0f, 1e-4f);
        }

        [Fact]
        public void CompositionInverseAndConversions()
        {
            var a = new Displacement(new Vector3(1, 2, 3), Quaternion.AngleAxis(90, Vector3.up));
            var b = new Displacement(new Vector3(0, 0, 1), Quaternion.AngleAxis(30, Vector3.right));
            var p = new Vector3(0.5f, -1, 2);

            // A quarter turn about Y maps +Z to +X, then the translation applies.
            Near(new Vector3(2, 2, 3), a * new Vector3(0, 0, 1));
            Near(a * (b * p), (a * b) * p);
            Near(p, a.inverse * (a * p));
            Near(b.position, (a.inverse * (a * b)).position);

            // The double form carries a normalized rotation and casts back.
            var scaled = new Displacement(1, 2, 3, 0, 0, 2, 0);
            Displacementd d = Displacementd.CastAndNormalize(scaled);
            Assert.Equal((0.0, 1.0), (d.rotation.x, d.rotation.z));
            Near(a * p, Displacementd.CastAndNormalize(Displacementd.CastAndNormalize(a)) * p);

            // Mirroring into Unity's left-handed space keeps relative distances.
            Displacement ma = YUpDirectToYUpIndirect.Convert(a), mb = YUpDirectToYUpIndirect.Convert(a * b);
            Assert.Equal(-1f, ma.position.x);
            Assert.InRange((ma.inverse * mb).position.magnitude - b.position.magnitude, -1e-4f, 1e-4f);
        }
    }
}
