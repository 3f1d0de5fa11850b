namespace Interact.Dialogs
{
    /// <summary>
    /// XRTwin's CadexSettings imports Interact.Dialogs but uses none of its types, so this class
    /// only makes the namespace exist.
    /// </summary>
    public static class DialogsNamespaceDoc
    {
    }
}
