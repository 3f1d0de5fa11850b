/*
 * Builds the rules that decide which features an entity may get: one each for PHYSICS, ACTUATOR
 * and USER. Each rule is a FeaturesRule that pairs its feature with a list of conditions. A new
 * list and new condition objects are created on every call.
 */
using System.Collections.Generic;
using static XRTwin.Data.EntityType;

using static XRTwin.Data.Scope;
using static XRTwin.Data.Feature;
using static XRTwin.Data.ActuatorCondition;

namespace XRTwin.Data
{
    public class FeatureRuleFactory
    {
        public List<FeaturesRule> CreateRules()
        {
            List<FeaturesRule> ruleList = new List<FeaturesRule>();

            //Physics
            EntityType conditionTypes = NODE | MODEL | GROUP;
            // The physics conditions test that the entity's own type is NODE, MODEL or GROUP, and
            // that no ancestor has COMBINED.
            EntityCondition conditionElementNode = new EntityCondition(SELF, conditionTypes, true);

            FeatureCondition conditionCombinedParent = new FeatureCondition(PARENTS, COMBINED, false);
            var conditionsPhysics = new List<IModelCondition>() { conditionElementNode, conditionCombinedParent };

            FeaturesRule rulePhysics = new FeaturesRule(new Feature[] { PHYSICS }, conditionsPhysics);
            ruleList.Add(rulePhysics);

            //Actuator
            EntityType conditionTypesJointed = RIGIDBODY;
            EntityCondition conditionJointed = new EntityCondition(SELF, conditionTypesJointed, true);

            // Only hinge, prismatic and helical parts qualify; MOBILE, FIXED, MAPPED and BALL are
            // left out of the flag set.
            ActuatorRule conditionActuatorTypes = ActuatorRule.HINGE | ActuatorRule.PRISMATIC | ActuatorRule.HELICAL;
            ActuatorCondition conditionActuatorType = new ActuatorCondition(conditionActuatorTypes);

            // ActuatorCondition already rejects entities that hold ACTUATOR, so this SELF check
            // repeats that test.
            FeatureCondition conditionNoActuatorHas = new FeatureCondition(SELF, ACTUATOR, false);
            var conditionsActuator = new List<IModelCondition>() { conditionJointed, conditionActuatorType, conditionNoActuatorHas };

            FeaturesRule ruleActuator = new FeaturesRule(new Feature[] { ACTUATOR }, conditionsActuator);
            ruleList.Add(ruleActuator);

            //User
            EntityType conditionTypesUser = PLAYER;
            // USER has a single condition: the entity itself is of type PLAYER.
            EntityCondition conditionIsPlayer = new EntityCondition(SELF, conditionTypesUser, true);

            var conditionsUser = new List<IModelCondition>() { conditionIsPlayer };
            FeaturesRule ruleUser = new FeaturesRule(new Feature[] { USER }, conditionsUser);
            ruleList.Add(ruleUser);

            return ruleList;
        }
    }
}
