/*
 * Splits a simple 2D polygon into triangles by ear clipping and appends three vertices per
 * triangle to the result list.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A class for triangulating 2D contours.
/// </summary>
public class Triangulate
{
	private const float EPSILON = 0.0000000001f;

	/// <summary>
	/// Process the triangulation of a contour.
	/// </summary>
	/// <param name="p_contour">The contour.</param>
	/// <param name="p_result">The result of the triangulation.</param>
	/// <returns>True if the triangulation succeed, otherwise false.</returns>
	public static bool Process(IList<Vector2> p_contour, ref IList<Vector2> p_result)
	{
		int a_n = p_contour.Count;

		if (a_n < 3)
			return false;

		int[] a_V;

		// Area gives the signed shoelace area; when it is not positive, the index order is
		// reversed so the loop always walks the contour counter-clockwise.
		if (0.0f < Area(p_contour))
		{
			a_V = new int[a_n];
			for (int v = 0; v < a_n; v++)
				a_V[v] = v;
		}
		else
		{
			a_V = new int[a_n];
			for (int v = 0; v < a_n; v++)
				a_V[v] = (a_n - 1) - v;
		}

		int l_nv = a_n;

		// Each failed ear test uses one tick, and clipping an ear resets the count; if 2 ×
		// remaining vertices tries pass with no ear found, the contour cannot be split and false
		// is returned, with earlier triangles already in p_result.
		int l_count = 2 * l_nv;

		int a_successCount = 0;

		for (int m = 0, v = l_nv - 1; l_nv > 2;)
		{
			if ((l_count--) <= 0)
				return false;

			int u = v;
			if (l_nv <= u)
				u = 0;
			v = u + 1;
			if (l_nv <= v)
				v = 0;

			int w = v + 1;
			if (l_nv <= w)
				w = 0;

			// For the square (0,0),(1,0),(1,1),(0,1), the first test takes indices 3,0,1, finds a
			// convex ear, and emits it; the remaining 1,2,3 form the second triangle, giving six
			// vertices.
			if (Snip(p_contour, u, v, w, l_nv, a_V))
			{
				int a, b, c, s, t;
				a = a_V[u];
				b = a_V[v];
				c = a_V[w];

				p_result.Add(p_contour[a]);
				p_result.Add(p_contour[b]);
				p_result.Add(p_contour[c]);

				a_successCount++;

				// Removes the middle vertex from the active index list by shifting later entries
				// down.
				for (s = v, t = v + 1; t < l_nv; s++, t++)
					a_V[s] = a_V[t];

				l_nv--;
				l_count = 2 * l_nv;
			}
		}

		return true;
	}

	private static float Area(IList<Vector2> contour)
	{
		int n = contour.Count;

		float A = 0.0f;

		for (int p = n - 1, q = 0; q < n; p = q++)
		{
			A += contour[p].x * contour[q].y - contour[q].x * contour[p].y;
		}
		return (A * 0.5f);
	}

	private static bool InsideTriangle(float Ax, float Ay, float Bx, float By, float Cx, float Cy, float Px, float Py)
	{
		float ax, ay, bx, by, cx, cy, apx, apy, bpx, bpy, cpx, cpy;
		float cCROSSap, bCROSScp, aCROSSbp;

		ax = Cx - Bx; ay = Cy - By;
		bx = Ax - Cx; by = Ay - Cy;
		cx = Bx - Ax; cy = By - Ay;
		apx = Px - Ax; apy = Py - Ay;
		bpx = Px - Bx; bpy = Py - By;
		cpx = Px - Cx; cpy = Py - Cy;

		aCROSSbp = ax * bpy - ay * bpx;
		cCROSSap = cx * apy - cy * apx;
		bCROSScp = bx * cpy - by * cpx;

		return ((aCROSSbp >= 0.0f) && (bCROSScp >= 0.0f) && (cCROSSap >= 0.0f));
	}

	private static bool Snip(IList<Vector2> contour, int u, int v, int w, int n, int[] V)
	{
		int p;
		float Ax, Ay, Bx, By, Cx, Cy, Px, Py;

		Ax = contour[V[u]].x;
		Ay = contour[V[u]].y;

		Bx = contour[V[v]].x;
		By = contour[V[v]].y;

		Cx = contour[V[w]].x;
		Cy = contour[V[w]].y;

		// A cross product at or below EPSILON means a reflex or degenerate corner, which cannot be
		// an ear.
		if (EPSILON > (((Bx - Ax) * (Cy - Ay)) - ((By - Ay) * (Cx - Ax))))
			return false;

		for (p = 0; p < n; p++)
		{
			if ((p == u) || (p == v) || (p == w))
				continue;
			Px = contour[V[p]].x;
			Py = contour[V[p]].y;
			if (InsideTriangle(Ax, Ay, Bx, By, Cx, Cy, Px, Py))
				return false;
		}

		return true;
	}
}
