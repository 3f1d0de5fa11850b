/*
 * Fades a RawImage between two colors and flips direction after each fade, so repeated calls go
 * back and forth.
 */
using System;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(RawImage))]
public class RawImageFader : MonoBehaviour
{
    private RawImage m_image = default;

    [SerializeField]
    private float m_speed = default;

    [SerializeField]
    private Color[] m_colors = new Color[2];

    [SerializeField]
    private AnimationCurve[] m_curves = new AnimationCurve[2];

    private int m_index = 0;

    [SerializeField]
    private bool m_switchOnAwake = default;
    
    [SerializeField]
    private bool m_destroyOnEnd = default;

    /// <summary>
    /// m_time runs from 0 to 1 over a fade; with m_speed 2, a fade lasts half a second.
    /// </summary>
    bool m_isSwitching = false;
    float m_time = 0;

    public event Action EndSwitchAction;

    private void Start()
    {
        m_image = GetComponent<RawImage>();
        m_image.color = m_colors[m_index];
        if (m_switchOnAwake)
            StartSwitchColor();
    }

    private void Update()
    {
        if (m_isSwitching)
            SwitchColor();
    }

    public void StartSwitchColor()
    {
        m_isSwitching = true;
        m_time = 0;
    }

    private void SwitchColor()
    {
        m_time += Time.deltaTime * m_speed;
        // A single curve is shared by both directions; otherwise the curve at the current index
        // shapes this fade.
        var l_curveIndex = m_curves.Length == 1 ? 0 : m_index;
        float l_evaluateValue = m_curves[l_curveIndex].Evaluate(m_time);
        // Interpolates from the current color toward the other one of the two.
        Color l_lerped = Color.Lerp(m_colors[m_index], m_colors[m_index == 0 ? 1 : 0], l_evaluateValue);
        m_image.color = l_lerped;

        if (m_time >= 1)
            EndSwitch();
    }

    private void EndSwitch()
    {
        m_isSwitching = false;
        // Flips the index only at the end, so the next fade starts from the color just reached;
        // listeners run before any destroy.
        m_index = (m_index == 0) ? 1 : 0;
        EndSwitchAction?.Invoke();
        if (m_destroyOnEnd)
            Destroy(gameObject);
    }
}
