// XRTwin's own data-model code, missing from the first commit: the behaviour family, one
// behaviour per entity feature, holding the feature's saved values.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace XRTwin.Data
{
    /// <summary>
    /// The saved values of one entity feature. Entity.AddFeature asks CreateBehaviour for the
    /// behaviour of a feature; features without values get none.
    /// </summary>
    [Serializable]
    public abstract partial class Behaviour
    {
        public Feature Feature { get; }

        protected Behaviour(Feature p_feature)
        {
            Feature = p_feature;
        }

        protected Behaviour(Behaviour p_behaviour)
        {
            Feature = p_behaviour.Feature;
        }

        /// <summary>Takes the values of another behaviour of the same kind; others are ignored.</summary>
        public abstract void Copy(Behaviour p_behaviour);

        public abstract Behaviour Clone();

        /// <summary>Called once the entity is bound to its scene object and its handlers exist.</summary>
        public virtual void Init(SceneEntity p_entity)
        {
        }

        public static Behaviour CreateBehaviour(Feature p_feature, EntityType p_entityType)
        {
            Behaviour l_behaviour = null;
            switch (p_feature)
            {
                case Feature.IDENTITY: l_behaviour = new IdentityBehaviour(p_feature); break;
                case Feature.TRANSFORM: l_behaviour = new TransformBehaviour(p_feature); break;
                case Feature.APPEARANCE:
                    if (p_entityType != EntityType.POINTCLOUD)
                        l_behaviour = new MeshAppearanceBehaviour(p_feature);
                    break;
                case Feature.STATISTICS: l_behaviour = new StatisticsBehaviour(p_feature); break;
                case Feature.MEDIA: l_behaviour = new MediaBehaviour(p_feature); break;
                case Feature.ENVIRONMENT: l_behaviour = new EnvironmentBehaviour(p_feature); break;
                case Feature.COMBINED: l_behaviour = new CombinedBehaviour(p_feature); break;
                case Feature.CAD_PROPERTIES: l_behaviour = new CadPropertiesBehaviour(p_feature); break;
            }
            CreateOtherBehaviour(p_feature, p_entityType, ref l_behaviour);
            return l_behaviour;
        }

        /// <summary>Behaviours whose types are built with the parts they need (physics, point clouds, users).</summary>
        static partial void CreateOtherBehaviour(Feature p_feature, EntityType p_entityType, ref Behaviour p_behaviour);
    }

    /// <summary>Name, own visibility and bound scene object (instance id, -1 when unbound).</summary>
    [Serializable]
    public class IdentityBehaviour : Behaviour
    {
        public string name;
        public bool isSelfVisible = true;
        public int scenePart = -1;

        public IdentityBehaviour(Feature p_feature) : base(p_feature) { }

        public override void Copy(Behaviour p_behaviour)
        {
            if (p_behaviour is not IdentityBehaviour l_other)
                return;
            name = l_other.name;
            isSelfVisible = l_other.isSelfVisible;
        }

        public override Behaviour Clone()
        {
            var l_clone = new IdentityBehaviour(Feature);
            l_clone.Copy(this);
            return l_clone;
        }
    }

    /// <summary>Local position, rotation (Euler degrees) and scale.</summary>
    [Serializable]
    public class TransformBehaviour : Behaviour
    {
        public Vector3 position = Vector3.zero;
        public Vector3 rotation = Vector3.zero;
        public Vector3 scale = Vector3.one;

        public TransformBehaviour(Feature p_feature) : base(p_feature) { }

        public override void Copy(Behaviour p_behaviour)
        {
            if (p_behaviour is not TransformBehaviour l_other)
                return;
            position = l_other.position;
            rotation = l_other.rotation;
            scale = l_other.scale;
        }

        public override Behaviour Clone()
        {
            var l_clone = new TransformBehaviour(Feature);
            l_clone.Copy(this);
            return l_clone;
        }
    }

    /// <summary>The colours of a model's materials, one per material of its renderer.</summary>
    [Serializable]
    public class MeshAppearanceBehaviour : Behaviour
    {
        public Color[] Colors = new Color[0];

        public MeshAppearanceBehaviour(Feature p_feature) : base(p_feature) { }

        /// <summary>Reads the colours from the bound object's renderer when none are stored.</summary>
        public override void Init(SceneEntity p_entity)
        {
            if (Colors.Length != 0 || p_entity.ScenePart == null)
                return;
            var l_renderer = p_entity.ScenePart.GetComponent<MeshRenderer>();
            if (l_renderer != null && l_renderer.sharedMaterials != null)
                Colors = l_renderer.sharedMaterials.Where(p_material => p_material != null).Select(p_material => p_material.color).ToArray();
        }

        public override void Copy(Behaviour p_behaviour)
        {
            if (p_behaviour is not MeshAppearanceBehaviour l_other)
                return;
            Colors = (Color[])l_other.Colors.Clone();
        }

        public override Behaviour Clone()
        {
            var l_clone = new MeshAppearanceBehaviour(Feature);
            l_clone.Copy(this);
            return l_clone;
        }
    }

    /// <summary>Polygon count of the bound object's meshes (children included).</summary>
    [Serializable]
    public class StatisticsBehaviour : Behaviour
    {
        public int polygonCount;

        public StatisticsBehaviour(Feature p_feature) : base(p_feature) { }

        /// <summary>Counts the triangles of every mesh under p_scenePart; null counts 0.</summary>
        public void ComputePolygoneCount(GameObject p_scenePart)
        {
            polygonCount = 0;
            if (p_scenePart == null)
                return;
            foreach (MeshFilter l_filter in p_scenePart.GetComponentsInChildren<MeshFilter>(true))
            {
                if (l_filter.sharedMesh != null)
                    polygonCount += l_filter.sharedMesh.triangles.Length / 3;
            }
        }

        public override void Copy(Behaviour p_behaviour)
        {
            if (p_behaviour is StatisticsBehaviour l_other)
                polygonCount = l_other.polygonCount;
        }

        public override Behaviour Clone()
        {
            var l_clone = new StatisticsBehaviour(Feature);
            l_clone.Copy(this);
            return l_clone;
        }
    }

    /// <summary>Path of the media file (image, video or sound) shown by the entity.</summary>
    [Serializable]
    public class MediaBehaviour : Behaviour
    {
        public string path;

        public MediaBehaviour(Feature p_feature) : base(p_feature) { }

        public override void Copy(Behaviour p_behaviour)
        {
            if (p_behaviour is MediaBehaviour l_other)
                path = l_other.path;
        }

        public override Behaviour Clone()
        {
            var l_clone = new MediaBehaviour(Feature);
            l_clone.Copy(this);
            return l_clone;
        }
    }

    /// <summary>Which environment of the library the environment entity shows.</summary>
    [Serializable]
    public class EnvironmentBehaviour : Behaviour
    {
        public ushort identifier;

        public EnvironmentBehaviour(Feature p_feature) : base(p_feature) { }

        public override void Copy(Behaviour p_behaviour)
        {
            if (p_behaviour is EnvironmentBehaviour l_other)
                identifier = l_other.identifier;
        }

        public override Behaviour Clone()
        {
            var l_clone = new EnvironmentBehaviour(Feature);
            l_clone.Copy(this);
            return l_clone;
        }
    }

    /// <summary>
    /// Kept on a merged group: for each merged entity id, the id of the part it became in the
    /// combined mesh, so the group can be split again.
    /// </summary>
    [Serializable]
    public class CombinedBehaviour : Behaviour
    {
        public enum CombinedMapType
        {
            ENTITY_TO_NODE,
            NODE_TO_ENTITY,
        }

        public List<int> entityIds = new List<int>();
        public List<int> nodeIds = new List<int>();

        public CombinedBehaviour(Feature p_feature) : base(p_feature) { }

        public void SetValues(List<int> p_entityIds, List<int> p_nodeIds)
        {
            entityIds = new List<int>(p_entityIds);
            nodeIds = new List<int>(p_nodeIds);
        }

        public Dictionary<int, int> BuildMap(CombinedMapType p_type)
        {
            var l_map = new Dictionary<int, int>();
            for (int l_i = 0; l_i < entityIds.Count && l_i < nodeIds.Count; l_i++)
            {
                if (p_type == CombinedMapType.ENTITY_TO_NODE)
                    l_map[entityIds[l_i]] = nodeIds[l_i];
                else
                    l_map[nodeIds[l_i]] = entityIds[l_i];
            }
            return l_map;
        }

        public override void Copy(Behaviour p_behaviour)
        {
            if (p_behaviour is CombinedBehaviour l_other)
                SetValues(l_other.entityIds, l_other.nodeIds);
        }

        public override Behaviour Clone()
        {
            var l_clone = new CombinedBehaviour(Feature);
            l_clone.Copy(this);
            return l_clone;
        }
    }

    /// <summary>The properties a CAD file gave the part (name to value), in file order; values can be edited.</summary>
    [Serializable]
    public class CadPropertiesBehaviour : Behaviour
    {
        public List<string> keys = new List<string>();
        public List<string> values = new List<string>();

        public CadPropertiesBehaviour(Feature p_feature) : base(p_feature) { }

        public Dictionary<string, string> BuildMap()
        {
            var l_map = new Dictionary<string, string>();
            for (int l_i = 0; l_i < keys.Count && l_i < values.Count; l_i++)
                l_map[keys[l_i]] = values[l_i];
            return l_map;
        }

        /// <summary>Changes the value of an existing property; false for an unknown name.</summary>
        public bool SetValue(string p_key, string p_value)
        {
            int l_index = keys.IndexOf(p_key);
            if (l_index < 0 || l_index >= values.Count)
                return false;
            values[l_index] = p_value;
            return true;
        }

        public override void Copy(Behaviour p_behaviour)
        {
            if (p_behaviour is not CadPropertiesBehaviour l_other)
                return;
            keys = new List<string>(l_other.keys);
            values = new List<string>(l_other.values);
        }

        public override Behaviour Clone()
        {
            var l_clone = new CadPropertiesBehaviour(Feature);
            l_clone.Copy(this);
            return l_clone;
        }
    }
}
