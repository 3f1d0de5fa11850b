/*
 * An application state that carries the fixed mode it stands for.
 */
namespace XRTwin
{
    public class ApplicationState : BaseState
    {
        public ApplicationState(XRApplicationMode p_mode)
        {
            Mode = p_mode;
        }

        public XRApplicationMode Mode { get; }
    }
}
