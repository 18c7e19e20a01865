// Stand-in for the engine's GeometryUtility: the six planes of a camera's view frustum (normals
// pointing inwards), from its projection and view matrices.
namespace UnityEngine
{
	public sealed class GeometryUtility
	{
		public static Plane[] CalculateFrustumPlanes(Camera camera)
		{
			Matrix4x4 m = camera.projectionMatrix * camera.worldToCameraMatrix;
			Vector4 r0 = m.GetRow(0), r1 = m.GetRow(1), r2 = m.GetRow(2), r3 = m.GetRow(3);
			Vector4[] p = { r3 + r0, r3 - r0, r3 + r1, r3 - r1, r3 + r2, r3 - r2 };
			Plane[] planes = new Plane[6];
			for (int i = 0; i < 6; i++)
			{
				Vector3 n = new Vector3(p[i].x, p[i].y, p[i].z);
				float length = n.magnitude;
				planes[i] = new Plane(n / length, p[i].w / length);
			}
			return planes;
		}
	}
}
