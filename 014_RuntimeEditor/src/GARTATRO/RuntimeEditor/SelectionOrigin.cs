/*
 * Names three ways a selection can originate: Default, SingleClick, BoxSelection.
 */
namespace GARTATRO.RuntimeEditor
{
    /// <summary>
    /// Default is 0, so an unset SelectionOrigin field reads as Default.
    /// </summary>
    public enum SelectionOrigin { Default, SingleClick, BoxSelection }

}
