/*
 * Instantiated object type that holds a reference to one particle system.
 */
using UnityEngine;

public class EffectObject : InstantiatedObject
{
	public ParticleSystem m_particleSystem;
}
