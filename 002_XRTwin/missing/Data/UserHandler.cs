// XRTwin's own data-model code, missing from the first commit: the live side of a player entity's
// user (PlayerEntity.UserHandler): the body it had when its avatar was bound, which ResetUser puts
// back, and the skin shown on a manikin avatar.
using Interact.Ergonomics;
using RalmeTor.Human;

namespace XRTwin.Data
{
    public class UserHandler
    {
        private const float DEFAULT_HEIGHT = 1.75f;
        private const float DEFAULT_WEIGHT = 75f;

        private readonly PlayerEntity m_entity;
        private ManikinManager.AvatarModes m_avatarMode = ManikinManager.AvatarModes.HUDROOM_23AVG;

        /// <summary>Height (m) of the avatar's first user when bound.</summary>
        public float Height { get; }

        /// <summary>Mass (kg) of the avatar's first user when bound.</summary>
        public float Weight { get; }

        /// <summary>The manikin skin; set on the avatar's ManikinManager when it has one.</summary>
        public ManikinManager.AvatarModes AvatarMode
        {
            get => m_avatarMode;
            set
            {
                m_avatarMode = value;
                ManikinManager l_manikin = m_entity.ScenePart != null ? m_entity.ScenePart.GetComponent<ManikinManager>() : null;
                if (l_manikin != null)
                    l_manikin.DefaultAvatar = value;
            }
        }

        public UserHandler(PlayerEntity p_entity)
        {
            m_entity = p_entity;
            XdeHumanManager l_human = p_entity.ScenePart != null ? p_entity.ScenePart.GetComponentInChildren<XdeHumanManager>() : null;
            bool l_hasUser = l_human != null && l_human.users.Count != 0;
            Height = l_hasUser ? l_human.users[0].height : DEFAULT_HEIGHT;
            Weight = l_hasUser ? l_human.users[0].mass : DEFAULT_WEIGHT;
        }
    }
}
