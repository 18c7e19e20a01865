/*
 * Collects frame-stamped player actions into per-player queues and replays them in frame order
 * against the shared GameState. On the input side, AddAction, BeginGroup and EndGroup stamp
 * actions with m_inputFrame, and UpdateFrame advances that frame once no player holds it back. On
 * the output side, ApplyFrame pops every player's actions for m_outputFrame into one chain, then
 * checks and applies each one. The frame counters and queues are read and changed under
 * m_frameLock in all methods except SetLocalLock and GetLocalLock, and the input side pulses the
 * lock to wake a blocked UpdateFrame. m_outputFrame starts behind m_inputFrame by the buffered
 * frame count, so applying lags input by that many frames.
 */
using System;
using System.Runtime.Serialization;
using UnityEngine;

public class ActionManager : MonoBehaviour
{
	[Serializable]
	public abstract class PlayerAction : ISerializable, IDataContainer
	{
		[NonSerialized]
		public PlayerBase m_player;
		/// <summary>
		/// -1 means no frame yet; ActionManager.AddAction replaces it with the current input frame.
		/// </summary>
		public int m_frameIndex;
		[NonSerialized]
		public PlayerAction m_nextAction;

		public abstract bool CheckAction(GameState gameState);
		public abstract void ApplyAction(GameState gameState);

		public PlayerAction(){}

		public PlayerAction(PlayerBase player)
		{
		    m_player = player;
		    m_frameIndex = -1;
		}

		/// <summary>
		/// Reading the next link here means deserializing the first action rebuilds the whole
		/// following chain.
		/// </summary>
		protected PlayerAction(SerializationInfo info, StreamingContext context)
		{
		    m_player = (PlayerBase)context.Context;
		    m_frameIndex = info.GetInt32("frameIndex");
		    m_nextAction = (PlayerAction)info.GetValue("nextAction", typeof(PlayerAction));
		}

		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
		    info.AddValue("frameIndex", m_frameIndex);
		    info.AddValue("nextAction", m_nextAction);
		}

        /// <summary>
        /// Writes the frame index, then the next action; Deserialize must read in this same order,
        /// and subclasses append their fields after calling the base.
        /// </summary>
        public virtual void Serialize(DataSerializer s)
        {
            s.WriteInt32(m_frameIndex);
            s.WriteObject(m_nextAction);
        }

        public virtual void Deserialize(DataSerializer s)
        {
            m_player = s.player;
            m_frameIndex = s.ReadInt32();
            m_nextAction = (PlayerAction)s.ReadObject();
        }

        public virtual void AfterDeserialize(DataSerializer s)
        {
        }

		public virtual void PreApplyAction(GameState gameState)
		{
		}
	}

	[Serializable]
	public class PlayerActionGroup : PlayerAction
	{
		[NonSerialized]
		public PlayerAction m_firstAction;
		[NonSerialized]
		public PlayerAction m_lastAction;
		[NonSerialized]
		public PlayerActionGroup m_currentGroup;

		public PlayerActionGroup(){}

		public PlayerActionGroup(PlayerBase player) : base(player)
		{}

		protected PlayerActionGroup(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		    m_firstAction = (PlayerAction)info.GetValue("firstAction", typeof(PlayerAction));
		    m_lastAction = (PlayerAction)info.GetValue("lastAction", typeof(PlayerAction));
		}

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            
            info.AddValue("firstAction", m_firstAction);
            info.AddValue("lastAction", m_lastAction);
        }

        public override void Serialize(DataSerializer s)
        {
            base.Serialize(s);
            s.WriteObject(m_firstAction);
            s.WriteObject(m_lastAction);
        }

        public override void Deserialize(DataSerializer s)
        {
            base.Deserialize(s);
            m_firstAction = (PlayerAction)s.ReadObject();
            m_lastAction = (PlayerAction)s.ReadObject();
        }

        public override void AfterDeserialize(DataSerializer s)
        {
            base.AfterDeserialize(s);
        }

		/// <summary>
		/// Inserts into the innermost open group, keeping frame order: an action whose frame is not
		/// below the last one is appended, one below the first is prepended, and anything else is
		/// placed by walking the list.
		/// </summary>
		public void AddAction(PlayerAction action)
		{
		    if(m_currentGroup != null)
		    {
		        m_currentGroup.AddAction(action);
		    }
		    else
		    {
		        if(m_lastAction != null)
		        {
		            if(m_lastAction.m_frameIndex > action.m_frameIndex)
		            {
		                if(m_firstAction.m_frameIndex > action.m_frameIndex)
		                {
		                    action.m_nextAction = m_firstAction;
		                    m_firstAction = action;
		                }
		                else
		                {
		                    PlayerAction firstAction = m_firstAction;
		                    // Reached only when the tail's frame is greater, so the walk always
		                    // stops before null. Equal frames go after existing ones: with frames
		                    // 2,5,5,8, adding 5 stops at the second 5 and inserts before 8.
		                    while(firstAction.m_nextAction.m_frameIndex <= action.m_frameIndex)
		                    {
		                        firstAction = firstAction.m_nextAction;
		                    }
		                    action.m_nextAction = firstAction.m_nextAction;
		                    firstAction.m_nextAction = action;
		                }
		            }
		            else
		            {
		                m_lastAction.m_nextAction = action;
		                m_lastAction = action;
		            }
		        }
		        else
		        {
		            m_firstAction = action;
		            m_lastAction = action;
		        }
		    }
		}

		/// <summary>
		/// The new group takes the given frame, is added to the innermost open group, and becomes
		/// the open group at that level.
		/// </summary>
		public void BeginGroup(int frameIndex)
		{
		    if(m_currentGroup != null)
		    {
		        m_currentGroup.BeginGroup(frameIndex);
		    }
		    else
		    {
		        PlayerActionGroup newGroup = new PlayerActionGroup(m_player);
		        newGroup.m_frameIndex = frameIndex;
		        AddAction(newGroup);
		        m_currentGroup = newGroup;
		    }
		}

		/// <summary>
		/// Closes only the innermost open group, so it must be called while a group is open, once
		/// for each BeginGroup.
		/// </summary>
		public void EndGroup()
		{
		    if(m_currentGroup.m_currentGroup != null)
		    {
		        m_currentGroup.EndGroup();
		    }
		    else
		    {
		        m_currentGroup = null;
		    }
		}

		/// <summary>
		/// Does not stop at the first failure: every child's CheckAction runs, and any single
		/// failure makes the whole group fail.
		/// </summary>
		public override bool CheckAction(GameState gameState)
		{
		    bool success = true;
		    for(PlayerAction action = m_firstAction; action != null; action = action.m_nextAction)
		    {
		        if(!action.CheckAction(gameState))
		        {
		            success = false;
		        }
		    }
		    return success;
		}

		public override void PreApplyAction(GameState gameState)
		{
		    for(PlayerAction action = m_firstAction; action != null; action = action.m_nextAction)
		    {
		        action.PreApplyAction(gameState);
		    }
		}

		/// <summary>
		/// Each link is cleared before its action is applied, so applying consumes the child list
		/// from the actions' side.
		/// </summary>
		public override void ApplyAction(GameState gameState)
		{
		    PlayerAction action = m_firstAction;
		    while(action != null)
		    {
		        PlayerAction next = action.m_nextAction;
		        action.m_nextAction = null;
		        action.ApplyAction(gameState);
		        action = next;
		    }
		}
	}

	/// <summary>
	/// The per-player root group that ActionManager feeds and drains.
	/// </summary>
	public class PlayerActionQueue : PlayerActionGroup
	{
		public PlayerActionQueue(PlayerBase player) : base(player)
		{}

		public void Reset()
		{
		    m_firstAction = null;
		    m_lastAction = null;
		    m_currentGroup = null;
		}

		public bool CheckFrame(int frame)
		{
		    for(PlayerAction action = m_firstAction; action != null; action = action.m_nextAction)
		    {
		        if(action.m_frameIndex == frame) return true;
		    }
		    return false;
		}

		/// <summary>
		/// Moves every action stamped with the frame onto the end of the caller's first/last chain,
		/// keeping order. Calling it on each player's queue with the same refs builds one combined
		/// chain. For example, queue frames 3,3,4 popped at 3 leaves 4 in the queue.
		/// </summary>
		public void PopFrame(int frame, ref PlayerAction first, ref PlayerAction last)
		{
		    PlayerAction prev = null;
		    for(PlayerAction action = m_firstAction; action != null;)
		    {
		        PlayerAction next = action.m_nextAction;
		        if(action.m_frameIndex == frame)
		        {
		            if(last != null)
		            {
		                last.m_nextAction = action;
		            }
		            else
		            {
		                first = action;
		            }
		            last = action;
		            action.m_nextAction = null;

		            if(prev != null)
		            {
		                prev.m_nextAction = next;
		            }
		            else
		            {
		                m_firstAction = next;
		            }
		        }
		        else
		        {
		            prev = action;
		        }
		        action = next;
		    }
		    // prev is the last node kept, so it becomes the new tail; it is null when every action
		    // was removed.
		    m_lastAction = prev;
		}
	}

    // ========================================================================

	private int m_bufferedActionFrames;
	private GameState m_gameState;

	private int m_outputFrame;
	private int m_inputFrame;
	private int m_localLockFrame;

	private object m_frameLock;

	private void Awake()
	{
	    // Multiplayer buffers four frames of input ahead of applying; single player buffers one.
	    m_bufferedActionFrames = SessionData.m_multiPlayer ? 4 : 1;

	    m_frameLock = new object();

	    m_gameState = GetComponent<GameState>();

	    // With four buffered frames, the ApplyFrame calls at -4 to -1 only advance the counter, so
	    // actions stamped at input frame 0 are applied on the fifth call.
	    m_outputFrame = -m_bufferedActionFrames;
	    m_inputFrame = 0;
	    m_localLockFrame = 0;
	}

    public void Reset()
    {
        // Retries the timed TryEnter until the lock is taken; the body never runs without it.
        while(!System.Threading.Monitor.TryEnter(m_frameLock, GameState.SYNCHRONIZE_TIMEOUT))
        {
        }
        try
        {
            m_outputFrame = -m_bufferedActionFrames;
            m_inputFrame = 0;
            m_localLockFrame = 0;
        }
        finally
        {
            System.Threading.Monitor.Exit(m_frameLock);
        }
    }

	public void AddAction(PlayerAction action)
	{
	    while(!System.Threading.Monitor.TryEnter(m_frameLock, GameState.SYNCHRONIZE_TIMEOUT))
	    {
	    }
	    try
	    {
	        // Actions built without a frame are stamped with the frame currently being input.
	        if(action.m_frameIndex == -1)
	        {
	            action.m_frameIndex = m_inputFrame;
	        }
	        action.m_player.actionQueue.AddAction(action);
	        // Wakes an UpdateFrame waiting in Monitor.Wait so it rechecks the players at once.
	        System.Threading.Monitor.Pulse(m_frameLock);
	    }
	    finally
	    {
	        System.Threading.Monitor.Exit(m_frameLock);
	    }
	}

	public void BeginGroup(PlayerBase player)
	{
	    while(!System.Threading.Monitor.TryEnter(m_frameLock, GameState.SYNCHRONIZE_TIMEOUT))
	    {
	    }
	    try
	    {
	        // The group is stamped with the current input frame, like an unstamped action.
	        player.actionQueue.BeginGroup(m_inputFrame);
	    }
	    finally
	    {
	        System.Threading.Monitor.Exit(m_frameLock);
	    }
	}

	public void EndGroup(PlayerBase player)
	{
	    while(!System.Threading.Monitor.TryEnter(m_frameLock, GameState.SYNCHRONIZE_TIMEOUT))
	    {
	    }
	    try
	    {
	        player.actionQueue.EndGroup();
	        System.Threading.Monitor.Pulse(m_frameLock);
	    }
	    finally
	    {
	        System.Threading.Monitor.Exit(m_frameLock);
	    }
	}

	public void SetLocalLock()
	{
	    // GetLocalLock stays true until output has passed the frame after the one being input now.
	    m_localLockFrame = m_inputFrame + 1;
	}

	public bool GetLocalLock()
	{
	    return m_outputFrame <= m_localLockFrame;
	}

	// Returns false when waiting for input, always returns true when blocking
	public bool UpdateFrame(bool block)
	{
	    while(!System.Threading.Monitor.TryEnter(m_frameLock, GameState.SYNCHRONIZE_TIMEOUT))
	    {
	    }
	    try
	    {
	        // Repeats while any player's CanChangeFrame returns false. Blocking waits up to 1 ms
	        // per round, releasing the lock so input can arrive; non-blocking returns false with
	        // m_inputFrame unchanged.
	        while(true)
	        {
	            bool canChange = false;

	            for(int i = 0; i < m_gameState.m_players.Length; i++)
	            {
	                if(m_gameState.m_players[i].CanChangeFrame(m_inputFrame, m_outputFrame) == false)
	                {
	                    canChange = true;
	                }
	            }

	            if(!canChange)
	            {
	                break;
	            }
	            else if(block)
	            {
	                System.Threading.Monitor.Wait(m_frameLock, 1);
	                m_gameState.m_updateCounter = 0; // Don't interpolate frame delay
	            }
	            else
	            {
	                return false;
	            }
	        }

	        // Reached only after every player allowed the change; players are told before
	        // m_inputFrame increments.
	        for(int i = 0; i < m_gameState.m_players.Length; i++)
	        {
	            m_gameState.m_players[i].FrameFinished(m_inputFrame, m_outputFrame);
	        }

	        m_inputFrame++;

	        return true;
	    }
	    finally
	    {
	        System.Threading.Monitor.Exit(m_frameLock);
	    }
	}

	public void ApplyFrame()
	{
	    PlayerAction firstAction = null;
	    PlayerAction lastAction = null;

	    // Gather from players
	    while(!System.Threading.Monitor.TryEnter(m_frameLock, GameState.SYNCHRONIZE_TIMEOUT))
	    {
	    }
	    try
	    {
	        if(m_outputFrame >= 0) // Needed for action buffering
	        {
	            for(int i = 0; i < m_gameState.m_players.Length; i++)
	            {
	                // Kicked players are skipped, so their queued actions stay in their queues.
	                if(m_gameState.m_players[i].m_kicked) continue;
	                PlayerActionQueue actionQueue = m_gameState.m_players[i].actionQueue;
	                actionQueue.PopFrame(m_outputFrame, ref firstAction, ref lastAction);
	            }
	        }

	        // Advances even while negative, which is how the buffered lead is used up.
	        m_outputFrame++;
	    }
	    finally
	    {
	        System.Threading.Monitor.Exit(m_frameLock);
	    }

	    // Apply
	    PlayerAction action = firstAction;
	    while(action != null)
	    {
	        PlayerAction next = action.m_nextAction;
	        action.m_nextAction = null;

	        // An action that fails its check is skipped with a warning; otherwise PreApplyAction
	        // always runs before ApplyAction.
	        if(action.CheckAction(m_gameState))
	        {
	            action.PreApplyAction(m_gameState);
	            action.ApplyAction(m_gameState);
	        }
	        else
	        {
	            AllaNia.Warn(LogLevel.Core, "Conflicting action (" + action.GetType().Name + ") ignored for player: " + action.m_player.m_playerData.m_name);
	        }

	        action = next;
	    }
	}
}
