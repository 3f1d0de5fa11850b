// XRTwin's own player code, missing from the first commit: keeps the posture of each player's
// avatar (the local pose of every part) when simulation starts, and puts it back afterwards.
using System.Collections.Generic;
using UnityEngine;
using XRTwin.Data;

namespace XRTwin
{
    public class UserPostureService
    {
        private readonly Dictionary<PlayerEntity, List<(Transform part, Vector3 position, Quaternion rotation)>> m_postures =
            new Dictionary<PlayerEntity, List<(Transform, Vector3, Quaternion)>>();

        public UserPostureService(PlayerController p_playerController)
        {
        }

        public void SavePostures(IEnumerable<PlayerEntity> p_players)
        {
            m_postures.Clear();
            foreach (PlayerEntity l_player in p_players)
            {
                if (l_player.ScenePart == null)
                    continue;
                var l_posture = new List<(Transform, Vector3, Quaternion)>();
                foreach (Transform l_part in l_player.ScenePart.GetComponentsInChildren<Transform>(true))
                    l_posture.Add((l_part, l_part.localPosition, l_part.localRotation));
                m_postures[l_player] = l_posture;
            }
        }

        /// <summary>Puts back the saved posture of each player whose avatar is still the same.</summary>
        public void ResetPostures(IEnumerable<PlayerEntity> p_players)
        {
            foreach (PlayerEntity l_player in p_players)
            {
                if (!m_postures.TryGetValue(l_player, out var l_posture))
                    continue;
                foreach (var (l_part, l_position, l_rotation) in l_posture)
                {
                    if (l_part == null)
                        continue;
                    l_part.localPosition = l_position;
                    l_part.localRotation = l_rotation;
                }
            }
        }
    }
}
