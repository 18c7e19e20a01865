/*
 * Instantiated object that also keeps a runtime-only mesh filter reference.
 */
using System;
using UnityEngine;

public class BridgeObject : InstantiatedObject
{
	[NonSerialized]
	public MeshFilter m_bMeshFilter;
}
