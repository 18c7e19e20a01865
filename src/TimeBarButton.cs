/*
 * When checked during a started game, requests this button's simulation speed for its player
 * through the action manager; unchecking does nothing.
 */
using UnityEngine;

[ExecuteInEditMode]
public class TimeBarButton : MonoBehaviour
{
	private void OnActivate(bool ischecked)
	{
		if (ischecked && this.m_gameState != null && this.m_gameState.m_gameStarted)
		{
			this.m_gameState.m_actionManager.AddAction(new SetSpeedAction(this.m_simulationSpeed, this.m_player));
		}
	}

	public GameState m_gameState;

	public PlayerBase m_player;

	public int m_simulationSpeed;
}
