/*
 * Base for components reached through a static instance. On first access it uses an existing
 * object of type T, or else creates one under a shared "SystemInternals" root that survives scene
 * loads. Ensure just forces that access.
 */
using System;
using UnityEngine;

public abstract class Singleton<T> : MonoBehaviour where T : Component
{
    private static T s_instance;

    public static T instance
    {
        get
        {
            // The cast to object makes this a plain reference check that bypasses Unity's
            // overloaded null comparison.
            if ((object)Singleton<T>.s_instance == null)
            {
                Singleton<T>.s_instance = (T)((object)UnityEngine.Object.FindObjectOfType(typeof(T)));
                if ((object)Singleton<T>.s_instance == null)
                {
                    GameObject gameObject = GameObject.Find("SystemInternals");
                    if (gameObject == null)
                    {
                        gameObject = new GameObject("SystemInternals");
                    }
                    // Runs on an existing root as well, so the root survives scene loads however
                    // it was created.
                    UnityEngine.Object.DontDestroyOnLoad(gameObject);
                    GameObject gameObject2 = new GameObject(typeof(T).Name);
                    gameObject2.transform.parent = gameObject.transform;
                    AllaNia.Log(LogLevel.Core, "Creating singleton of type " + typeof(T).Name, gameObject2);
                    Singleton<T>.s_instance = gameObject2.AddComponent<T>();
                    UnityEngine.Object.DontDestroyOnLoad(Singleton<T>.s_instance.gameObject);
                }
            }
            return Singleton<T>.s_instance;
        }
    }

    public static void Ensure()
    {
        T t = Singleton<T>.instance;
    }
}
