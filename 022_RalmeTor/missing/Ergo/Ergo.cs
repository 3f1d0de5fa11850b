using System.Linq;
using UnityEngine;

namespace RalmeTor.Ergo
{
    /// <summary>
    /// Scores the posture of one body segment (segmentStart to segmentEnd, e.g. shoulder to elbow)
    /// by its angle to referenceDirection (in reference's frame, the world when null): the score is
    /// 1 plus the number of thresholds (degrees) the angle reaches. While cotating, it adds up the
    /// time spent at each score.
    /// </summary>
    [AddComponentMenu("XDE/Ergo/Xde Generic Posture Cotation")]
    public class XdeGenericPostureCotation : MonoBehaviour
    {
        public Transform segmentStart;
        public Transform segmentEnd;
        public Transform reference;
        public Vector3 referenceDirection = Vector3.down;
        public float[] thresholds = { 20f, 45f, 90f };

        public float Angle { get; private set; }
        public int Score { get; private set; } = 1;
        public bool IsCotating { get; private set; }
        /// <summary>Seconds spent at each score (index score - 1) since the last reset.</summary>
        public float[] TimePerScore { get; private set; } = new float[0];

        public void StartCotation() { IsCotating = true; }

        public void StopCotation() { IsCotating = false; }

        public void ResetCotation() { TimePerScore = new float[thresholds.Length + 1]; }

        /// <summary>Measures the segment's angle now and scores it.</summary>
        public int Evaluate()
        {
            Vector3 direction = reference != null ? reference.TransformDirection(referenceDirection) : referenceDirection;
            Angle = Vector3.Angle(segmentEnd.position - segmentStart.position, direction);
            Score = 1 + thresholds.Count(t => Angle >= t);
            return Score;
        }

        private void Update()
        {
            if (!IsCotating || segmentStart == null || segmentEnd == null)
                return;
            if (TimePerScore.Length != thresholds.Length + 1)
                ResetCotation();
            TimePerScore[Evaluate() - 1] += Time.deltaTime;
        }
    }

    /// <summary>The posture score of a body: the worst score of its segments' cotations below it.</summary>
    [AddComponentMenu("XDE/Ergo/Xde Posture Cotation")]
    public class XdePostureCotation : MonoBehaviour
    {
        public int Score
        {
            get
            {
                var cotations = GetComponentsInChildren<XdeGenericPostureCotation>();
                return cotations.Length == 0 ? 0 : cotations.Max(c => c.Score);
            }
        }
    }

    /// <summary>Colours its renderer by the posture score: scoreColors[score - 1].</summary>
    [AddComponentMenu("XDE/Ergo/Xde Posture Cotation Viewer")]
    public class XdePostureCotationViewer : MonoBehaviour
    {
        public XdePostureCotation cotation;
        public Renderer target;
        public Color[] scoreColors = { Color.green, Color.yellow, new Color(1f, 0.5f, 0f), Color.red };

        private void Update()
        {
            if (cotation == null || target == null || cotation.Score == 0)
                return;
            target.material.color = scoreColors[Mathf.Min(cotation.Score, scoreColors.Length) - 1];
        }
    }
}
