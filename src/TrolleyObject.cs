/*
 * Trolley instance that destroys its runtime material when the instance itself is destroyed.
 */
using UnityEngine;
using System;


public class TrolleyObject : InstantiatedObject
{
    [NonSerialized]
    public Material m_trolleyMaterial;

    [NonSerialized]
    public MeshFilter m_oMeshFilter;


    void OnDestroy()
    {
        if(m_trolleyMaterial != null)
        {
            UnityEngine.Object.Destroy(m_trolleyMaterial);
            m_trolleyMaterial = null;
        }
    }
}
