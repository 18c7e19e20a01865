/*
 * Flashes an emergency vehicle's light and body colour and runs its siren from the vehicle data's
 * emergency flag. A four-phase cycle alternates blue, dark, red and dark. The light's enabled
 * state doubles as a record of whether the siren is playing, so Play and Stop fire only on
 * transitions.
 */
using UnityEngine;

public class FlashingLights : MonoBehaviour {
	public Light m_flashingLight;
	public AudioSource m_sirenSound;
	public VehicleObject m_vehicleObject;

	private int m_lastFrame;

	private void OnEnable() {
		m_flashingLight.enabled = false;
	}

	private void Update() {
		if(m_vehicleObject.m_vehicleData.m_emergency) {
			// The sum is masked to 0..31 and shifted right by 3, giving a phase of 0..3 that lasts
			// 8 simulation frames each. For example, frame 45 with lane offset 0 gives 45&31=13
			// and 13>>3=1, which is blue. The lane offset shifts the cycle for each vehicle.
			int flashing = ((int)m_vehicleObject.m_vehicleData.m_gameState.m_simulationFrame + m_vehicleObject.m_vehicleData.m_laneOffset & 31) >> 3;
			// The material and light are written only when the phase changes, not every frame.
			if(flashing != m_lastFrame) {
				if(flashing == 1) {
					m_vehicleObject.m_mainMaterial.SetColor("_MaskedColorG0", new Color(0.5f, 0.5f, 20.0f));
					m_flashingLight.color = new Color(0.5f, 0.5f, 1.0f);
					m_flashingLight.intensity = 2.0f;
				} else if(flashing == 3) {
					m_vehicleObject.m_mainMaterial.SetColor("_MaskedColorG0", new Color(20.0f, 0.5f, 0.5f));
					m_flashingLight.color = new Color(1.0f, 0.5f, 0.5f);
					m_flashingLight.intensity = 2.0f;
				} else {
					m_vehicleObject.m_mainMaterial.SetColor("_MaskedColorG0", new Color(0, 0, 0));
					m_flashingLight.intensity = 0;
				}
				// OnEnable leaves the light disabled, so the siren starts on the first phase
				// applied after enabling or after the emergency flag was cleared.
				if(!m_flashingLight.enabled) {
					m_flashingLight.enabled = true;
					m_sirenSound.Play();
				}
				m_lastFrame = flashing;
			}
		} else {
			m_vehicleObject.m_mainMaterial.SetColor("_MaskedColorG0", new Color(0, 0, 0));
			if(m_flashingLight.enabled) {
				m_flashingLight.enabled = false;
				m_sirenSound.Stop();
			}
		}
	}
}
