using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RalmeTor.Studio.UI;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

namespace RalmeTor.Studio.Tests
{
    /// <summary>A part's computed dynamics (RigidBodyPopup) and an assembly scenario's steps (the Assembly popups), on parts made in the Studio's popups.</summary>
    [Collection("Unity host")]
    public class PartDynamicsAndAssemblyStepsTests : StudioStart
    {
        // RigidBodyPopup's mass typed, then its compute button (OnComputeDynamicParameters -> XdeRigidBody.ComputeDynamicParametersAsync):
        // the PrimitivesPopup cube (scale 0.1: 0.1 m sides) of 3.5 kg has moments m (a² + a²) / 12 = 0.00583
        [Fact]
        public void ComputedMomentsOfAPrimitiveAreInMetres()
        {
            Start(Mode.PREPARATION);
            Primitive(PrimitiveType.Cube);
            Physicalize(KinematicsManager.PartType.MOBILE);
            var popup = Open<RigidBodyPopup>("PreparationMenu");
            Type(popup, "Valid/Mass/MassValue", "3.5");
            Click(popup, "Valid/ComputeParamsButton");
            Host.Step();

            foreach (string axis in new[] { "X", "Y", "Z" })
                Assert.Equal(0.00583, double.Parse(Field(popup, "Valid/Inertia/Custom/Moments/Moment" + axis + "Value").text, CultureInfo.InvariantCulture), 5);
        }

        // A scenario of one placing (AssemblyPlacingPopup: a keypoint on a slot, the placing of a mobile peg on it;
        // AssemblyPreparationPopup: a scenario holding it), run in Simulation with AssemblySimulationPopup: Next puts
        // the peg on its slot, which the Simulation menu's ScenarioListenerPopup exports as the step it heard; Reset
        // and Previous (1 step back) put it back
        [Fact]
        public void AssemblyStepsResetAndPreviousPutThePartBackAndTheListenerExportsThem()
        {
            Start(Mode.PREPARATION);
            var slot = Primitive(PrimitiveType.Cube);
            slot.position = new Vector3(1, 0, 0);
            var placing = Open<AssemblyPlacingPopup>("PreparationMenu");
            Click(placing, "Keypoints/CreateButton");
            Find<ObjectManager>().UnselectTarget();
            var peg = Primitive(PrimitiveType.Cube);
            Physicalize(KinematicsManager.PartType.MOBILE);
            peg.position = new Vector3(0, 0.5f, 0);
            placing = Open<AssemblyPlacingPopup>("PreparationMenu");
            Click(placing, "Placing/PlacingNone/CreateButton");
            Click(placing, "InterestPoints/Point1/AddButton");
            Click(placing, "Keypoints/Point1/AddButton");
            Click(placing, "CloseButton");
            var preparation = Open<AssemblyPreparationPopup>("PreparationMenu");
            Click(preparation, "Scenario/ScenarioNone/AddButton");
            Click(preparation, "AvailableSteps/UnusedStep1/AddButton");
            Click(preparation, "CloseButton");

            StartSimulation();
            var popup = Open<AssemblySimulationPopup>("SimulationMenu");
            Click(popup, "ScenarioValid/NextStepButton");
            Host.Step(2);
            Assert.Equal(new Vector3(1, 0, 0), peg.position);
            var listener = Open<ScenarioListenerPopup>("SimulationMenu");
            string file = Path.Combine(Dir, "heard.xml");
            Find<ScenarioListener>().xmlFile = file; // the browse dialog's answer
            Click(listener, "SaveButton");
            var steps = XDocument.Load(file).Descendants("Steps").Single();
            Assert.Equal("1", steps.Attribute("count").Value);
            Assert.Equal("SceneObjects/" + peg.name, steps.Descendants("StepInterestPoint").Single().Value);
            Assert.Equal("SceneObjects/" + slot.name, steps.Descendants("StepKeypoint").Single().Value);
            popup = Open<AssemblySimulationPopup>("SimulationMenu"); // the listener's popup closed it
            Click(popup, "ScenarioValid/ResetButton");
            Host.Step(2);
            Assert.Equal(new Vector3(0, 0.5f, 0), peg.position);

            Click(popup, "ScenarioValid/NextStepButton");
            Host.Step(2);
            Assert.Equal(new Vector3(1, 0, 0), peg.position);
            Type(popup, "ScenarioValid/PreviousStep/NbStepBack", "1");
            Click(popup, "ScenarioValid/PreviousStep/PreviousStepButton");
            Host.Step(2);
            Assert.Equal(new Vector3(0, 0.5f, 0), peg.position);
        }

        // AssemblyFailAndRetryPopup on a scenario (AssemblyPreparationPopup's add button): two fail-and-retries made, the
        // first's max retries typed, the first deleted -> the fields show the one now selected
        [Fact]
        public void DeletedFailAndRetryLeavesTheFieldsOfTheNextOne()
        {
            Start(Mode.PREPARATION);
            var preparation = Open<AssemblyPreparationPopup>("PreparationMenu");
            Click(preparation, "Scenario/ScenarioNone/AddButton");
            Click(preparation, "CloseButton");
            StartSimulation();
            var popup = Open<AssemblyFailAndRetryPopup>("SimulationMenu");
            Click(popup, "Scenario/ScenarioValid/FailAndRetryNone/CreateButton");
            Type(popup, "Scenario/ScenarioValid/FailAndRetryValid/NbMaxRetry", "5");
            Click(popup, "Scenario/ScenarioValid/FailAndRetryIdUpButton");
            Click(popup, "Scenario/ScenarioValid/FailAndRetryNone/CreateButton");
            Click(popup, "Scenario/ScenarioValid/FailAndRetryIdDownButton");
            Assert.Equal("5", Field(popup, "Scenario/ScenarioValid/FailAndRetryValid/NbMaxRetry").text);
            Click(popup, "Scenario/ScenarioValid/FailAndRetryValid/DeleteButton");
            Assert.Equal("3", Field(popup, "Scenario/ScenarioValid/FailAndRetryValid/NbMaxRetry").text);
        }
    }
}
