/*
 * Base component holding a reference to another instance that Unity does not serialize.
 */
using System;
using UnityEngine;

public class InstantiatedObject : MonoBehaviour
{
	[NonSerialized]
	public InstantiatedObject m_nextInstance;
}
