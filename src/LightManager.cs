/*
 * Tracks two sets of lights and fades each by its distance from the camera. Static lights store
 * their position and base intensity when registered; car lights store only intensity, and their
 * position is read live. CheckLights is meant to be called with the camera position; it scales
 * each light's stored intensity and switches it off beyond a range set by
 * SettingsManager.lodDistance. The disable methods put back the stored intensity and drop the
 * entry.
 */
using System.Collections.Generic;
using UnityEngine;

public class LightManager : MonoBehaviour
{
    public struct EntryData
    {
        public Vector3 m_pos;
        public float m_intensity;
    }

    public Dictionary<Light, EntryData> m_lights;
    public Dictionary<Light, float>     m_carLights;

    private void Awake()
    {
        m_lights    = new Dictionary<Light, EntryData>();
        m_carLights = new Dictionary<Light, float>();
    }

    private void OnDestroy()
    {
        m_lights    = null;
        m_carLights = null;
    }

    public void ClearAll()
    {
        if (m_lights != null)
            m_lights.Clear();
        if (m_carLights != null)
            m_carLights.Clear();
    }

    public void EnableLight(Light light)
    {
        EntryData ed;
        // Only the first registration is recorded, so a repeat call keeps the original position
        // and intensity.
        if (!m_lights.TryGetValue(light, out ed))
        {
            ed.m_pos       = light.transform.position;
            ed.m_intensity = light.intensity;
            m_lights.Add(light, ed);
        }
    }

    public void DisableLight(Light light)
    {
        EntryData ed;
        if (m_lights.TryGetValue(light, out ed))
        {
            // Restores the stored intensity, which CheckLights may have scaled down.
            light.intensity = ed.m_intensity;
            m_lights.Remove(light);
        }

        light.enabled = false;
    }

    public void EnableCarLight(Light light)
    {
        // The indexer adds a new entry or replaces the intensity stored for this light.
        m_carLights[light] = light.intensity;
    }

    public void DisableCarLight(Light light)
    {
        float intensity;
        if (m_carLights.TryGetValue(light, out intensity))
        {
            light.intensity = intensity;
            m_carLights.Remove(light);
        }

        light.enabled = false;
    }

    public void CheckLights(Vector3 cameraPos)
    {
        // With lodDistance 2, the range is 512 units. The comparison uses squared distances, so
        // the fade is quadratic: at half range the factor is 1 - 0.25 = 0.75.
        float lightDistance = 384f + SettingsManager.lodDistance * 64f;
        float distance      = lightDistance * lightDistance;
        float step          = 1f / distance;
        foreach (KeyValuePair<Light, EntryData> light in m_lights)
        {
            // Destroyed Unity lights compare equal to null, so they are skipped but stay in the
            // dictionary.
            if (light.Key == null)
                continue;

            float magnitude = (cameraPos - light.Value.m_pos).sqrMagnitude;
            if (magnitude < distance)
            {
                light.Key.intensity = light.Value.m_intensity * (1f - magnitude * step * 1f);
                light.Key.enabled   = true;
            }
            else
            {
                light.Key.enabled = false;
            }
        }

        // Car lights use a shorter range; with lodDistance 2, it is 176 units.
        lightDistance = 128f + SettingsManager.lodDistance * 24f;
        distance      = lightDistance * lightDistance;
        step          = 1f / distance;
        foreach (KeyValuePair<Light, float> light in this.m_carLights)
        {
            if (light.Key == null)
                continue;

            float magnitude = (cameraPos - light.Key.transform.position).sqrMagnitude;
            if (magnitude < distance)
            {
                light.Key.intensity = light.Value * (1f - magnitude * step * 1f);
                light.Key.enabled   = true;
            }
            else
            {
                light.Key.enabled = false;
            }
        }
    }
}
