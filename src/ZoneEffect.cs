/*
 * Image effect that passes the camera's far-plane corner rays, its world position, a zone texture
 * and a brush position to the effect material, then blits the source through it.
 */
using UnityEngine;

[ExecuteInEditMode]
[AddComponentMenu("Image Effects/ZoneRenderer")]
public class ZoneEffect : ImageEffectBase 
{
	public Texture texture;
	public Vector4 brushPosition;
	
	// Called by camera to apply image effect
	void OnRenderImage (RenderTexture source, RenderTexture destination) 
	{			
		//First, set up the RayCasting courners 
	    Matrix4x4 frustumCorners = Matrix4x4.identity;

		// Half the vertical field of view; toRight and toTop reach the near-plane edges, with the
		// horizontal one widened by the aspect ratio.
		float fieldOfView = camera.fieldOfView * 0.5f;	       
        Vector3 toRight	= camera.transform.right	* camera.nearClipPlane * Mathf.Tan(fieldOfView * Mathf.Deg2Rad) * camera.aspect;
        Vector3 toTop	= camera.transform.up 		* camera.nearClipPlane * Mathf.Tan(fieldOfView * Mathf.Deg2Rad);

        Vector3 topLeft		= camera.transform.forward * camera.nearClipPlane - toRight	+ toTop;
        // Scaling the near-plane corner length by far/near gives the distance to the matching
        // far-plane corner, which all four corners share by symmetry.
        float camScale		= topLeft.magnitude * camera.farClipPlane / camera.nearClipPlane;	

        topLeft.Normalize();
        topLeft *= camScale;

        Vector3 topRight = camera.transform.forward * camera.nearClipPlane + toRight + toTop;
        topRight.Normalize();
        topRight *= camScale;

        Vector3 bottomRight = camera.transform.forward * camera.nearClipPlane + toRight - toTop;
        bottomRight.Normalize();
        bottomRight *= camScale;

        Vector3 bottomLeft = camera.transform.forward * camera.nearClipPlane - toRight - toTop;
        bottomLeft.Normalize();
        bottomLeft *= camScale;
        
		// The shader must read these rows in the same order: top-left, top-right, bottom-right,
		// bottom-left.
		frustumCorners.SetRow (0, topLeft);
		frustumCorners.SetRow (1, topRight);
		frustumCorners.SetRow (2, bottomRight);
		frustumCorners.SetRow (3, bottomLeft);    
        
        material.SetTexture("_ZoneTex", 		texture);
        material.SetMatrix("_FrustumCornersWS", frustumCorners);
		material.SetVector("_CameraWS",			camera.transform.position );
		material.SetVector("_BrushPosition",	brushPosition);
        
        Graphics.Blit (source, destination, material);
	}
}
