/*
 * Recycles deactivated prefab copies rather than instantiating new ones. Each prefab key maps to
 * the head of a stack linked through the instances' m_nextInstance fields; CreateInstance pops
 * from it and DestroyInstance pushes onto it, so each instance must be returned under its own
 * prefab.
 */
using UnityEngine;
using System.Collections.Generic;

public class InstancePool : MonoBehaviour
{	
	Dictionary<InstantiatedObject, InstantiatedObject> m_objectPool;
	
	void Awake() 
	{
		m_objectPool = new Dictionary<InstantiatedObject, InstantiatedObject>();
	}
	
	void OnDestroy() 
	{
		m_objectPool = null;
	}
	
	public T CreateInstance<T>(T prefab, out bool isnew) where T : InstantiatedObject
	{
		InstantiatedObject tempObject;
		// fetch from pool if we found one
		if ( m_objectPool.TryGetValue(prefab, out tempObject) && tempObject != null ) {
			// Pop: the next link becomes the head, and it is null once the stack empties.
			m_objectPool[prefab] = tempObject.m_nextInstance;
			tempObject.m_nextInstance = null;
			isnew = false;
			tempObject.gameObject.SetActiveRecursively(true);
			return (T)tempObject;
		}
		
		// didn't find in pool, instantiate new
		GameObject tempGameObject = (GameObject) UnityEngine.Object.Instantiate(prefab.gameObject);
		// isnew marks a fresh clone rather than a recycled one.
		isnew = true;
		return tempGameObject.GetComponent<T>();
	}
	
	public void DestroyInstance(InstantiatedObject prefab, InstantiatedObject instance)
	{
		// disable instance and add to pool
		instance.gameObject.SetActiveRecursively(false);
		
		InstantiatedObject tempObject;
		if ( m_objectPool.TryGetValue(prefab, out tempObject) && tempObject != null ) 
		{
			// chain in
			instance.m_nextInstance = tempObject;
		}
		// Push: the returned instance becomes the new head.
		m_objectPool[prefab] = instance;
	}
}
