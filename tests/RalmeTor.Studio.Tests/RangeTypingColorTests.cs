using RalmeTor.Core;
using RalmeTor.Studio.UI;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

namespace RalmeTor.Studio.Tests
{
    /// <summary>AngularRangePopup's add button on a hinge, and characters a US keyboard types with Shift (WebServiceTests: a colour row typed).</summary>
    [Collection("Unity host")]
    public class RangeTypingColorTests : StudioStart
    {
        // AngularRangePopup with HingedParts' arm selected: the add button of its None panel makes the arm's range
        // dial (no limits: the full -180..180 filled), then its Valid panel's remove button shows
        [Fact]
        public void TheAddButtonMakesTheHingesRangeDial()
        {
            Start(Mode.PREPARATION);
            var (_, arm) = HingedParts();
            var popup = Open<AngularRangePopup>("PreparationMenu");
            Click(popup, "None/AddButton");
            Host.Step(2);
            Assert.NotNull(arm.GetComponent<AngularRangeDisplayer>());
            Assert.Equal(1f, GameObject.Find(arm.name + " Angular Range/AngularRange").GetComponent<Image>().fillAmount);
            Assert.True(popup.transform.Find("Valid/RemoveButton").gameObject.activeInHierarchy);
        }

        // WebServicePopup's getter resource typed with Shift on digits and punctuation and the keys ; ' = [ ] \ `
        [Fact]
        public void ShiftedAndPunctuationKeysAreTyped()
        {
            Start(Mode.PREPARATION);
            var popup = Open<WebServicePopup>("PreparationMenu");
            const string typed = "/cell/hinge_open?(a:1)!=\"b\";[c]\\`~{|}<>@#$%^&*+'";
            Type(popup, "WebService/Get", typed);
            Assert.Equal(typed, Find<XdeWebServiceGet>().resource);
        }
    }
}
