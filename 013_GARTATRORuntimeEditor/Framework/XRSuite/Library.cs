namespace GARTATRO.XRSuite.UI
{
    /// <summary>A library asset of the XR suite (its entries are LS.XRSuite.UI.Library's).</summary>
    public class Library : LS.XRSuite.UI.Library { }
}
