/*
 * A transport-line path segment that keeps one length per connection next to the base class's
 * connection arrays: m_cLenFrom[i] belongs to m_connectedFrom[i], and m_cLenTo[j] belongs to
 * m_connectedTo[j]. AddConnections appends this segment to the opposite array of each neighbour
 * and copies the matching length across. RemoveConnections filters this segment back out of those
 * arrays. Serialize and Deserialize must write and read the fields in the same order.
 */
using UnityEngine;

[System.Serializable]
public class TransportPathSegment : PathManager.Segment {

	public LineData m_line;
	public int m_stopIndex;
	public uint[] m_cLenFrom;
	public uint[] m_cLenTo;

	public TransportPathSegment()
	{

	}

	/// <summary>
	/// The length arrays are stored as given, so each should match its connection array index for
	/// index.
	/// </summary>
	public TransportPathSegment(uint typeMask, uint length, uint quality, uint cost, PathManager.Segment[] connectedFrom, PathManager.Segment[] connectedTo, LineData line, uint[] cLenFrom, uint[] cLenTo, int stopIndex) : base(typeMask, length, quality, cost, connectedFrom, connectedTo, line)
	{
		m_line = line;
		m_stopIndex = stopIndex;
		m_cLenFrom = cLenFrom;
		m_cLenTo = cLenTo;
	}

	public override void Serialize(DataSerializer s)
	{
		base.Serialize (s);
		s.WriteUInt32Array (m_cLenFrom);
		s.WriteUInt32Array (m_cLenTo);
		s.WriteObject (m_line);
		// The stop index is stored as 16 bits, so only values in Int16 range survive a save and
		// reload.
		s.WriteInt16 (m_stopIndex);
	}

	public override void Deserialize(DataSerializer s)
	{
		base.Deserialize (s);
		// Data older than this format version has no length arrays, so they are left as they were,
		// and the getters then return 0.
		if (s.dataFormatVersion >= 2013041000U) {
			m_cLenFrom = s.ReadUInt32Array ();
			m_cLenTo = s.ReadUInt32Array ();
		}
		m_line = (LineData)s.ReadObject ();
		m_stopIndex = s.ReadInt16 ();
	}

	public override void AfterDeserialize(DataSerializer s)
	{
		base.AfterDeserialize (s);
	}

	/// <summary>
	/// Returns 0 for every index when no lengths are stored.
	/// </summary>
	public override uint GetConnectionLengthTo (int index)
	{
		if (m_cLenTo != null) {
			return m_cLenTo [index];
		}
		return 0;
	}

	public override uint GetConnectionLengthFrom (int index)
	{
		if (m_cLenFrom != null) {
			return m_cLenFrom [index];
		}
		return 0;
	}

	/// <summary>
	/// Only TransportPathSegment neighbours are updated; other neighbour types are skipped by the
	/// cast. Each neighbour's connection array and length array are rebuilt together, so their
	/// lengths stay equal. For example, a neighbour with connectedTo [A, B] gets [A, B, this], and
	/// its new third length is taken from m_cLenFrom[i].
	/// </summary>
	public override void AddConnections ()
	{
		if (m_connectedFrom != null) {
			for (int i = 0; i < m_connectedFrom.Length; i++) {
				TransportPathSegment segment = m_connectedFrom [i] as TransportPathSegment;
				if (segment == null) {
					continue;
				}
				if (segment.m_connectedTo != null) {
					PathManager.Segment[] newConnectedTo = new PathManager.Segment[segment.m_connectedTo.Length + 1];
					uint[] cLenTo = new uint[segment.m_connectedTo.Length + 1];
					for (int k = 0; k < segment.m_connectedTo.Length; k++) {
						newConnectedTo [k] = segment.m_connectedTo [k];
						// If the neighbour had no lengths, the copied slots stay 0.
						if (segment.m_cLenTo != null) {
							cLenTo [k] = segment.m_cLenTo [k];
						}
					}
					segment.m_connectedTo = newConnectedTo;
					segment.m_cLenTo = cLenTo;
				} else {
					segment.m_connectedTo = new PathManager.Segment[1];
					segment.m_cLenTo = new uint[1];
				}
				segment.m_connectedTo [segment.m_connectedTo.Length - 1] = this;
				if(m_cLenFrom != null) {
					segment.m_cLenTo[segment.m_connectedTo.Length - 1] = m_cLenFrom [i];
				}
			}
		}

		if (m_connectedTo != null) {
			for (int j = 0; j < m_connectedTo.Length; j++) {
				TransportPathSegment segment = m_connectedTo [j] as TransportPathSegment;
				if (segment == null) {
					continue;
				}
				if (segment.m_connectedFrom != null) {
					PathManager.Segment[] newConnectedFrom = new PathManager.Segment[segment.m_connectedFrom.Length + 1];
					uint[] cLenFrom = new uint[segment.m_connectedFrom.Length + 1];
					for (int k = 0; k < segment.m_connectedFrom.Length; k++) {
						newConnectedFrom [k] = segment.m_connectedFrom [k];
						if (segment.m_cLenFrom != null) {
							cLenFrom [k] = segment.m_cLenFrom [k];
						}
					}
					segment.m_connectedFrom = newConnectedFrom;
					segment.m_cLenFrom = cLenFrom;
				} else {
					segment.m_connectedFrom = new PathManager.Segment[1];
					segment.m_cLenFrom = new uint[1];
				}
				segment.m_connectedFrom [segment.m_connectedFrom.Length - 1] = this;
				if(m_cLenTo != null) {
					segment.m_cLenFrom[segment.m_connectedFrom.Length - 1] = m_cLenTo [j];
				}
			}
		}
	}

	/// <summary>
	/// Rebuilds each neighbour's arrays without this segment and keeps the lengths aligned. For
	/// example, connectedTo [A, this, B] with lengths [5, 7, 9] becomes [A, B] with [5, 9].
	/// </summary>
	public override void RemoveConnections ()
	{
		if (m_connectedFrom != null) {
			for (int i = 0; i < m_connectedFrom.Length; i++) {
				TransportPathSegment segment = m_connectedFrom [i] as TransportPathSegment;
				if (segment == null) {
					continue;
				}
				if (segment.m_connectedTo.Length > 1) {
					PathManager.Segment[] newConnectedTo = new PathManager.Segment[segment.m_connectedTo.Length - 1];
					uint[] cLenTo = new uint[segment.m_connectedTo.Length - 1];
					int n = 0;
					for (int k = 0; k < segment.m_connectedTo.Length; k++) {
						if (segment.m_connectedTo [k] != this) {
							newConnectedTo [n] = segment.m_connectedTo [k];
							if (segment.m_cLenTo != null) {
								cLenTo [n] = segment.m_cLenTo [k];
							}
							n++;
						}
					}
					segment.m_connectedTo = newConnectedTo;
					segment.m_cLenTo = cLenTo;
				} else {
					segment.m_connectedTo = null;
					segment.m_cLenTo = null;
				}
			}
		}

		if (m_connectedTo != null) {
			for (int j = 0; j < m_connectedTo.Length; j++) {
				TransportPathSegment segment = m_connectedTo [j] as TransportPathSegment;
				if (segment == null) {
					continue;
				}
				if (segment.m_connectedFrom.Length > 1) {
					PathManager.Segment[] newConnectedFrom = new PathManager.Segment[segment.m_connectedFrom.Length - 1];
					uint[] cLenFrom = new uint[segment.m_connectedFrom.Length - 1];
					int n = 0;
					for (int k = 0; k < segment.m_connectedFrom.Length; k++) {
						if (segment.m_connectedFrom [k] != this) {
							newConnectedFrom [n] = segment.m_connectedFrom [k];
							if(segment.m_cLenFrom != null) {
								cLenFrom [n] = segment.m_cLenFrom [k];
							}
							n++;
						}
					}
					segment.m_connectedFrom = newConnectedFrom;
					segment.m_cLenFrom = cLenFrom;
				} else {
					segment.m_connectedFrom = null;
					segment.m_cLenFrom = null;
				}
			}
		}
	}
}
