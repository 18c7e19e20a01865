/*
 * Like Singleton, but the first access instantiates a prefab from Resources named after the type,
 * takes its T component, and parents it under the shared "SystemInternals" root. It never searches
 * the scene for an existing instance.
 */
using System;
using UnityEngine;

public abstract class SingletonGameObject<T> : MonoBehaviour where T : Component
{
    private static T s_instance;

    public static T instance
    {
        get
        {
            if ((object)SingletonGameObject<T>.s_instance == null)
            {
                AllaNia.Log(LogLevel.Core, "Creating singleton of type " + typeof(T));
                GameObject gameObject = (GameObject)UnityEngine.Object.Instantiate(Resources.Load(typeof(T).Name));
                SingletonGameObject<T>.s_instance = gameObject.GetComponent<T>();
                GameObject gameObject2 = GameObject.Find("SystemInternals");
                if (gameObject2 == null)
                {
                    // Only a newly created root is marked to survive scene loads. Children inherit
                    // this from the root they are parented under.
                    gameObject2 = new GameObject("SystemInternals");
                    UnityEngine.Object.DontDestroyOnLoad(gameObject2);
                }
                gameObject.transform.parent = gameObject2.transform;
            }
            return SingletonGameObject<T>.s_instance;
        }
    }

    public static void Ensure()
    {
        T t = SingletonGameObject<T>.instance;
    }
}
