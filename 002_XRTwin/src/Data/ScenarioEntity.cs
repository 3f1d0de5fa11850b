/*
 * Scene entity of type SCENARIO. It adds the SCENARIO feature and wraps the scene object's
 * XdeAsbScenario component in a ScenarioHandler, which the property setter can later replace.
 */
using RalmeTor.Assembly;

namespace XRTwin.Data
{
    public class ScenarioEntity : SceneEntity
    {
        private ScenarioHandler m_scenarioHandler;

        public ScenarioHandler ScenarioHandler
        {
            get => m_scenarioHandler;

            set
            {
                m_scenarioHandler = value;
            }
        }

        public override EntityType EntityType => EntityType.SCENARIO;

        internal ScenarioEntity(IEntityManagerInternal p_manager)
            : base(p_manager)
        {}

        internal ScenarioEntity(IEntityManagerInternal p_manager, int p_id)
            : base(p_manager, p_id)
        {}

        protected override void ConfigureFeatures()
        {
            base.ConfigureFeatures();

            if (!HasFeature(Feature.SCENARIO))
            {
                AddFeature(Feature.SCENARIO);
            }
        }

        protected override void ConfigureHandlers()
        {
            base.ConfigureHandlers();

            // The component is read from ScenePart, so the scene part must exist when handlers are
            // configured, and a missing component is passed on as null.
            m_scenarioHandler = new ScenarioHandler(ScenePart.GetComponent<XdeAsbScenario>());
        }
    }
}
