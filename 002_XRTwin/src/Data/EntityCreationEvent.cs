/*
 * Holds the entities taking part in one creation operation in three lists, Entities, Selected and
 * Attached, which all start empty, plus an AdditionMode flag that starts false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace XRTwin.Data
{
    public class EntityCreationEvent : IEntityEvent
    {
        public List<SceneEntity> Entities { get; }
        public List<SceneEntity> Selected { get; }
        public List<SceneEntity> Attached { get; }
        public bool AdditionMode { get; set; }

        public EntityCreationEvent()
        {
            Entities = new List<SceneEntity>();
            Selected = new List<SceneEntity>();
            Attached = new List<SceneEntity>();
            AdditionMode = false;
        }
    }
}
