/*
 * Tree prop prefab that creates TreeData placement records linked to itself, and draws a yellow
 * wire box of its radius and height when selected in the editor.
 */
using UnityEngine;
using System;


public class TreeObject : PropObject
{
    public float m_bendFactor;

    public int m_radius = 512;

    /// <summary>
    /// 15 &lt;&lt; 10 is 15360, read through FixedMath.FixedToFloat like m_radius.
    /// </summary>
    public int m_height = 15 << 10;

    [NonSerialized]
    public int m_tempPrototypeIndex;


    public override PlacementData CreatePlacementData()
    {
        return new TreeData
        {
            m_prefabObject = this
        };
    }

    void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;

        float radius = FixedMath.FixedToFloat(m_radius);
        float height = FixedMath.FixedToFloat(m_height);

        Gizmos.DrawWireCube(transform.position + new Vector3(0.0f, height * 0.5f, 0.0f), new Vector3(radius * 2.0f, height, radius * 2.0f));
    }
}
