/*
 * Exposes one grid cell's PetitionButton for PetitionBar to bind.
 */
using UnityEngine;

public class PetitionItem : MonoBehaviour {
    public PetitionButton m_button;
}
