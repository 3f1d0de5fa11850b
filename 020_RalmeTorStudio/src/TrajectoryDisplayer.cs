/*
 * Draws the path recorded in a sibling TrajectoryData on the LineRenderer. When enabled, it also
 * draws instanced arrow meshes for body frames and linear velocities at sampled states. The line
 * only changes when UpdateTrajectoryLine is called, which the recorder and manager do after
 * changing data or style. The arrows are rebuilt from the states on every Update. The arrow
 * materials and mesh are loaded from Resources in Awake.
 */
using System.Collections.Generic;
using UnityEngine;
using RalmeTor.Studio;
using static RalmeTor.Studio.TrajectoryData;

namespace RalmeTor.Studio
{
	[RequireComponent(typeof(LineRenderer))]
	[RequireComponent(typeof(TrajectoryData))]
	public class TrajectoryDisplayer : MonoBehaviour
	{
		public float trajWidth = 0.01f;
		public Color32 trajColor = Color.blue;
		/// <summary>
		/// Stride through the states when drawing arrows: 1 uses every state, and 3 uses states 0,
		/// 3, 6 and so on. It does not thin the line.
		/// </summary>
		public int displayOffset = 1;
		public bool showTrajectory = true;
		
		public TrajectoryData data;
		public LineRenderer trajectoryRenderer;

		// alias
		private Quaternion fromZtoX = Quaternion.FromToRotation(Vector3.forward, Vector3.right);
		/// <summary>
		/// Both rotations turn the arrow mesh's +Z onto another axis, so one mesh serves all three
		/// frame axes; applying them after the body rotation expresses the turn in the body's own
		/// frame.
		/// </summary>
		private Quaternion fromZtoY = Quaternion.FromToRotation(Vector3.forward, Vector3.up);

		private Material materialXArrow;
		private Material materialYArrow;
		private Material materialZArrow;
		private Material materialVelocityArrow;
		
		private Mesh arrowMesh;

		public bool showVelocities;
		public bool showOrientations;

		private void Reset()
		{
			data = GetComponent<TrajectoryData>();
			trajectoryRenderer = GetComponent<LineRenderer>();
			InitTrajectoryLine();
		}

		private void Awake()
		{
			if (data == null)
			{
				data = GetComponent<TrajectoryData>();
			}
			if (trajectoryRenderer == null)
			{
				trajectoryRenderer = GetComponent<LineRenderer>();
			}
			// One material per arrow colour, each with instancing enabled, which
			// Graphics.DrawMeshInstanced needs on the material it draws with.
			Shader s = Resources.Load("VelocityArrowShader") as Shader;
			if (s != null)
			{
				materialXArrow = new Material(s);
				materialYArrow = new Material(s);
				materialZArrow = new Material(s);
				materialVelocityArrow = new Material(s);
				materialXArrow.SetColor("_Color", Color.red);
				materialYArrow.SetColor("_Color", Color.green);
				materialZArrow.SetColor("_Color", Color.blue);
				materialVelocityArrow.SetColor("_Color", Color.yellow);
				materialXArrow.enableInstancing = true;
				materialYArrow.enableInstancing = true;
				materialZArrow.enableInstancing = true;
				materialVelocityArrow.enableInstancing = true;
			}
			else
			{
				Debug.LogWarning("Could not find shader VelocityArrowShader");
			}
			
			// Only the prefab's shared mesh is kept; the prefab itself is not instantiated.
			GameObject arrow = Resources.Load("VelocityArrow") as GameObject;
			arrowMesh = arrow.GetComponent<MeshFilter>().sharedMesh;
			// InitTrajectoryLine sets positionCount to 0, so the line stays empty until
			// UpdateTrajectoryLine runs.
			InitTrajectoryLine();
		}

		private void Update()
		{
			// This only toggles line visibility; the arrows are issued again every frame because
			// an instanced draw lasts for a single frame.
			trajectoryRenderer.enabled = showTrajectory;
			if (showVelocities)
			{
				DrawVelocitiesLines();
			}
			if (showOrientations)
			{
				DrawOrientationsLines();
			}
		}

		/// <summary>
		/// Shared by Reset and Awake; each call assigns a newly created material built from the
		/// Diffuse shader.
		/// </summary>
		private void InitTrajectoryLine()
		{
			trajectoryRenderer = GetComponent<LineRenderer>();
			trajectoryRenderer.startWidth = trajWidth;
			trajectoryRenderer.endWidth = trajWidth;
			trajectoryRenderer.useWorldSpace = true;
			trajectoryRenderer.sharedMaterial = new Material(Shader.Find("Diffuse"));
			trajectoryRenderer.sharedMaterial.color = trajColor;
			trajectoryRenderer.positionCount = 0;
		}

		public void UpdateTrajectoryLine()
		{
			if (trajectoryRenderer == null)
			{
				Debug.LogError("No trajectory renderer");
				return;
			}
			
			trajectoryRenderer.startWidth = trajWidth;
			trajectoryRenderer.endWidth = trajWidth;
			trajectoryRenderer.sharedMaterial.color = trajColor;
			// Positions are copied with ToArray on every call, so the cost grows with the length
			// of the whole trajectory.
			trajectoryRenderer.positionCount = data.Positions.Count;
			trajectoryRenderer.SetPositions(data.Positions.ToArray());
		}
		

		private void DrawOrientationsLines()
		{
			// absolute size of three arrows representing the body frame on a trajectory point
			Vector3 scaler = new Vector3(0.1f, 0.1f, 0.1f);
			
			List<Matrix4x4> xArrowList = new List<Matrix4x4>();
			List<Matrix4x4> yArrowList = new List<Matrix4x4>();
			List<Matrix4x4> zArrowList = new List<Matrix4x4>();
			// DrawMeshInstanced draws at most 1023 instances per call, so the arrows are drawn
			// in batches.
			for (int i = 0; i < data.States.Count; i+=displayOffset)
			{
				// Arrows sit at the sampled position with a fixed scale of 0.1; the X and Y arrows
				// are the body rotation followed by the axis turn.
				xArrowList.Add(Matrix4x4.TRS(data.States[i].position, data.States[i].rotation * fromZtoX, scaler));
				yArrowList.Add(Matrix4x4.TRS(data.States[i].position, data.States[i].rotation * fromZtoY, scaler));
				zArrowList.Add(Matrix4x4.TRS(data.States[i].position, data.States[i].rotation, scaler));
			}
			DrawArrowBatches(materialXArrow, xArrowList);
			DrawArrowBatches(materialYArrow, yArrowList);
			DrawArrowBatches(materialZArrow, zArrowList);
		}

		// display linear velocities only
		private void DrawVelocitiesLines()
		{
			List<Matrix4x4> velArrowList = new List<Matrix4x4>();
			for (int i = 0; i < data.States.Count; i+=displayOffset)
			{
				// The uniform scale equals the speed, so a state moving at 2 m/s gets an arrow
				// twice the mesh size; LookRotation points the mesh's +Z along the velocity.
				Vector3 scaler = data.States[i].linearVelocity.magnitude * Vector3.one;
				velArrowList.Add(Matrix4x4.TRS(data.States[i].position, Quaternion.LookRotation(data.States[i].linearVelocity), scaler));
			}
			DrawArrowBatches(materialVelocityArrow, velArrowList);
		}

		private void DrawArrowBatches(Material material, List<Matrix4x4> matrices)
		{
			// Splits the list into chunks of at most 1023, so 2500 matrices give draws of 1023,
			// 1023 and 454. GetRange copies each chunk.
			for (int start = 0; start < matrices.Count; start += 1023)
			{
				int count = Mathf.Min(1023, matrices.Count - start);
				Graphics.DrawMeshInstanced(arrowMesh, 0, material, matrices.GetRange(start, count));
			}
		}
	}
} // end namespace
