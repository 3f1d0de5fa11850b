using System.Collections.Generic;
using UnityEngine;

namespace GARTATRO.CadExchanger.Visitor
{
	/// <summary>
	/// Builds hatch line meshes by sweeping parallel lines across the contour's bounding box and
	/// clipping them to the outline minus its holes.
	/// </summary>
	public static class HatchGenerator
	{
		private const int MAX_LINES = 1000;
		/// <summary>
		/// Generates hatch line segments for a given outer contour, optional holes, and pattern.
		/// </summary>
		/// <param name="p_outerContour">Outer boundary (world space, Vector2)</param>
		/// <param name="p_innerContours">Holes (world space, Vector2)</param>
		/// <param name="p_pattern">Parsed pattern definition</param>
		/// <param name="p_scale">Scale factor from pattern scale</param>
		/// <param name="p_globalAngle">Global angle override</param>
		/// <param name="p_mesh">Mesh to append to</param>
		public static void GenerateHatchLines(Vector2[]? p_outerContour, List<Vector2[]>? p_innerContours, HatchPatternDefinition? p_pattern,
										      float p_scale, float p_globalAngle, DrawingLayerCreator.SimpleMesh? p_mesh)
		{
			// Fewer than three points cannot enclose an area, and a pattern with no lines yields
			// nothing, so the mesh is left untouched.
			if (p_outerContour == null || p_outerContour.Length < 3 || p_pattern == null || p_pattern.Lines.Count == 0)
			{
				return;
			}

			Rect bbox = GeometryUtils2D.CalculateBoundingBox(p_outerContour);
			// A degenerate box (zero width or height) would give no projection range and no lines
			// to clip.
			if (bbox.width <= 0f || bbox.height <= 0f)
			{
				return;
			}

			foreach (HatchLine line in p_pattern.Lines)
			{
				float baseAngleDeg = line.Angle + p_globalAngle;
				float spacing = line.Spacing * p_scale;
				// Zero or negative spacing would make the line count infinite or negative, so such
				// pattern lines are skipped.
				if (spacing < 0.00001f)
				{
					continue;
				}
				
				GenerateParallelLines(p_outerContour, p_innerContours, bbox, baseAngleDeg, spacing, p_mesh);
			}
		}


		private static void GenerateParallelLines(Vector2[] p_outerContour, List<Vector2[]>? p_innerContours, Rect p_bbox,
												  float p_angleDeg, float p_spacing, DrawingLayerCreator.SimpleMesh? p_mesh)
		{
			float angleRad = p_angleDeg * Mathf.Deg2Rad;
			Vector2 dir = new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad));
			Vector2 normal = new Vector2(-dir.y, dir.x); // perpendicular for spacing
			
			// Compute visual size so it covers the bbox for any angle
			float size = Mathf.Sqrt(p_bbox.width * p_bbox.width + p_bbox.height * p_bbox.height);
			Vector2 center = new Vector2(p_bbox.center.x, p_bbox.center.y);

			// Project bbox corners onto normal to determine range
			float minProj = float.MaxValue;
			float maxProj = float.MinValue;
			Vector2[] corners =
			{
				new Vector2(p_bbox.xMin, p_bbox.yMin),
				new Vector2(p_bbox.xMax, p_bbox.yMin),
				new Vector2(p_bbox.xMin, p_bbox.yMax),
				new Vector2(p_bbox.xMax, p_bbox.yMax)
			};
			
			foreach (var corner in corners)
			{
				float proj = Vector2.Dot(corner - center, normal);
				if (proj < minProj) minProj = proj;
				if (proj > maxProj) maxProj = proj;
			}
			
			// Example: a range of 10 with spacing 0.5 gives 20 steps, and the loop below draws 21
			// lines including both ends.
			int numLines = Mathf.CeilToInt((maxProj - minProj) / p_spacing);
			if (numLines > MAX_LINES)
			{
				// Widens the spacing so the capped count still spans the whole range; a count of
				// 5000 becomes 1000 lines at five times the spacing.
				p_spacing = numLines / (float)MAX_LINES * p_spacing;
				numLines = MAX_LINES;
			}

			// Inclusive bound so a line also lands on the far edge of the range.
			for (int i = 0; i <= numLines; i++)
			{
				float proj = minProj + i * p_spacing;
				Vector2 lineCenter = center + normal * proj;
				// Half-length equals the bbox diagonal, so each line reaches past the box at any
				// angle before clipping.
				Vector2 start = lineCenter - dir * size;
				Vector2 end = lineCenter + dir * size;
				var segments = GeometryUtils2D.ClipLineByPolygon(start, end, p_outerContour);
				if (p_innerContours != null)
				{
					foreach (var hole in p_innerContours)
					{
						// Each hole cuts the segments left by the previous one, so the order of
						// holes does not change the result.
						segments = GeometryUtils2D.SubtractPolygonFromSegments(segments, hole);
					}
				}
				foreach (var segment in segments)
				{
					Vector2 A = segment.Item1;
					Vector2 B = segment.Item2;
					AddSegmentToMesh(A, B, p_mesh);
				}
			}
		}

		/// <summary>
		/// Adds a line segment as a line (two vertices, one index pair) to the mesh.
		/// </summary>
		private static void AddSegmentToMesh(Vector2 p_start, Vector2 p_end, DrawingLayerCreator.SimpleMesh? p_mesh)
		{
			int baseIndex = p_mesh.Vertices.Count;
			// Hatch lines are laid in the XZ plane at height zero, with the 2D y becoming world z.
			Vector3 start3 = new Vector3(p_start.x, 0, p_start.y);
			Vector3 end3 = new Vector3(p_end.x, 0, p_end.y);
			p_mesh.Vertices.Add(start3);
			p_mesh.Vertices.Add(end3);
			p_mesh.Indices.Add(baseIndex);
			p_mesh.Indices.Add(baseIndex + 1);
		}
	}
}
