// XRTwin's own data-model code, missing from the first commit: the saved values of a virtual
// camera entity (its AdditionalCamera's display, field of view, window rectangle and screen),
// joined to Behaviour.CreateBehaviour and DataModelManagers.
namespace XRTwin.Data
{
    /// <summary>
    /// A virtual camera's settings. ScreenEntityId is the entity showing the camera's image (-1:
    /// none); scenePart the old uid of that screen in files saved before ScreenEntityId existed.
    /// </summary>
    [System.Serializable]
    public class CameraBehaviour : Behaviour
    {
        public AdditionalCamera.DisplayMode Mode = AdditionalCamera.DisplayMode.MONO;
        public AdditionalCamera.DisplayType Type = AdditionalCamera.DisplayType.VIRTUAL;
        public float Fov = 60f;
        public int DisplaySelected;
        public int width = 1920;
        public int height = 1080;
        public int left;
        public int top;
        public int ScreenEntityId = -1;
        public int scenePart = -1;

        public CameraBehaviour(Feature p_feature) : base(p_feature) { }

        public override void Copy(Behaviour p_behaviour)
        {
            if (p_behaviour is not CameraBehaviour l_other)
                return;
            Mode = l_other.Mode;
            Type = l_other.Type;
            Fov = l_other.Fov;
            DisplaySelected = l_other.DisplaySelected;
            width = l_other.width;
            height = l_other.height;
            left = l_other.left;
            top = l_other.top;
            ScreenEntityId = l_other.ScreenEntityId;
            scenePart = l_other.scenePart;
        }

        public override Behaviour Clone()
        {
            var l_clone = new CameraBehaviour(Feature);
            l_clone.Copy(this);
            return l_clone;
        }
    }

    public abstract partial class Behaviour
    {
        static partial void CreateCameraBehaviour(Feature p_feature, ref Behaviour p_behaviour)
        {
            if (p_feature == Feature.CAMERA)
                p_behaviour = new CameraBehaviour(p_feature);
        }
    }

    public partial class DataModelManagers
    {
        partial void CreateCameraManagers(XRModelConfiguration p_configuration)
        {
            All.Add(new VirtualCameraEntityManager("Camera", p_configuration));
        }
    }
}
