/*
 * Runs path searches and edits of a segment graph on background worker threads, one per layer.
 * Callers build Action objects and queue them through AddAction, and each Layer's thread takes
 * them in FIFO order and calls Execute, so edits and searches on the same layer never overlap.
 * Segments link to each other through connectedFrom and connectedTo arrays. PathFindAction
 * searches backward from the end segments through connectedFrom, using a bucketed priority queue
 * held by the layer, and resets every scratch field before it finishes. Each Action flags itself
 * ready and pulses its monitor at the end of Execute, and WaitUntilReady blocks on that.
 */
using System;
using System.Threading;
using UnityEngine;
using Ionic.Zlib;

public class PathManager : MonoBehaviour
{
	/// <summary>
	/// Graph node used by the search. The serialized part is its type bits, length, quality, cost,
	/// links and group. The NonSerialized fields are scratch state owned by a running
	/// PathFindAction, and all of them are reset before that search ends.
	/// </summary>
	[Serializable]
	public class Segment : IDataContainer
	{
		/// <summary>
		/// A search enters this segment only when every bit of the search's required mask is set
		/// here.
		/// </summary>
		internal uint m_typeMask;
		internal uint m_length;
		internal uint m_quality;
		internal uint m_cost;
		/// <summary>
		/// Predecessors. The search walks these arrays, so it moves from the end back toward the
		/// start.
		/// </summary>
		internal Segment[] m_connectedFrom;
		internal Segment[] m_connectedTo;
		/// <summary>
		/// A search adds its group penalty whenever two consecutive segments have different group
		/// objects, compared by reference.
		/// </summary>
		internal IDataContainer m_groupObject;

		[NonSerialized]
		internal Segment m_tempBufferNext;
		[NonSerialized]
		internal Segment m_tempPathNext;
		[NonSerialized]
		internal uint m_tempLength;
		[NonSerialized]
		internal uint m_tempRefValue;
		[NonSerialized]
		internal bool m_start;
		[NonSerialized]
		internal bool m_end;
		[NonSerialized]
		internal int m_startOffset;
		[NonSerialized]
		internal int m_endOffset;

		public Segment()
		{
		}
		
		public Segment(uint typeMask, uint length, uint quality, uint cost, Segment[] connectedFrom, Segment[] connectedTo, IDataContainer groupObject)
		{
			m_typeMask = typeMask;
			m_length = length;
			m_quality = quality;
			m_cost = cost;
			m_connectedFrom = connectedFrom;
			m_connectedTo = connectedTo;
			m_groupObject = groupObject;
		}
		
		public uint TypeMask
		{
			get
			{
				return m_typeMask;
			}
		}

		public virtual void Serialize(DataSerializer s)
		{
			s.WriteUInt32(m_typeMask);
			s.WriteUInt32(m_length);
			s.WriteUInt32(m_quality);
			s.WriteUInt32(m_cost);
			s.WriteObjectArray(m_connectedFrom);
			s.WriteObjectArray(m_connectedTo);
			s.WriteObject(m_groupObject);
		}

		public virtual void Deserialize(DataSerializer s)
		{
			m_typeMask = s.ReadUInt32();
			m_length = s.ReadUInt32();
			m_quality = s.ReadUInt32();
			m_cost = s.ReadUInt32();
			m_connectedFrom = s.ReadObjectArray<Segment>();
			m_connectedTo = s.ReadObjectArray<Segment>();
			m_groupObject = s.ReadObject();
		}
		
		public virtual void AfterDeserialize(DataSerializer s)
		{
		}


		/// <summary>
		/// Counterpart of GetConnectionLengthFrom for connectedTo indexes; the base adds no length.
		/// </summary>
		public virtual uint GetConnectionLengthTo(int index)
		{
			return 0;
		}
		
		/// <summary>
		/// The search adds this to the predecessor's length for the link at connectedFrom[index];
		/// the base returns 0.
		/// </summary>
		public virtual uint GetConnectionLengthFrom(int index)
		{
			return 0;
		}
		
		/// <summary>
		/// Makes links two-way. It appends this segment to the connectedTo of every predecessor and
		/// to the connectedFrom of every successor, copying each array into one a slot longer. Null
		/// entries are skipped, and there is no duplicate check, so calling it twice appends this
		/// segment twice.
		/// </summary>
		public virtual void AddConnections()
		{
			if (m_connectedFrom != null)
			{
				for (int i = 0; i < m_connectedFrom.Length; i++)
				{
					Segment s = m_connectedFrom[i];
					if (s == null)
						continue;
					if (s.m_connectedTo != null)
					{
						Segment[] connected = new Segment[s.m_connectedTo.Length + 1];
						for (int j = 0; j < s.m_connectedTo.Length; j++)
							connected[j] = s.m_connectedTo[j];
						s.m_connectedTo = connected;
					}
					else
						s.m_connectedTo = new Segment[1];
					s.m_connectedTo[s.m_connectedTo.Length - 1] = this;
				}
			}
			if (m_connectedTo != null)
			{
				for (int i = 0; i < m_connectedTo.Length; i++)
				{
					Segment s = m_connectedTo[i];
					if (s == null)
						continue;
					if (s.m_connectedFrom != null)
					{
						Segment[] connected = new Segment[s.m_connectedFrom.Length + 1];
						for (int j = 0; j < s.m_connectedFrom.Length; j++)
							connected[j] = s.m_connectedFrom[j];
						s.m_connectedFrom = connected;
					}
					else
						s.m_connectedFrom = new Segment[1];
					s.m_connectedFrom[s.m_connectedFrom.Length - 1] = this;
				}
			}
		}

		/// <summary>
		/// Undoes AddConnections. Each neighbour's reverse array is rebuilt without this segment,
		/// or set to null when it held a single entry. It reads that array's Length without a null
		/// check, so each neighbour is expected to hold this segment there already.
		/// </summary>
		public virtual void RemoveConnections()
		{
			if (m_connectedFrom != null)
			{
				for (int i = 0; i < m_connectedFrom.Length; i++)
				{
					Segment s = m_connectedFrom[i];
					if (s == null)
						continue;
					if (s.m_connectedTo.Length > 1)
					{
						Segment[] connected = new Segment[s.m_connectedTo.Length - 1];
						int index = 0;
						for (int j = 0; j < s.m_connectedTo.Length; j++)
							if (s.m_connectedTo[j] != this)
								connected[index++] = s.m_connectedTo[j];
						s.m_connectedTo = connected;
					}
					else
						s.m_connectedTo = null;
				}
			}
			if (m_connectedTo != null)
			{
				for (int i = 0; i < m_connectedTo.Length; i++)
				{
					Segment s = m_connectedTo[i];
					if (s == null)
						continue;
					if (s.m_connectedFrom.Length > 1)
					{
						Segment[] connected = new Segment[s.m_connectedFrom.Length - 1];
						int index = 0;
						for (int j = 0; j < s.m_connectedFrom.Length; j++)
							if (s.m_connectedFrom[j] != this)
								connected[index++] = s.m_connectedFrom[j];
						s.m_connectedFrom = connected;
					}
					else
						s.m_connectedFrom = null;
				}
			}
		}
		
	}

	/// <summary>
	/// Unit of work for a layer thread. m_next links queued actions, and m_ready turns true once
	/// Execute has run; m_ready is the only state serialized here.
	/// </summary>
	[Serializable]
	public class Action : IDataContainer
	{
		[NonSerialized]
		internal Action m_next;
		private bool m_ready;

		public Action()
		{
		}

		public virtual void Serialize(DataSerializer s)
		{
			s.WriteBool(m_ready);
		}

		public virtual void Deserialize(DataSerializer s)
		{
			m_ready = s.ReadBool();
		}
		
		public virtual void AfterDeserialize(DataSerializer s)
		{
		}
		
		public bool IsReady()
		{
			return m_ready;
		}

		/// <summary>
		/// Returns at once if the action is already ready. Otherwise it holds the monitor and waits
		/// in 1 ms slices, rechecking the flag, until Execute sets it and pulses.
		/// </summary>
		public void WaitUntilReady()
		{
			if (m_ready)
				return;
			// Spins on TryEnter with the game's timeout until the lock is taken.
			while (!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT))
				;
			try
			{
				while (!m_ready)
					Monitor.Wait(this, 1);
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// The base only marks the action done. Subclasses call it from a finally block, so waiters
		/// are released even when their own work throws.
		/// </summary>
		internal virtual void Execute(Layer layer)
		{
			while (!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT))
				;
			try
			{
				m_ready = true;
				Monitor.Pulse(this);
			}
			finally
			{
				Monitor.Exit(this);
			}
		}
	}

	/// <summary>
	/// Links the given segments into the graph on the layer thread, so the edit cannot interleave
	/// with a search on the same layer.
	/// </summary>
	public class AddSegmentAction : Action
	{
		private Segment[] m_segments;
		
		public AddSegmentAction(Segment segment)
		{
			m_segments = new Segment[1];
			m_segments[0] = segment;
		}

		public AddSegmentAction(Segment[] segments)
		{
			m_segments = segments;
		}

		internal override void Execute(Layer layer)
		{
			try
			{
				for (int i = 0; i < m_segments.Length; i++)
				{
					Segment segment = m_segments[i];
					segment.AddConnections();
				}
				// Drops the references once the segments are linked.
				m_segments = null;
			}
			finally
			{
				base.Execute(layer);
			}
		}
	}

	/// <summary>
	/// Unlinks the given segments on the layer thread, with the same ordering guarantee as
	/// AddSegmentAction.
	/// </summary>
	public class RemoveSegmentAction : Action
	{
		private Segment[] m_segments;

		public RemoveSegmentAction(Segment segment)
		{
			m_segments = new Segment[1];
			m_segments[0] = segment;
		}

		public RemoveSegmentAction(Segment[] segments)
		{
			m_segments = segments;
		}

		internal override void Execute(Layer layer)
		{
			try
			{
				for (int i = 0; i < m_segments.Length; i++)
				{
					Segment segment = m_segments[i];
					segment.RemoveConnections();
				}
				m_segments = null;
			}
			finally
			{
				base.Execute(layer);
			}
		}
	}

	/// <summary>
	/// Replaces length, quality and cost on the layer thread, so a search on that layer sees either
	/// all old or all new values.
	/// </summary>
	public class UpdateSegmentAction : Action
	{
		private Segment m_segment;
		private uint m_length;
		private uint m_quality;
		private uint m_cost;
		
		public UpdateSegmentAction(Segment segment, uint length, uint quality, uint cost)
		{
			m_segment = segment;
			m_length = length;
			m_quality = quality;
			m_cost = cost;
		}
		
		internal override void Execute(Layer layer)
		{
			try
			{
				m_segment.m_length = m_length;
				m_segment.m_quality = m_quality;
				m_segment.m_cost = m_cost;
			}
			finally
			{
				base.Execute(layer);
			}
		}
	}

	/// <summary>
	/// Finds a path from one of the start segments to one of the end segments. Only m_result (start
	/// first, end last) and m_length survive serialization. Execute consumes the inputs and sets
	/// them to null.
	/// </summary>
	[Serializable]
	public class PathFindAction : Action
	{
		/// <summary>
		/// A segment plus the offset along it where the path begins or ends.
		/// </summary>
		public struct SegmentItem
		{
			internal Segment m_segment;
			internal int m_offset;
		}

		[NonSerialized]
		private SegmentItem[] m_startSegments;
		[NonSerialized]
		private SegmentItem[] m_endSegments;
		[NonSerialized]
		private uint m_requiredMask;
		[NonSerialized]
		private uint m_groupPenalty;
		[NonSerialized]
		private uint m_qualityPenalty;
		[NonSerialized]
		private uint m_costPenalty;
		[NonSerialized]
		private UInt64 m_randomSeed;
		public Segment[] m_result;
		public uint m_length;
		
		public PathFindAction()
		{
		}

		public PathFindAction(uint requiredMask, uint groupPenalty, uint qualityPenalty, uint costPenalty, SegmentItem[] starts, SegmentItem[] ends, UInt64 seed)
		{
			m_startSegments = starts;
			m_endSegments = ends;
			m_requiredMask = requiredMask;
			m_groupPenalty = groupPenalty;
			m_qualityPenalty = qualityPenalty;
			m_costPenalty = costPenalty;
			m_randomSeed = seed;
		}

		public PathFindAction(uint requiredMask, uint groupPenalty, uint qualityPenalty, uint costPenalty, Segment start, int startOffset, Segment end, int endOffset, UInt64 seed)
		{
			m_startSegments = new SegmentItem[1];
			m_startSegments[0].m_segment = start;
			m_startSegments[0].m_offset = startOffset;
			m_endSegments = new SegmentItem[1];
			m_endSegments[0].m_segment = end;
			m_endSegments[0].m_offset = endOffset;
			m_requiredMask = requiredMask;
			m_groupPenalty = groupPenalty;
			m_qualityPenalty = qualityPenalty;
			m_costPenalty = costPenalty;
			m_randomSeed = seed;
		}

		/// <summary>
		/// Takes up to two start pairs and two end pairs. Null segments are dropped and each array
		/// is sized to the remaining count. Either array can end up empty, in which case Execute
		/// finds nothing and m_result stays null.
		/// </summary>
		public PathFindAction(uint requiredMask, uint groupPenalty, uint qualityPenalty, uint costPenalty, Segment start1, int startOffset1, Segment end1, int endOffset1, Segment start2, int startOffset2, Segment end2, int endOffset2, UInt64 seed)
		{
			int count = 0;
			if (start1 != null)
				count++;
			if (start2 != null)
				count++;
			m_startSegments = new SegmentItem[count];
			count = 0;
			if (start1 != null)
			{
				m_startSegments[count].m_segment = start1;
				m_startSegments[count++].m_offset = startOffset1;
			}
			if (start2 != null)
			{
				m_startSegments[count].m_segment = start2;
				m_startSegments[count++].m_offset = startOffset2;
			}
			count = 0;
			if (end1 != null)
				count++;
			if (end2 != null)
				count++;
			m_endSegments = new SegmentItem[count];
			count = 0;
			if (end1 != null)
			{
				m_endSegments[count].m_segment = end1;
				m_endSegments[count++].m_offset = endOffset1;
			}
			if (end2 != null)
			{
				m_endSegments[count].m_segment = end2;
				m_endSegments[count++].m_offset = endOffset2;
			}
			m_requiredMask = requiredMask;
			m_groupPenalty = groupPenalty;
			m_qualityPenalty = qualityPenalty;
			m_costPenalty = costPenalty;
			m_randomSeed = seed;
		}

		public override void Serialize(DataSerializer s)
		{
			base.Serialize(s);

			s.WriteObjectArray(m_result);
			s.WriteUInt32(m_length);
		}

		public override void Deserialize(DataSerializer s)
		{
			base.Deserialize(s);

			m_result = s.ReadObjectArray<Segment>();
			m_length = s.ReadUInt32();
		}

		public override void AfterDeserialize(DataSerializer s)
		{
			base.AfterDeserialize(s);
		}

		internal override void Execute(Layer layer)
		{
			try
			{
				// The layer owns this 1024-bucket array and reuses it for every search. It must be
				// all null on entry, which the cleanup below restores.
				Segment[] bufferArray = layer.m_priorityBuffer;
				int bufferSize = 0;
				int bufferIndex = 0;
				// Starts are flagged first so the end loop can spot a segment that is both start
				// and end.
				for (int i = 0; i < m_startSegments.Length; i++)
				{
					Segment s = m_startSegments[i].m_segment;
					if (s != null)
					{
						s.m_start = true;
						s.m_startOffset = m_startSegments[i].m_offset;
					}
				}
				for (int i = 0; i < m_endSegments.Length; i++)
				{
					Segment s = m_endSegments[i].m_segment;
					if (s != null)
					{
						s.m_end = true;
						s.m_endOffset = m_endSegments[i].m_offset;
						// A segment that is both start and end, with start offset 100 and end
						// offset 400, seeds length 300. Otherwise the seed is the distance from
						// the segment's beginning to the end offset.
						if (s.m_start && s.m_startOffset <= s.m_endOffset)
							s.m_tempLength = (uint)Mathf.Max(0, s.m_endOffset - s.m_startOffset);
						else
							s.m_tempLength = (uint)m_endSegments[i].m_offset;
						// Scales by (1024 + quality*qualityPenalty + cost*costPenalty)/1024. For
						// example, length 1000 with quality 2 and penalty 100 gives 1000*1224>>10
						// = 1195, which lands in bucket 0.
						s.m_tempRefValue = (uint)((ulong)s.m_tempLength * (1024U + s.m_quality * m_qualityPenalty + s.m_cost * m_costPenalty) >> 10);
						s.m_tempPathNext = s;
						int priority = Mathf.Clamp((int)(s.m_tempRefValue >> 15), 0, 1023);
						s.m_tempBufferNext = bufferArray[priority];
						bufferArray[priority] = s;
						bufferSize++;
					}
				}
				Segment bestSegment = null;
				Segment discarded = null;
				while (bufferSize != 0)
				{
					// Buckets below bufferIndex are never revisited, because new entries are
					// clamped up to it.
					for (; bufferArray[bufferIndex] == null; bufferIndex++)
						;
					Segment s = bufferArray[bufferIndex];
					bufferArray[bufferIndex] = s.m_tempBufferNext;
					// Start and end segments are reset by the final loops, so only the others go
					// on the discard chain for cleanup.
					if (s.m_start || s.m_end)
						s.m_tempBufferNext = null;
					else
					{
						s.m_tempBufferNext = discarded;
						discarded = s;
					}
					bufferSize--;
					// The first start segment popped ends the search. A segment that is both start
					// and end is accepted as its own seed only when its start offset does not pass
					// its end offset; otherwise it must be reached again around a loop.
					if (s.m_start && (!s.m_end || s.m_tempPathNext != s || s.m_startOffset <= s.m_endOffset))
					{
						bestSegment = s;
						break;
					}
					if (s.m_connectedFrom != null)
					{
						for (int i = 0; i < s.m_connectedFrom.Length; i++)
						{
							Segment s2 = s.m_connectedFrom[i];
							if (s2 == null || (s2.m_typeMask & m_requiredMask) != m_requiredMask)
								continue;
							// Skips segments that already have a path, except a start segment
							// still holding its end-seed self-pointer, which may be reached
							// through the graph.
							if (s2.m_tempPathNext != null && (!s2.m_start || s2.m_tempPathNext != s2))
								continue;
							if (s2.m_tempBufferNext != null)
								continue;
							uint length;
							// On a start segment only the part after the start offset counts; the
							// clamp keeps the value at zero when the offset is past the length.
							if (s2.m_start)
								length = (uint)Mathf.Max(0, (int)s2.m_length - s2.m_startOffset);
							else
								length = s2.m_length;
							length += s.GetConnectionLengthFrom(i);
							s2.m_tempLength = s.m_tempLength + length;
							// Each step costs at least 32768 before weighting, about one bucket.
							// For example, length 1000 with no penalties gives 33768*1024>>10 =
							// 33768.
							uint level = (uint)((ulong)(length + 32768) * (1024U + s2.m_quality * m_qualityPenalty + s2.m_cost * m_costPenalty) >> 10);
							if (s2.m_groupObject != s.m_groupObject)
								level += m_groupPenalty;
							// Adds three quarters of level plus a FixedMath.Random draw taken with
							// level >> 1 as its range, so routes of equal cost vary with the seed.
							s2.m_tempRefValue = s.m_tempRefValue + level - (level >> 2) + (uint)FixedMath.Random(ref m_randomSeed, level >> 1);
							s2.m_tempPathNext = s;
							// Clamping to bufferIndex keeps the entry reachable by the forward
							// scan.
							int priority = Mathf.Clamp((int)(s2.m_tempRefValue >> 15), bufferIndex, 1023);
							s2.m_tempBufferNext = bufferArray[priority];
							bufferArray[priority] = s2;
							bufferSize++;
						}
					}
				}
				// Works in two passes: it first counts the chain from the found start through
				// tempPathNext to an end, then copies it.
				if (bestSegment != null)
				{
					int count = 1;
					Segment s = bestSegment;
					// A start that is also an end but was reached through other segments takes one
					// step first, since the loop below would otherwise stop on it at once.
					if (s.m_end && s.m_tempPathNext != s)
					{
						count++;
						s = s.m_tempPathNext;
					}
					if (s == null)
					{
						AllaNia.Error(LogLevel.Core, "PathFindAction.Execute failed (s == null)");
						count = 0;
					}
					while (!s.m_end)
					{
						// Caps the walk at 2^20 steps in case the chain loops.
						if (++count == 1 << 20)
						{
							AllaNia.Error(LogLevel.Core, "PathFindAction.Execute failed (count == 1048576)");
							break;
						}
						s = s.m_tempPathNext;
						if (s == null)
						{
							AllaNia.Error(LogLevel.Core, "PathFindAction.Execute failed (s == null)");
							count = 0;
							break;
						}
					}
					if (count != 0 && count < (1 << 20))
					{
						m_result = new Segment[count];
						count = 0;
						s = bestSegment;
						if (s.m_end && s.m_tempPathNext != s)
						{
							m_result[count++] = s;
							s = s.m_tempPathNext;
						}
						for (; !s.m_end; s = s.m_tempPathNext)
							m_result[count++] = s;
						m_result[count++] = s;
						// Total length from the start offset to the end offset, including
						// connection lengths.
						m_length = bestSegment.m_tempLength;
					}
				}
				// Drains whatever is still queued and resets it, leaving the shared buffer empty
				// for the next search.
				for (; bufferSize != 0; bufferSize--)
				{
					for (; bufferArray[bufferIndex] == null; bufferIndex++)
						;
					Segment s = bufferArray[bufferIndex];
					bufferArray[bufferIndex] = s.m_tempBufferNext;
					s.m_tempBufferNext = null;
					s.m_tempPathNext = null;
				}
				while (discarded != null)
				{
					Segment s = discarded;
					discarded = s.m_tempBufferNext;
					s.m_tempBufferNext = null;
					s.m_tempPathNext = null;
				}
				// Clears the flags and links on the input segments themselves, which were kept off
				// the discard chain.
				for (int i = 0; i < m_startSegments.Length; i++)
				{
					Segment s = m_startSegments[i].m_segment;
					if (s != null)
					{
						s.m_start = false;
						s.m_tempBufferNext = null;
						s.m_tempPathNext = null;
					}
				}
				for (int i = 0; i < m_endSegments.Length; i++)
				{
					Segment s = m_endSegments[i].m_segment;
					if (s != null)
					{
						s.m_end = false;
						s.m_tempBufferNext = null;
						s.m_tempPathNext = null;
					}
				}
				m_startSegments = null;
				m_endSegments = null;
			}
			finally
			{
				base.Execute(layer);
			}
		}
	}
	
	/// <summary>
	/// Worker with its own thread, a FIFO queue of actions linked through m_next, and a priority
	/// buffer. m_queueLock guards the queue and m_destroyed.
	/// </summary>
	internal class Layer
	{
		private Threading.ActionThread m_thread;
		private Action m_queueFirst;
		private Action m_queueLast;
		private object m_queueLock;
		private bool m_destroyed;

		internal Segment[] m_priorityBuffer;
		
		internal Layer()
		{
			m_queueLock = new object();
			m_priorityBuffer = new Segment[1024];
			m_thread = ThreadHelper.CreateThread(ThreadFunction);
			if (!m_thread.IsAlive)
				AllaNia.Error(LogLevel.Core, "PathManager thread failed to start!");
		}
		
		/// <summary>
		/// Appends at the tail and pulses the worker; it can be called from any thread.
		/// </summary>
		internal void AddAction(Action action)
		{
			while (!Monitor.TryEnter(m_queueLock, GameState.SYNCHRONIZE_TIMEOUT))
				;
			try
			{
				if (m_queueLast != null)
					m_queueLast.m_next = action;
				else
					m_queueFirst = action;
				m_queueLast = action;
				Monitor.Pulse(m_queueLock);
			}
			finally
			{
				Monitor.Exit(m_queueLock);
			}
		}

		/// <summary>
		/// Flags the thread to stop and wakes it, and actions still queued are then not run. Later
		/// calls do nothing because m_thread has been cleared.
		/// </summary>
		internal void OnDestroy()
		{
			while (!Monitor.TryEnter(m_queueLock, GameState.SYNCHRONIZE_TIMEOUT))
				;
			try
			{
				if (m_thread != null)
				{
					m_destroyed = true;
					m_thread = null;
					Monitor.Pulse(m_queueLock);
				}
			}
			finally
			{
				Monitor.Exit(m_queueLock);
			}
		}

		/// <summary>
		/// Waits in 1 ms slices for work, then dequeues one action under the lock. It executes the
		/// action outside the lock, so AddAction callers are not blocked during a long search.
		/// Exceptions are logged and the loop continues, unless the layer was destroyed in the
		/// meantime.
		/// </summary>
		private void ThreadFunction()
		{
			while (true)
			{
				Action action;
				while (!Monitor.TryEnter(m_queueLock, GameState.SYNCHRONIZE_TIMEOUT))
					;
				try
				{
					while (m_queueFirst == null && !m_destroyed)
						Monitor.Wait(m_queueLock, 1);
					if (m_destroyed)
						break;
					action = m_queueFirst;
					m_queueFirst = m_queueFirst.m_next;
					if (m_queueFirst == null)
						m_queueLast = null;
					action.m_next = null;
				}
				finally
				{
					Monitor.Exit(m_queueLock);
				}

				try
				{
					action.Execute(this);
				}
				catch (Exception e)
				{
					if (m_destroyed)
						break;
					AllaNia.Error(LogLevel.Core, e.Message + "\n" + e.StackTrace);
				}
			}
		}
	}
	
	/// <summary>
	/// Created in Awake with m_layerCount entries and set to null after shutdown, which turns
	/// AddAction into a no-op.
	/// </summary>
	[NonSerialized]
	private Layer[] m_layers;
	public int m_layerCount = 1;
	
	private void Awake()
	{
		m_layers = new Layer[m_layerCount];
		for (int i = 0; i < m_layerCount; i++)
			m_layers[i] = new Layer();
	}
	
	/// <summary>
	/// Stops every layer thread and drops the array, so OnDestroy and OnApplicationQuit together
	/// act only once.
	/// </summary>
	private void OnShutdownThreads()
	{
		if (m_layers != null)
		{
			for (int i = 0; i < m_layers.Length; i++)
				m_layers[i].OnDestroy();
			m_layers = null;
		}
	}
	
	private void OnDestroy()
	{
		OnShutdownThreads();
	}
	private void OnApplicationQuit()
	{
		OnDestroy();
	}

	/// <summary>
	/// The layers that vehicle paths are searched on; the layer count must cover them.
	/// </summary>
	public static class PathType { public const int VehiclePath = 0, TrainPath = 1, TrolleyPath = 4; }

	/// <summary>
	/// The layer index selects which worker runs the action and must be below m_layerCount.
	/// </summary>
	public void AddAction(int layer, Action action)
	{
		if (m_layers == null)
			return;
		m_layers[layer].AddAction(action);
	}

	/// <summary>
	/// Queues a plain Action on every layer and blocks on each one. Because queues are FIFO,
	/// returning means every action queued earlier has finished.
	/// </summary>
	public void WaitUntilReady()
	{
		Action[] waits = new Action[m_layers.Length];
		for (int i = 0; i < m_layers.Length; i++)
		{
			waits[i] = new Action();
			m_layers[i].AddAction(waits[i]);
		}
		for (int i = 0; i < m_layers.Length; i++)
			waits[i].WaitUntilReady();
	}
}
