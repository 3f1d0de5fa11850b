// XRTwin's own data-model code, missing from the first commit: the point-cloud entity's
// behaviours (file and point budget; appearance), the handlers that keep them and the octopcl
// components in step, its transform handler and the point-cloud file loader.
using System.IO;
using cysario.unity;
using UnityEngine;

namespace XRTwin.Data
{
    /// <summary>The point-cloud file of the entity and how many points are loaded from it.</summary>
    [System.Serializable]
    public class PointCloudBehaviour : Behaviour
    {
        public string path;
        public int pointBudjet;

        public PointCloudBehaviour(Feature p_feature) : base(p_feature) { }

        public override void Copy(Behaviour p_behaviour)
        {
            if (p_behaviour is not PointCloudBehaviour l_other)
                return;
            path = l_other.path;
            pointBudjet = l_other.pointBudjet;
        }

        public override Behaviour Clone()
        {
            var l_clone = new PointCloudBehaviour(Feature);
            l_clone.Copy(this);
            return l_clone;
        }
    }

    /// <summary>The splat shape and size and the colouring of a point cloud.</summary>
    [System.Serializable]
    public class PCAppearanceBehaviour : Behaviour
    {
        public PCAppearanceHandler.Appearance shape;
        public bool isAutomaticSize = true;
        public float splatSize = 1f;
        public PCAppearanceHandler.ColorType colors;
        public Gradient gradient = new Gradient();

        public PCAppearanceBehaviour(Feature p_feature) : base(p_feature) { }

        public override void Copy(Behaviour p_behaviour)
        {
            if (p_behaviour is not PCAppearanceBehaviour l_other)
                return;
            shape = l_other.shape;
            isAutomaticSize = l_other.isAutomaticSize;
            splatSize = l_other.splatSize;
            colors = l_other.colors;
            gradient = l_other.gradient;
        }

        public override Behaviour Clone()
        {
            var l_clone = new PCAppearanceBehaviour(Feature);
            l_clone.Copy(this);
            return l_clone;
        }
    }

    /// <summary>The tree server and collider of a point cloud's scene object, and its point budget.</summary>
    public class PointCloudHandler
    {
        private readonly PointCloudBehaviour m_behaviour;

        public OctopclTreeServer OctopclTreeServer { get; }
        public OctopclTreeCollider OctopclTreeCollider { get; }

        /// <summary>
        /// A scene part that lacks the tree (a reopened project's object: the scene file need not
        /// hold the octopcl components) gets a new, empty one, which PointCloudEntity.ConfigureScenePart
        /// then loads from the saved path.
        /// </summary>
        public PointCloudHandler(PointCloudBehaviour p_behaviour, Transform p_transform)
        {
            m_behaviour = p_behaviour;
            OctopclTreeServer = p_transform.GetComponent<OctopclTreeServer>();
            if (OctopclTreeServer == null)
                OctopclTreeServer = p_transform.gameObject.AddComponent<OctopclTreeServer>();
            OctopclTreeCollider = p_transform.GetComponent<OctopclTreeCollider>();
            if (OctopclTreeCollider == null)
                OctopclTreeCollider = p_transform.gameObject.AddComponent<OctopclTreeCollider>();
            OctopclTreeServer.pointBudget = (ulong)m_behaviour.pointBudjet;
        }

        /// <summary>Most points loaded from the file; kept in the behaviour and given to the tree server.</summary>
        public float PointBudget
        {
            get => m_behaviour.pointBudjet;
            set
            {
                m_behaviour.pointBudjet = (int)value;
                OctopclTreeServer.pointBudget = (ulong)value;
            }
        }

        /// <summary>How many points the cloud's file holds (the most the budget can take).</summary>
        public uint PointCountValue => OctopclTreeServer.FilePointCount;

        /// <summary>PointCountValue as the inspector shows it.</summary>
        public string PointCount => PointCountValue.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Nodes projected smaller than this (pixels) are not streamed: a lower budget streams fewer, larger nodes.</summary>
        public void UpdateminProjectedSize(uint p_size)
        {
            OctopclTreeServer.minProjectedSize = p_size;
        }
    }

    /// <summary>Keeps a point cloud's appearance behaviour and its octopcl appearance in step.</summary>
    public class PCAppearanceHandler
    {
        public enum Appearance
        {
            CIRCLE,
            ELLIPTICAL_WEIGHTED,
        }

        public enum ColorType
        {
            AQUISITION_COLOR,
            GRADIENT,
        }

        private readonly OctopclAppearance m_octopcl;
        private readonly PCAppearanceBehaviour m_behaviour;

        public PCAppearanceHandler(OctopclAppearance p_octopcl, PCAppearanceBehaviour p_behaviour)
        {
            m_octopcl = p_octopcl;
            m_behaviour = p_behaviour;
            Apply();
        }

        public Appearance Shape
        {
            get => m_behaviour.shape;
            set { m_behaviour.shape = value; Apply(); }
        }

        public bool IsAutomaticSize
        {
            get => m_behaviour.isAutomaticSize;
            set { m_behaviour.isAutomaticSize = value; Apply(); }
        }

        public float SplatSize
        {
            get => m_behaviour.splatSize;
            set { m_behaviour.splatSize = value; Apply(); }
        }

        public ColorType Colors
        {
            get => m_behaviour.colors;
            set { m_behaviour.colors = value; Apply(); }
        }

        public Gradient Gradient
        {
            get => m_behaviour.gradient;
            set { m_behaviour.gradient = value; Apply(); }
        }

        /// <summary>The gradient drawn left to right in a 256 x 1 texture, as the inspector previews it.</summary>
        public Texture2D GradientTx => GARTATRO.RuntimeEditor.GradientPicker.CalculateTexture(m_behaviour.gradient);

        public void CopyBehaviour(PCAppearanceBehaviour p_behaviour)
        {
            m_behaviour.Copy(p_behaviour);
            Apply();
        }

        private void Apply()
        {
            m_octopcl.ellipticalWeighted = m_behaviour.shape == Appearance.ELLIPTICAL_WEIGHTED;
            m_octopcl.automaticSize = m_behaviour.isAutomaticSize;
            m_octopcl.splatSize = m_behaviour.splatSize;
            m_octopcl.gradient = m_behaviour.gradient;
            m_octopcl.appearance = m_behaviour.colors == ColorType.GRADIENT ? cysario.unity.Appearance.GRADIENT : cysario.unity.Appearance.RGB;
            m_octopcl.UpdateMaterial();
        }
    }

    /// <summary>A point cloud's transform handler: its bounds are those of its loaded points.</summary>
    public class PointCloudTransformHandler : TransformHandler
    {
        public PointCloudTransformHandler(TransformBehaviour p_behaviour, Transform p_transform, HierarchyConfiguration p_configuration)
            : base(p_behaviour, p_transform, p_configuration)
        {
        }

        public override Bounds GetBounds(SceneEntity p_entity)
        {
            OctopclTreeServer l_tree = m_transform.GetComponent<OctopclTreeServer>();
            if (l_tree == null || l_tree.points.Count == 0)
                return new Bounds(m_transform.position, Vector3.zero);
            Bounds l_bounds = new Bounds(m_transform.TransformPoint(l_tree.points[0]), Vector3.zero);
            foreach (Vector3 l_point in l_tree.points)
                l_bounds.Encapsulate(m_transform.TransformPoint(l_point));
            return l_bounds;
        }
    }

    /// <summary>Copies a point-cloud file into the assets folder.</summary>
    public class PointCloudLoader : ResourceLoader
    {
        public override string[] Filter => new string[] { "Point cloud (*.xyz;*.pts;*.txt)|*.xyz;*.pts;*.txt" };

        public override string[] SupportedFormats => new string[] { "*.xyz", "*.pts", "*.txt" };

        public string ImportedFilePath { get; private set; }

        public PointCloudLoader() : base("PointCloud", "Loading point cloud file")
        {
            InitializeBackgroundWorker(DoLoad);
        }

        protected override void DoLoad()
        {
            ImportedFilePath = Path.Combine(DestinationPath, GetImportedFilePath());
            CopyFileIntoAsset(ImportedFilePath);
        }
    }
}
