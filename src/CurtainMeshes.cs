using System.Collections.Generic;
using UnityEngine;

namespace DalraLia
{
	/// <summary>
	/// Simple procedural meshes used by the curtain piece.
	/// </summary>
	internal static class CurtainMeshes
	{
		/// <summary>An open cylinder along local +X, one unit long.</summary>
		public static Mesh CylinderX(float radius, int seg)
		{
			var v = new List<Vector3>();
			var n = new List<Vector3>();
			var t = new List<int>();
			// Runs to seg inclusive so the seam gets its own vertex pair; the last quad reads
			// index 2·seg + 1, which exists only because of that pair. seg must be above zero.
			for (var i = 0; i <= seg; i++)
			{
				var a = i * Mathf.PI * 2f / seg;
				var d = new Vector3(0f, Mathf.Cos(a), Mathf.Sin(a));
				v.Add(new Vector3(-0.5f, 0f, 0f) + d * radius); n.Add(d);
				v.Add(new Vector3( 0.5f, 0f, 0f) + d * radius); n.Add(d);
			}
			for (var i = 0; i < seg; i++)
			{
				var b = i * 2;
				// Even indices sit at the -X end and odd ones at +X. n[b] points outward, so every
				// face is wound to face out.
				Facing(t, v, n[b], b, b + 1, b + 3);
				Facing(t, v, n[b], b, b + 3, b + 2);
			}
			return Make(v, n, t);
		}

		/// <summary>A lat/long sphere, radius 1.</summary>
		public static Mesh Sphere(int lon, int lat)
		{
			var v = new List<Vector3>();
			var t = new List<int>();
			for (var i = 0; i <= lat; i++)
				for (var j = 0; j <= lon; j++)
				{
					var a = Mathf.PI * i / lat;
					var b = Mathf.PI * 2f * j / lon;
					v.Add(new Vector3(Mathf.Sin(a) * Mathf.Cos(b), Mathf.Cos(a), Mathf.Sin(a) * Mathf.Sin(b)));
				}
			for (var i = 0; i < lat; i++)
				for (var j = 0; j < lon; j++)
				{
					var a = i * (lon + 1) + j;
					var c = a + 1;
					var d = a + (lon + 1);
					var e = d + 1;
					// The sum of the diagonal corners points outward from the quad. At a pole, a
					// and c coincide, so one triangle per quad has zero area.
					Facing(t, v, (v[a] + v[e]).normalized, a, c, e);
					Facing(t, v, (v[a] + v[e]).normalized, a, e, d);
				}
			// Normal faces out from centre; at radius 1 that IS the vertex position.
			return Make(v, new List<Vector3>(v), t);
		}

		/// <summary>A torus lying in the XZ plane.</summary>
		public static Mesh Torus(float radius, float tube, int seg, int tubeSeg)
		{
			var v = new List<Vector3>();
			var n = new List<Vector3>();
			var t = new List<int>();
			for (var i = 0; i <= seg; i++)
			{
				var a = i * Mathf.PI * 2f / seg;
				var r = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
				for (var j = 0; j <= tubeSeg; j++)
				{
					var b = j * Mathf.PI * 2f / tubeSeg;
					var d = r.normalized * Mathf.Cos(b) + Vector3.up * Mathf.Sin(b);
					v.Add(r + d * tube);
					n.Add(d);
				}
			}
			var row = tubeSeg + 1;
			for (var i = 0; i < seg; i++)
				for (var j = 0; j < tubeSeg; j++)
				{
					var a = i * row + j;
					Facing(t, v, n[a], a, a + row, a + row + 1);
					Facing(t, v, n[a], a, a + row + 1, a + 1);
				}
			return Make(v, n, t);
		}

		/// <summary>Two 1 m wide strips hanging 1 m down from the origin, one facing forward and one back.</summary>
		public static Mesh Tail()
		{
			var v = new List<Vector3>();
			var n = new List<Vector3>();
			var t = new List<int>();
			for (var lobe = 0; lobe < 2; lobe++)
			{
				// The second lobe repeats the strip facing back, so the cloth shows from both
				// sides when back faces are culled.
				var want = lobe == 0 ? Vector3.forward : Vector3.back;
				var baseIdx = v.Count;
				const int seg = 8;
				for (var i = 0; i <= seg; i++)
				{
					var f = i / (float)seg;
					var y = -f;                                          // down
					// Half-width goes from 0.5 to 0.4, so the strip is 1 m wide at the top and 0.8
					// m at the bottom.
					var width = 0.5f * (1f - 0.2f * f);                  // barely tapers
					var bulge = Mathf.Sin(f * 3f) * 0.08f;               // slight wave
					v.Add(new Vector3(-width, y, bulge));
					v.Add(new Vector3( width, y, -bulge));
					n.Add(want); n.Add(want);
				}
				for (var i = 0; i < seg; i++)
				{
					var a = baseIdx + i * 2;
					Facing(t, v, want, a, a + 1, a + 3);
					Facing(t, v, want, a, a + 3, a + 2);
				}
			}
			return Make(v, n, t);
		}

		// Adds the triangle wound so that its face points along want.
		private static void Facing(List<int> t, List<Vector3> v, Vector3 want, int a, int b, int c)
		{
			// A zero-area triangle gives a dot of 0 and keeps its listed order.
			var face = Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), want) >= 0f;
			t.Add(a); t.Add(face ? b : c); t.Add(face ? c : b);
		}

		private static Mesh Make(List<Vector3> v, List<Vector3> n, List<int> t)
		{
			// The mesh keeps Unity's default 16-bit index format, so each shape must stay under
			// 65,536 vertices.
			var m = new Mesh();
			m.SetVertices(v);
			m.SetNormals(n);
			m.SetTriangles(t, 0);
			m.RecalculateBounds();
			return m;
		}
	}
}
