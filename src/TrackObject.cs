/*
 * Track instance that destroys its runtime material when the instance itself is destroyed.
 */
using UnityEngine;
using System;


public class TrackObject : InstantiatedObject
{
    [NonSerialized]
    public Material m_trackMaterial;

    [NonSerialized]
    public MeshFilter m_tMeshFilter;


    void OnDestroy()
    {
        if(m_trackMaterial != null)
        {
            UnityEngine.Object.Destroy(m_trackMaterial);
            m_trackMaterial = null;
        }
    }
}
