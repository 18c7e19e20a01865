/*
 * On start, stretches this object's mesh by 2000 along x and y and by 100 along z. It then
 * recalculates the bounds so they match the enlarged vertices.
 */
using UnityEngine;

public class SunPathPreview : MonoBehaviour {
	private void Start () {
		MeshFilter meshFilter = GetComponent<MeshFilter>();
		if (meshFilter != null) {
			Mesh mesh = meshFilter.mesh;
			Vector3[] vertices = mesh.vertices;
			for (int i = 0; i < vertices.Length; ++i) {
				vertices[i].x *= 2000.0f;
				vertices[i].y *= 2000.0f;
				vertices[i].z *= 100.0f;
			}
			mesh.vertices = vertices;
			mesh.RecalculateBounds();
		}
	}
}
