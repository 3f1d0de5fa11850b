/*
 * When the pointer enters an entity row, sets that row's highlight to the theme's custom_hover
 * color before the base handling runs. It uses the Normal state for visible entities and
 * NormalSelected for hidden ones. Items that are not entities are ignored.
 */
using Battlehub.UIControls;
using GARTATRO.RuntimeEditor;
using XRTwin.Data;

namespace XRTwin.UI
{
    public class EntitySelectionController : BaseItemSelectionController
    {
        private readonly UITheme m_theme;

        public EntitySelectionController(GARTATRO.RuntimeEditor.TreeView p_treeView, UITheme p_theme) : base(p_treeView)
        {
            m_theme = p_theme;
        }

        public override void OnItemEnter(object p_sender, ItemArgs p_args)
        {
            if (p_args.Items[0] is not Entity entity)
                return;

            treeView.GetTreeViewItem(entity).ItemDelegate.SetHighlightColor(
                m_theme.GetControlColor("custom_hover").GetColor(entity.IsVisible ? State.Normal : State.NormalSelected));

            base.OnItemEnter(p_sender, p_args);
        }
    }
}
