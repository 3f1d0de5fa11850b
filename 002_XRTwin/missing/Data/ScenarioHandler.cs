// XRTwin's own data-model code, missing from the first commit: the handler a scenario entity
// builds over the assembly scenario component of its scene object.
using RalmeTor.Assembly;

namespace XRTwin.Data
{
    public class ScenarioHandler
    {
        public ScenarioHandler(XdeAsbScenario p_scenario)
        {
        }
    }
}
