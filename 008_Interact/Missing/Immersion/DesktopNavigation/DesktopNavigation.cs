// Interact's desktop camera navigation, missing from the first commit: the focal target, the CAD
// navigation styles, the controller that moves the camera around its target, and the bounds helper
// the focus commands use. Written from XRTwin's callers (DesktopNavigation, ConfigurationManager,
// ViewportController, PuppetController).
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Interact.Immersion.DesktopNavigation
{
    /// <summary>The point the desktop camera orbits: its position and the camera's distance to it.</summary>
    public class Target
    {
        public Vector3 Position { get; set; }
        public float Distance { get; set; } = 5f;
    }

    /// <summary>
    /// A CAD package's mouse scheme: which buttons orbit and pan (an Input System binding, or a
    /// OneModifier composite for a modifier held with a button) and which way the wheel zooms. The
    /// styles differ only in these.
    /// </summary>
    public abstract class Navigation
    {
        /// <summary>The cursors shown while orbiting and panning (the editor's asset).</summary>
        [Serializable]
        public class NavigationCursors
        {
        }

        public abstract void BindOrbit(InputAction p_orbit);
        public abstract void BindPan(InputAction p_pan);
        /// <summary>+1 when wheel-up moves toward the target, -1 when it moves away.</summary>
        public virtual float ZoomDirection => 1f;

        /// <summary>p_button while p_modifier is held.</summary>
        protected static void BindWithModifier(InputAction p_action, string p_modifier, string p_button) =>
            p_action.AddCompositeBinding("OneModifier").With("Modifier", p_modifier).With("Binding", p_button);
    }

    public class UnityNavigation : Navigation
    {
        public override void BindOrbit(InputAction p_orbit) => BindWithModifier(p_orbit, "<Keyboard>/alt", "<Mouse>/leftButton");
        public override void BindPan(InputAction p_pan) => p_pan.AddBinding("<Mouse>/middleButton");
    }

    public class CatiaNavigation : Navigation
    {
        public override void BindOrbit(InputAction p_orbit) => BindWithModifier(p_orbit, "<Mouse>/middleButton", "<Mouse>/leftButton");
        public override void BindPan(InputAction p_pan) => p_pan.AddBinding("<Mouse>/middleButton");
    }

    public class InventorNavigation : Navigation
    {
        public override void BindOrbit(InputAction p_orbit) => BindWithModifier(p_orbit, "<Keyboard>/shift", "<Mouse>/middleButton");
        public override void BindPan(InputAction p_pan) => p_pan.AddBinding("<Mouse>/middleButton");
        public override float ZoomDirection => -1f;
    }

    public class RevitNavigation : Navigation
    {
        public override void BindOrbit(InputAction p_orbit) => BindWithModifier(p_orbit, "<Keyboard>/shift", "<Mouse>/middleButton");
        public override void BindPan(InputAction p_pan) => p_pan.AddBinding("<Mouse>/middleButton");
    }

    public class SolidworksNavigation : Navigation
    {
        public override void BindOrbit(InputAction p_orbit) => p_orbit.AddBinding("<Mouse>/middleButton");
        public override void BindPan(InputAction p_pan) => BindWithModifier(p_pan, "<Keyboard>/ctrl", "<Mouse>/middleButton");
        public override float ZoomDirection => -1f;
    }

    public class SketchupNavigation : Navigation
    {
        public override void BindOrbit(InputAction p_orbit) => p_orbit.AddBinding("<Mouse>/middleButton");
        public override void BindPan(InputAction p_pan) => BindWithModifier(p_pan, "<Keyboard>/shift", "<Mouse>/middleButton");
    }

    /// <summary>The navigation actions: Orbit and Pan (the style's buttons), Look (pointer delta), Zoom (wheel), Arrows (a 2DVector of the arrow keys).</summary>
    public class DesktopNavigationControls
    {
        public readonly InputActionAsset asset = ScriptableObject.CreateInstance<InputActionAsset>();
        public readonly InputAction Orbit, Pan, Look, Zoom, Arrows;

        public DesktopNavigationControls(Navigation p_navigation)
        {
            InputActionMap l_map = asset.AddActionMap("DesktopNavigation");
            Orbit = l_map.AddAction("Orbit", InputActionType.Button);
            Pan = l_map.AddAction("Pan", InputActionType.Button);
            p_navigation.BindOrbit(Orbit);
            p_navigation.BindPan(Pan);
            Look = l_map.AddAction("Look", binding: "<Mouse>/delta");
            Zoom = l_map.AddAction("Zoom", binding: "<Mouse>/scroll/y");
            Arrows = l_map.AddAction("Arrows");
            Arrows.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/upArrow").With("Down", "<Keyboard>/downArrow")
                .With("Left", "<Keyboard>/leftArrow").With("Right", "<Keyboard>/rightArrow");
        }
    }

    /// <summary>
    /// Moves a camera around its Target: orbit and pan while their buttons are held, zoom with the
    /// wheel, arrows to move, and timed moves (Focus, Goto, SlerpGoto) advanced by UpdateNavigation.
    /// A timed move requested while navigation is disabled completes at once.
    /// </summary>
    public class DesktopNavigationController
    {
        private const float ORBIT_SPEED = 0.2f, PAN_SPEED = 0.002f, ZOOM_SPEED = 0.1f, ARROW_SPEED = 2f;

        private readonly DesktopNavigationControls m_desktopNavigationControls;
        private readonly Target m_target;
        private Navigation m_navigation;
        private bool m_orbiting, m_panning, m_enabled;

        // The running timed move: elapsed/total time and the step it applies.
        private float m_moveElapsed, m_moveDuration;
        private Action<float> m_move;
        private Action m_moveCompleted;

        public DesktopNavigationController(Navigation p_navigation, Target p_target, Navigation.NavigationCursors p_cursors)
        {
            m_navigation = p_navigation;
            m_target = p_target;
            m_desktopNavigationControls = new DesktopNavigationControls(p_navigation);
        }

        public Transform RootCamera { get; private set; }
        public Target Target => m_target;
        public Navigation Navigation => m_navigation;
        public bool IsNavigating => m_orbiting || m_panning;

        public event Action<bool> OnPanChanged;
        public event Action<bool> OnOrbitalChanged;

        public bool Orthographic
        {
            get { Camera l_camera = GetCamera(); return l_camera != null && l_camera.orthographic; }
            set
            {
                Camera l_camera = GetCamera();
                if (l_camera == null) return;
                l_camera.orthographic = value;
                // The orthographic view shows the same extent the perspective one shows at the target.
                if (value) l_camera.orthographicSize = m_target.Distance * Mathf.Tan(l_camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            }
        }

        /// <summary>The style's bindings take over orbit and pan (their actions disabled while they change).</summary>
        public void SetNavigation(Navigation p_navigation)
        {
            m_navigation = p_navigation;
            InputAction l_orbit = m_desktopNavigationControls.Orbit, l_pan = m_desktopNavigationControls.Pan;
            bool l_enabled = l_orbit.enabled;
            foreach (InputAction l_action in new[] { l_orbit, l_pan })
            {
                l_action.Disable();
                while (l_action.bindings.Count > 0)
                    l_action.ChangeBinding(0).Erase();
            }
            p_navigation.BindOrbit(l_orbit);
            p_navigation.BindPan(l_pan);
            if (l_enabled)
            {
                l_orbit.Enable();
                l_pan.Enable();
            }
        }

        public void EnableNavigation()
        {
            m_enabled = true;
            m_desktopNavigationControls.asset.Enable();
        }

        public void DisableNavigation()
        {
            m_enabled = false;
            m_desktopNavigationControls.asset.Disable();
            SetOrbiting(false);
            SetPanning(false);
            if (m_move != null) FinishMove();
        }

        /// <summary>The camera looks at p_focalPoint, which becomes the target.</summary>
        public void SetCamera(Transform p_camera, Vector3 p_focalPoint)
        {
            RootCamera = p_camera;
            m_target.Position = p_focalPoint;
            Vector3 l_toTarget = p_focalPoint - p_camera.position;
            m_target.Distance = l_toTarget.magnitude;
            if (m_target.Distance > Mathf.Epsilon)
                p_camera.rotation = Quaternion.LookRotation(l_toTarget);
        }

        /// <summary>The target is put p_focalLength ahead of the camera.</summary>
        public void SetCamera(Transform p_camera, float p_focalLength)
        {
            RootCamera = p_camera;
            m_target.Distance = p_focalLength;
            m_target.Position = p_camera.position + p_camera.forward * p_focalLength;
        }

        /// <summary>Centres the target on the bounds and backs the camera off until they fill the view.</summary>
        public void Focus(Bounds p_bounds, float p_time)
        {
            if (RootCamera == null) return;
            Camera l_camera = GetCamera();
            float l_halfFov = (l_camera != null ? l_camera.fieldOfView : 60f) * 0.5f * Mathf.Deg2Rad;
            float l_distance = Mathf.Max(p_bounds.extents.magnitude / Mathf.Sin(l_halfFov), 0.1f);
            Vector3 l_from = RootCamera.position, l_to = p_bounds.center - RootCamera.forward * l_distance;
            Vector3 l_targetFrom = m_target.Position;
            StartMove(p_time, t =>
            {
                RootCamera.position = Vector3.Lerp(l_from, l_to, t);
                m_target.Position = Vector3.Lerp(l_targetFrom, p_bounds.center, t);
            }, null);
            m_target.Distance = l_distance;
        }

        /// <summary>
        /// Moves the camera to p_position. With p_keepFocus the camera keeps looking at the target;
        /// otherwise the target travels with the camera.
        /// </summary>
        public void Goto(Vector3 p_position, bool p_keepFocus, float p_time, Action p_onCompleted)
        {
            if (RootCamera == null) return;
            Vector3 l_from = RootCamera.position, l_offset = m_target.Position - l_from;
            StartMove(p_time, t =>
            {
                RootCamera.position = Vector3.Lerp(l_from, p_position, t);
                if (p_keepFocus)
                {
                    Vector3 l_toTarget = m_target.Position - RootCamera.position;
                    m_target.Distance = l_toTarget.magnitude;
                    if (m_target.Distance > Mathf.Epsilon) RootCamera.rotation = Quaternion.LookRotation(l_toTarget);
                }
                else
                {
                    m_target.Position = RootCamera.position + l_offset;
                }
            }, p_onCompleted);
        }

        /// <summary>Turns the camera around the target from one orientation to another.</summary>
        public void SlerpGoto(Quaternion p_from, Quaternion p_to, float p_time, Action p_onCompleted)
        {
            if (RootCamera == null) return;
            StartMove(p_time, t =>
            {
                RootCamera.rotation = Quaternion.Slerp(p_from, p_to, t);
                RootCamera.position = m_target.Position - RootCamera.forward * m_target.Distance;
            }, p_onCompleted);
        }

        /// <summary>One frame: advances the timed move, then applies the held inputs.</summary>
        public void UpdateNavigation()
        {
            if (m_move != null)
            {
                m_moveElapsed += Time.deltaTime;
                if (m_moveElapsed >= m_moveDuration) FinishMove();
                else m_move(m_moveElapsed / m_moveDuration);
                return;
            }
            if (RootCamera == null || !m_enabled) return;

            // Both held: the binding with more controls wins (SOLIDWORKS pans with ctrl and the middle
            // button it orbits with; CATIA orbits with the left and middle buttons it pans with).
            bool l_pan = m_desktopNavigationControls.Pan.IsPressed();
            bool l_panFirst = m_desktopNavigationControls.Pan.bindings.Count > m_desktopNavigationControls.Orbit.bindings.Count;
            SetOrbiting(m_desktopNavigationControls.Orbit.IsPressed() && !(l_pan && l_panFirst));
            SetPanning(!m_orbiting && l_pan);
            Vector2 l_delta = m_desktopNavigationControls.Look.ReadValue<Vector2>();
            if (m_orbiting)
            {
                RootCamera.rotation = Quaternion.AngleAxis(l_delta.x * ORBIT_SPEED, Vector3.up)
                    * Quaternion.AngleAxis(-l_delta.y * ORBIT_SPEED, RootCamera.right) * RootCamera.rotation;
                RootCamera.position = m_target.Position - RootCamera.forward * m_target.Distance;
            }
            else if (m_panning)
            {
                Vector3 l_move = (-RootCamera.right * l_delta.x - RootCamera.up * l_delta.y) * PAN_SPEED * m_target.Distance;
                RootCamera.position += l_move;
                m_target.Position += l_move;
            }

            float l_zoom = m_desktopNavigationControls.Zoom.ReadValue<float>() * m_navigation.ZoomDirection;
            if (l_zoom != 0f)
            {
                m_target.Distance = Mathf.Max(0.01f, m_target.Distance * (1f - Mathf.Sign(l_zoom) * ZOOM_SPEED));
                RootCamera.position = m_target.Position - RootCamera.forward * m_target.Distance;
            }

            Vector2 l_arrows = m_desktopNavigationControls.Arrows.enabled ? m_desktopNavigationControls.Arrows.ReadValue<Vector2>() : Vector2.zero;
            if (l_arrows != Vector2.zero)
            {
                Vector3 l_step = (RootCamera.forward * l_arrows.y + RootCamera.right * l_arrows.x) * ARROW_SPEED * Time.deltaTime;
                RootCamera.position += l_step;
                m_target.Position += l_step;
            }
        }

        private void StartMove(float p_time, Action<float> p_step, Action p_onCompleted)
        {
            if (m_move != null) FinishMove();
            m_move = p_step;
            m_moveCompleted = p_onCompleted;
            m_moveElapsed = 0f;
            m_moveDuration = p_time;
            if (p_time <= 0f || !m_enabled) FinishMove();
        }

        private void FinishMove()
        {
            Action<float> l_move = m_move;
            Action l_completed = m_moveCompleted;
            m_move = null;
            m_moveCompleted = null;
            l_move(1f);
            l_completed?.Invoke();
        }

        private Camera GetCamera() => RootCamera != null ? RootCamera.GetComponentInChildren<Camera>() : null;

        private void SetOrbiting(bool p_value)
        {
            if (m_orbiting == p_value) return;
            m_orbiting = p_value;
            OnOrbitalChanged?.Invoke(p_value);
        }

        private void SetPanning(bool p_value)
        {
            if (m_panning == p_value) return;
            m_panning = p_value;
            OnPanChanged?.Invoke(p_value);
        }
    }

    /// <summary>Bounds helpers for the focus commands.</summary>
    public static class Focus
    {
        /// <summary>
        /// The bounds of the renderers under the transforms; a transform without renderers counts
        /// as its position. Empty bounds at the origin for no transform.
        /// </summary>
        public static Bounds CalculateBounds(params Transform[] p_transforms)
        {
            bool l_any = false;
            Bounds l_bounds = new Bounds();
            foreach (Transform l_transform in p_transforms ?? new Transform[0])
            {
                if (l_transform == null) continue;
                Renderer[] l_renderers = l_transform.GetComponentsInChildren<Renderer>();
                if (l_renderers.Length == 0)
                    Add(ref l_bounds, ref l_any, new Bounds(l_transform.position, Vector3.zero));
                foreach (Renderer l_renderer in l_renderers)
                    Add(ref l_bounds, ref l_any, l_renderer.bounds);
            }
            return l_bounds;
        }

        private static void Add(ref Bounds p_bounds, ref bool p_any, Bounds p_other)
        {
            if (p_any) p_bounds.Encapsulate(p_other);
            else p_bounds = p_other;
            p_any = true;
        }
    }
}
