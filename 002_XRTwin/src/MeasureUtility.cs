using GARTATRO.RuntimeEditor;
using GARTATRO.RuntimeEditor.Graphics;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Class to draw a measuring line.
/// </summary>
public static class MeasureUtility
{
	/// <summary>
	/// One shared property block, cone mesh and line mesh serve every call.
	/// </summary>
	private static readonly MaterialPropertyBlock MaterialProperties;

	private static readonly Mesh Line;

	private static readonly Mesh Cone;

	/// <summary>
	/// Height of a cone.
	/// </summary>
	public static float ConeHeight
	{
		get
		{
			// Height in mesh units, before any screen scale is applied.
			return Cone.bounds.size.y;
		}
	}

	static MeasureUtility()
	{
		MaterialProperties = new MaterialPropertyBlock();
		Cone = GraphicsUtility.CreateCone(Color.white, 1f);
		Line = GraphicsUtility.CreateLineMesh();
	}

	/// <summary>
	/// Draw a measuring line.
	/// </summary>
	/// <param name="p_start">The start position.</param>
	/// <param name="p_end">The end position.</param>
	/// <param name="p_camera">The camera.</param>
	/// <param name="p_buffer">The buffer command.</param>
	/// <param name="p_lineMaterial">The line material.</param>
	/// <param name="p_coneMaterial">The cone material.</param>
	public static void DrawMeasure(Vector3 p_start, Vector3 p_end, Camera p_camera, CommandBuffer p_buffer, Material p_lineMaterial, Material p_coneMaterial)
	{
		// Pieces are placed along +X in a local frame centred on the midpoint, then
		// a_transformMatrix turns that frame onto the segment. E.g. start (0,0,0), end (4,0,0)
		// gives centre (2,0,0) and cone offsets of -2 and +2.
		Vector3 a_center = (p_start + p_end) / 2.0f;
		Vector3 a_dir = p_end - p_start;
		float a_length = a_dir.magnitude;

		// Each cone is scaled by GetScreenScale at its own endpoint, not by the segment length.
		float a_sStart = GraphicsUtility.GetScreenScale(p_start, p_camera);

		// The start cone sits at local x = -length/2 turned 90 degrees about Z; the end cone sits
		// at +length/2 turned -90 degrees.
		Matrix4x4 a_startConeMatrix = Matrix4x4.TRS(Vector3.left * a_length / 2, Quaternion.Euler(new Vector3(0, 0, 90)), new Vector3(a_sStart, a_sStart, a_sStart));
		float a_sEnd = GraphicsUtility.GetScreenScale(p_end, p_camera);

		Matrix4x4 a_endConeMatrix = Matrix4x4.TRS(Vector3.right * a_length / 2, Quaternion.Euler(new Vector3(0, 0, -90)), new Vector3(a_sEnd, a_sEnd, a_sEnd));
		// The line starts at the start end of the segment and is stretched along X only.
		Matrix4x4 a_lineMatrix = Matrix4x4.TRS(Vector3.left * a_length / 2, Quaternion.identity, new Vector3(a_length, 1, 1));

		Matrix4x4 a_transformMatrix = Matrix4x4.TRS(a_center, Quaternion.FromToRotation(Vector3.right, a_dir), Vector3.one);

		// The transform is multiplied on the left, so each piece is placed locally first and then
		// in the world.
		GraphicsUtility.DrawMesh(p_buffer, Line, a_transformMatrix * a_lineMatrix, p_lineMaterial, MaterialProperties);
		GraphicsUtility.DrawMesh(p_buffer, Cone, a_transformMatrix * a_startConeMatrix, p_coneMaterial, MaterialProperties);
		GraphicsUtility.DrawMesh(p_buffer, Cone, a_transformMatrix * a_endConeMatrix, p_coneMaterial, MaterialProperties);
	}

	/// <summary>
	/// Draw a measuring line.
	/// </summary>
	/// <param name="p_start">The start position.</param>
	/// <param name="p_end">The end position.</param>
	/// <param name="p_buffer">The buffer command.</param>
	/// <param name="p_lineMaterial">The line material.</param>
	public static void DrawMeasureLine(Vector3 p_start, Vector3 p_end, CommandBuffer p_buffer, Material p_lineMaterial)
	{
		Vector3 a_center = (p_start + p_end) / 2.0f;
		Vector3 a_dir = p_end - p_start;
		float a_length = a_dir.magnitude;

		// Unlike DrawMeasure, here the line is scaled by the length on all three axes.
		Matrix4x4 a_lineMatrix = Matrix4x4.TRS(Vector3.left * a_length / 2, Quaternion.identity, Vector3.one * a_length);

		Matrix4x4 a_transformMatrix = Matrix4x4.TRS(a_center, Quaternion.FromToRotation(Vector3.right, a_dir), Vector3.one);

		GraphicsUtility.DrawMesh(p_buffer, Line, a_transformMatrix * a_lineMatrix, p_lineMaterial, MaterialProperties);
	}

	/// <summary>
	/// Draw a measuring cone for start.
	/// </summary>
	/// <param name="p_start">The start position.</param>
	/// <param name="p_end">The end position.</param>
	/// <param name="p_camera">The camera.</param>
	/// <param name="p_buffer">The buffer command.</param>
	/// <param name="p_coneMaterial">The cone material.</param>
	public static void DrawMeasureConeStart(Vector3 p_start, Vector3 p_end, Camera p_camera, CommandBuffer p_buffer, Material p_coneMaterial)
	{
		Vector3 a_center = (p_start + p_end) / 2.0f;
		Vector3 a_dir = p_end - p_start;
		float a_length = a_dir.magnitude;

		float a_sStart = GraphicsUtility.GetScreenScale(p_start, p_camera);

		// Same placement as the start cone in DrawMeasure; the end point is needed only to find
		// the centre and direction.
		Matrix4x4 a_startConeMatrix = Matrix4x4.TRS(Vector3.left * a_length / 2, Quaternion.Euler(new Vector3(0, 0, 90)), new Vector3(a_sStart, a_sStart, a_sStart));

		Matrix4x4 a_transformMatrix = Matrix4x4.TRS(a_center, Quaternion.FromToRotation(Vector3.right, a_dir), Vector3.one);

		GraphicsUtility.DrawMesh(p_buffer, Cone, a_transformMatrix * a_startConeMatrix, p_coneMaterial, MaterialProperties);
	}

	/// <summary>
	/// Draw a measuring cone for end.
	/// </summary>
	/// <param name="p_start">The start position.</param>
	/// <param name="p_end">The end position.</param>
	/// <param name="p_camera">The camera.</param>
	/// <param name="p_buffer">The buffer command.</param>
	/// <param name="p_coneMaterial">The cone material.</param>
	public static void DrawMeasureConeEnd(Vector3 p_start, Vector3 p_end, Camera p_camera, CommandBuffer p_buffer, Material p_coneMaterial)
	{
		Vector3 a_center = (p_start + p_end) / 2.0f;
		Vector3 a_dir = p_end - p_start;
		float a_length = a_dir.magnitude;

		float a_sEnd = GraphicsUtility.GetScreenScale(p_end, p_camera);

		// Same placement as the end cone in DrawMeasure.
		Matrix4x4 a_endConeMatrix = Matrix4x4.TRS(Vector3.right * a_length / 2, Quaternion.Euler(new Vector3(0, 0, -90)), new Vector3(a_sEnd, a_sEnd, a_sEnd));

		Matrix4x4 a_transformMatrix = Matrix4x4.TRS(a_center, Quaternion.FromToRotation(Vector3.right, a_dir), Vector3.one);

		GraphicsUtility.DrawMesh(p_buffer, Cone, a_transformMatrix * a_endConeMatrix, p_coneMaterial, MaterialProperties);
	}
}
