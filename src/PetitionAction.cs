/*
 * Player action that accepts or rejects a scenario objective for the acting player's company,
 * identified by the objective's index and scenario name. The action travels either through .NET
 * ISerializable (GetObjectData and the protected constructor) or through DataSerializer, whose
 * Serialize and Deserialize must keep the same field order. CheckAction gates ApplyAction, which
 * then changes the state of matching objectives in the game state.
 */
using System;
using System.Runtime.Serialization;

[Serializable]
public class PetitionAction : ActionManager.PlayerAction
{
	public PetitionAction()
	{
	}

	public PetitionAction(ScenarioData.Objective objective, bool accept, PlayerBase player) : base(player)
	{
		this.m_accept = accept;
		this.m_index = objective.m_index;
		this.m_scenario = objective.m_scenarioName;
	}

	protected PetitionAction(SerializationInfo info, StreamingContext context) : base(info, context)
	{
		this.m_accept = info.GetBoolean("accept");
		this.m_index = info.GetInt32("index");
		this.m_scenario = info.GetString("scenario");
	}

	public override void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		base.GetObjectData(info, context);
		info.AddValue("accept", this.m_accept);
		info.AddValue("index", this.m_index);
		info.AddValue("scenario", this.m_scenario);
	}

	public override void Serialize(DataSerializer s)
	{
		base.Serialize(s);
		s.WriteBool(this.m_accept);
		s.WriteInt24(this.m_index);
		s.WriteSharedString(this.m_scenario);
	}

	public override void Deserialize(DataSerializer s)
	{
		base.Deserialize(s);
		this.m_accept = s.ReadBool();
		this.m_index = s.ReadInt24();
		this.m_scenario = s.ReadSharedString();
	}

	public override void AfterDeserialize(DataSerializer s)
	{
		base.AfterDeserialize(s);
	}

	public override bool CheckAction(GameState gameState)
	{
		// Index zero is rejected together with a missing scenario name, so an objective whose
		// m_index is 0 can never be petitioned.
		return this.m_index != 0 && this.m_scenario != null;
	}

	public override void ApplyAction(GameState gameState)
	{
		AllaNia.Log(LogLevel.Core, "Applying PetitionAction for player: " + this.m_player.m_playerData.m_name);
		// Every objective matching index, scenario name and the player's company is updated, not
		// just the first match.
		foreach (ScenarioData.Objective objective in gameState.m_scenarioManager.m_objectives)
		{
			if (objective.m_index == this.m_index && objective.m_scenarioName == this.m_scenario && objective.m_company == this.m_player.m_playerData.m_companyData)
			{
				if (this.m_accept)
				{
					// Accepting only moves state 0 to 2; objectives already in state 1 or 2 keep
					// their state.
					if (objective.m_state == 0)
					{
						objective.m_state = 2;
					}
				}
				else if (objective.m_state == 0 || objective.m_state == 2)
				{
					// Rejecting from state 0 or 2 sets state 1 and drops the assigned vehicles and
					// lines; this action never moves an objective out of state 1.
					objective.m_state = 1;
					objective.m_vehicles = null;
					objective.m_lines = null;
				}
			}
		}
	}

	public bool m_accept;

	public int m_index;

	[NonSerialized]
	public string m_scenario;
}
