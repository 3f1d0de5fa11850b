/*
 * Records straight-line distance measurements as child objects that each hold a LineRenderer and a
 * TextMesh label. A first call to AddMeasurePoint creates a zero-length line and starts measuring.
 * While measuring, UpdateCurrentMeasure moves the line's end point and label, and a second
 * AddMeasurePoint call fixes the end and finishes the measure. The measures list is the shared
 * state: while isMeasuring is true, its last entry is the measure in progress. Every frame, Update
 * turns each label toward the main camera and scales the text and line width by the camera
 * distance.
 */
using System.Collections.Generic;
using UnityEngine;


namespace RalmeTor.Studio
{
   public class MeasureTool : MonoBehaviour
    {
        /// <summary>
        /// Holds every measure in creation order. The last entry is the one that
        /// AbortCurrentMeasure and UpdateCurrentMeasure act on.
        /// </summary>
        private List<GameObject> measures = new List<GameObject>();
        private float lineSize = 0.01f;

        private Color lineColor = new Color32(41, 139, 203, 255);

        // Measurmement TextMesh parameters
        private float textSize = 0.005f;

        private int textFontSize = 100;
        private float textCharacterSize = 0.005f;

        private bool isMeasuring;
        public bool IsMeasuring
        {
            get { return isMeasuring; }
        }

        private void Update()
        {
            for (int idx = 0; idx < measures.Count; idx++)
            {
                TextMesh tm = measures[idx].GetComponentInChildren<TextMesh>();
                tm.transform.LookAt(Camera.main.transform);
                // LookAt points the label's forward axis at the camera, which would show the
                // TextMesh mirrored, so a 180° turn about Y makes the text read the right way.
                tm.transform.Rotate(new Vector3(0, 180, 0));

                // The distance factor is clamped to between 1 and 10, so the character size ranges
                // from 0.005 to 0.05. For example, a label 20 units away gets 10 × 0.005 = 0.05.
                tm.characterSize = GetSizeFromDistance(tm.transform.position) * textSize;

                LineRenderer lr = measures[idx].GetComponent<LineRenderer>();
                // Each end's width is scaled separately, so a line that goes away from the camera
                // gets thicker at its far end.
                lr.startWidth = GetSizeFromDistance(lr.GetPosition(0)) * lineSize;
                lr.endWidth = GetSizeFromDistance(lr.GetPosition(1)) * lineSize;
            }
        }

        public void AddMeasurePoint(Vector3 point)
        {
            if (!isMeasuring)
            {
                // The start and end are the same point, so the new line has zero length and its
                // label reads "0 mm" until UpdateCurrentMeasure moves the end.
                measures.Add(CreateLine(point, point));
                isMeasuring = true;
            }

            else
            {
                UpdateCurrentMeasure(point);
                isMeasuring = false;
            }
        }

        public void AbortCurrentMeasure()
        {
            if (!isMeasuring) { return; }

            // This is only reached while measuring, so the last list entry is the unfinished
            // measure. Earlier, completed measures are kept.
            Destroy(measures[measures.Count - 1]);
            measures.RemoveAt(measures.Count - 1);
            isMeasuring = false;
        }

        private float GetSizeFromDistance(Vector3 pos)
        {
            float distPointFromCam = Vector3.Distance(Camera.main.transform.position, pos);
            return Mathf.Clamp(distPointFromCam, 1.0f, 10.0f);
        }

        private GameObject CreateLine(Vector3 startPoint, Vector3 endPoint)
        {
            GameObject newLine = new GameObject();
            // The number comes from the count before the new line is added to the list. After
            // deletions, names can repeat.
            newLine.name = "Measure" + measures.Count.ToString();
            newLine.transform.parent = this.transform;
            LineRenderer lr = newLine.AddComponent<LineRenderer>();
            lr.material.color = lineColor;
            lr.useWorldSpace = false;
            lr.startWidth = lineSize;
            lr.endWidth = lineSize;
            lr.SetPosition(0, startPoint);
            lr.SetPosition(1, endPoint);

            GameObject textGO = new GameObject();
            textGO.name = "Measure Text";
            textGO.transform.parent = newLine.transform;
            textGO.transform.position = (startPoint + endPoint) / 2.0f;
            textGO.transform.LookAt(Camera.main.transform);
            textGO.transform.Rotate(new Vector3(0, 180, 0));

            TextMesh textMesh = textGO.AddComponent<TextMesh>();
            // The distance is multiplied by 1000 and rounded to a whole number for a millimetre
            // label. For example, 0.1234 becomes 123.4, which is shown as "123 mm".
            textMesh.text = Mathf.Round((Vector3.Distance(startPoint, endPoint)) * 1000.0f).ToString() + " mm";
            textMesh.color = Color.black;
            textMesh.fontSize = textFontSize;
            textMesh.characterSize = textCharacterSize;
            return newLine;
        }

        public void UpdateCurrentMeasure(Vector3 endPoint)
        {
            // Does nothing unless a measure is in progress, so calls made after a measure is
            // finished cannot change it.
            if (measures.Count == 0 || !isMeasuring) { return; }

            LineRenderer lr = measures[measures.Count - 1].GetComponent<LineRenderer>();
            TextMesh textMesh = measures[measures.Count - 1].GetComponentInChildren<TextMesh>();

            lr.SetPosition(1, endPoint);

            // Keeps the label at the midpoint between the fixed start and the new end.
            textMesh.transform.position = (lr.GetPosition(0) + endPoint) / 2.0f;
            textMesh.text = Mathf.Round((Vector3.Distance(lr.GetPosition(0), endPoint)) * 1000.0f).ToString() + " mm";
        }

        public void DeleteAllMeasures()
        {
            for (int idx = 0; idx < measures.Count; idx++)
            {
                Destroy(measures[idx]);
            }

            // The GameObjects are destroyed first and the list is cleared afterward, so Update
            // never reads an entry that was removed. Any measure in progress is dropped as well.
            measures.Clear();
            isMeasuring = false;
        }
    }
}
