/*
 * Builds a flat ribbon mesh, 2.8 units wide, that traces a transport line through its stops, and
 * keeps the object's MeshCollider in step with it. GenerateMesh locks the shared LineData and
 * counts vertices and triangles in a first pass. It resizes the cached arrays only when those
 * counts change, then fills them in a second pass that must emit the same pairs in the same order.
 * Water lines run straight between stop positions, with a curved corner at each intermediate stop;
 * other lines follow each stop's road path, sampled at the roads' sub-segment points. The mesh is
 * uploaded only when a coordinate checksum changes, and that flags FinalizeMesh to refresh the
 * collider.
 */
using UnityEngine;

public class LineObject : MapObject {

	/// <summary>
	/// Vertex, UV and index arrays are reused between GenerateMesh calls and reallocated only when
	/// the counting pass yields a different size.
	/// </summary>
	[System.NonSerialized] private Vector3[] m_vertices;
	[System.NonSerialized] private Vector2[] m_uvs;
	[System.NonSerialized] private int[] m_triangles;
	/// <summary>
	/// The mesh this object created itself when the filter had none; only this one is destroyed by
	/// OnDestroy.
	/// </summary>
	[System.NonSerialized] private Mesh m_mesh;
	/// <summary>
	/// Sum of all vertex coordinates at the last upload; set to NaN for an empty line so the next
	/// non-empty result always differs, since NaN compares unequal to everything.
	/// </summary>
	[System.NonSerialized] private double m_lastSum;
	/// <summary>
	/// Set when GenerateMesh uploads changed geometry; FinalizeMesh consumes it.
	/// </summary>
	[System.NonSerialized] private bool m_colliderUpdated;

	private void OnDestroy()
	{
		m_vertices = null;
		m_uvs = null;
		m_triangles = null;
		if (m_mesh != null)
		{
			Destroy(m_mesh);
			m_mesh = null;
		}
	}

	public override void FinalizeMesh()
	{
		if (m_colliderUpdated)
		{
			var collider = GetComponent<MeshCollider>();
			var meshFilter = GetComponent<MeshFilter>();
			// Clearing sharedMesh before reassigning the same mesh makes the MeshCollider pick up
			// the changed geometry; the flag limits this to once per upload.
			collider.sharedMesh = null;
			collider.sharedMesh = meshFilter.sharedMesh;
			m_colliderUpdated = false;
		}
	}

	public override void UnFinalizeMesh()
	{
		// Detaches the collider; FinalizeMesh reattaches it only after a GenerateMesh call has
		// uploaded changed geometry.
		var collider = GetComponent<MeshCollider>();
		collider.sharedMesh = null;
	}

	private void OnHover(bool isOver)
	{
		if (m_objectData == null)
		{
			return;
		}

		var data = (LineData)m_objectData;
		var renderer = GetComponent<MeshRenderer>();
		// Highlight adds 0.5 to every channel of the line type's default color, alpha included;
		// GenerateMesh uses the same formula so a rebuild keeps the hover tint.
		renderer.material.color = isOver ? data.m_type.m_defaultColor + new Color(0.5f, 0.5f, 0.5f, 0.5f) : data.m_type.m_defaultColor;
	}

	public override void GenerateMesh()
	{
		if (m_objectData == null)
		{
			return;
		}

		var hud = GetComponent<HudObject>();
		var filter = GetComponent<MeshFilter>();
		var data = (LineData)m_objectData;

		// Spins until the lock on the shared LineData is taken, waiting up to
		// GameState.SYNCHRONIZE_TIMEOUT per attempt; the finally block releases it on every exit,
		// including the early return below.
		while (!System.Threading.Monitor.TryEnter(data, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}

		Mesh mesh;
		try
		{
			// An empty line clears the existing mesh in place and returns before the checksum
			// step, so the collider is not flagged.
			if (data.m_stops == null || data.m_stops.Length == 0)
			{
				if (filter.sharedMesh != null)
				{
					filter.sharedMesh.Clear();
				}
				m_lastSum = double.NaN;
				return;
			}

			mesh = filter.sharedMesh;
			// Creates a mesh when the filter has none, destroying any earlier self-created mesh so
			// it is not left behind.
			if (mesh == null)
			{
				mesh = new Mesh();
				if (m_mesh != null)
				{
					Destroy(m_mesh);
				}
				m_mesh = mesh;
				filter.sharedMesh = mesh;
			}

			renderer.material.color = (hud.m_isMouseOver
				? data.m_type.m_defaultColor + new Color(0.5f, 0.5f, 0.5f, 0.5f)
				: data.m_type.m_defaultColor);

			var worldOrigin = transform.position;

			// First pass: count only. Each ribbon point is a left/right vertex pair, and each
			// joint between consecutive pairs is a quad of two triangles (6 indices).
			int vertexCount = 0;
			int triangleCount = 0;

			if (data.m_type.m_waterVehicle)
			{
				// Stop 0 adds its starting pair. Every later stop adds the pair ending the
				// straight into it plus one quad, and, unless it is the last stop of an open line,
				// 8 more pairs and quads for the corner. Example with 3 stops on an open line: 2 +
				// (2 + 16) + 2 = 22 vertices and 6 + 48 + 6 = 60 indices.
				for (int i = 0; i < data.m_stops.Length; i++)
				{
					vertexCount += 2;

					if (i != 0)
					{
						triangleCount += 3 * 2;

						if (i != data.m_stops.Length - 1 || data.m_complete)
						{
							vertexCount += (1 + 7) * 2;
							triangleCount += (3 * 2) * 8;
						}
					}
				}

				// A complete line adds one more straight back to stop 0.
				if (data.m_complete)
				{
					vertexCount += 2;
					triangleCount += 3 * 2;
				}
			}
			else
			{
				// Positions pack a segment index above bit 15 and a fraction of that segment in
				// the low 15 bits, where 32768 is a whole segment; e.g. 2*32768 + 16384 is halfway
				// along segment 2. Each iteration's nextPos becomes the next currentPos, so only a
				// path's first road is clipped at the start and only its last road at the end.
				var branchPath = data.m_stops[0].m_path;
				var branchRoad = (branchPath != null && branchPath.Length != 0) ? branchPath[branchPath.Length - 1].m_road : null;
				int currentPos = data.m_stops[0].m_stop.GetSegmentPosition(branchRoad, false);

				for (int i = 0; i < data.m_stops.Length; i++)
				{
					branchPath = data.m_stops[i].m_path;
					branchRoad = (branchPath != null && branchPath.Length != 0) ? branchPath[branchPath.Length - 1].m_road : null;
					// The modulo makes the last stop's path lead back to stop 0.
					int nextPos = data.m_stops[(i + 1) % data.m_stops.Length].m_stop.GetSegmentPosition(branchRoad, true);
					if (branchPath != null)
					{
						// Saved so that a path reaching a missing or empty road contributes
						// nothing; the fill pass rolls back the same way.
						int vertexCount2 = vertexCount;
						int triangleCount2 = triangleCount;
						for (int j = 0; j < branchPath.Length; j++)
						{
							bool forwardRoad = (branchPath[j].TypeMask & RoadPathSegment.Forward) != 0;
							RoadData road = branchPath[j].m_road;
							if (road == null || road.m_segments == null || road.m_segments.Length == 0)
							{
								vertexCount = vertexCount2;
								triangleCount = triangleCount2;
								break;
							}
							// Run before this road's m_generatorSubCount values are read; the fill
							// pass reads them without calling it again, so both passes see the
							// same counts.
							RoadObject.CalculateSubSegmentCounts(road);
							// The first road adds only its starting pair; each later road adds an
							// 8-step connecting curve (8 pairs, 8 quads) from the previous road's
							// end.
							if (j != 0)
							{
								vertexCount += 1 * 2 + 7 * 2;
								triangleCount += 3 * 2 * 8;
							}
							else
							{
								vertexCount += 1 * 2;
							}
							for (int k = 0; k < road.m_segments.Length; k++)
							{
								// Segments are walked in travel order, reversed when the path runs
								// against the road.
								int n = forwardRoad ? k : (road.m_segments.Length - 1 - k);
								RoadSegmentData segment = road.m_segments[n];
								for (int sub = 1; sub <= segment.m_generatorSubCount; sub++)
								{
									// Samples sit at even fractions of the segment; with
									// m_generatorSubCount 4, forward gives 8192, 16384, 24576,
									// 32768 and backward gives 24576, 16384, 8192, 0.
									int t = ((sub * 32768) / segment.m_generatorSubCount);
									if (!forwardRoad)
									{
										t = 32768 - t;
									}
									if (j == 0)
									{
										// On the first road, samples behind the start are dropped:
										// those before the fraction on the start segment, and
										// whole segments that come before it in travel order.
										if (n == (currentPos >> 15))
										{
											if ((forwardRoad && t < (currentPos & 32767)) || (!forwardRoad && t > (currentPos & 32767)))
											{
												continue;
											}
										}
										else if ((n < (currentPos >> 15)) == forwardRoad)
										{
											continue;
										}
									}

									if (j == branchPath.Length - 1)
									{
										// On the last road, samples past the end position are
										// dropped in the same way.
										if (n == (nextPos >> 15))
										{
											if ((forwardRoad && t > (nextPos & 32767)) || (!forwardRoad && t < (nextPos & 32767)))
											{
												continue;
											}
										}
										else if ((n > (nextPos >> 15)) == forwardRoad)
										{
											continue;
										}
									}

									vertexCount += 1 * 2;
									triangleCount += 3 * 2;
								}
							}
						}
					}
					currentPos = nextPos;
				}
			}

			// Reallocated only on a size change; the vertex and UV arrays always share a length.
			if (m_vertices == null || m_vertices.Length != vertexCount)
			{
				m_vertices = new Vector3[vertexCount];
				m_uvs = new Vector2[vertexCount];
			}
			if (m_triangles == null || m_triangles.Length != triangleCount)
			{
				m_triangles = new int[triangleCount];
			}

			// Second pass: fill the arrays, emitting pairs in exactly the order counted above.
			vertexCount = 0;
			triangleCount = 0;

			// Road ribbons are lifted 0.2 above the road points; water ribbons use the stop
			// positions as they are.
			var baseOffsetY = new Vector3(0.0f, 0.2f, 0.0f);

			var currentPosition = Vector3.zero;
			var currentTangent = Vector3.zero;
			// Running ribbon length. UV u is this length divided by 5.6, so the texture repeats
			// every 5.6 units along the line; v is 0 on one edge and 1 on the other.
			float currentDistance = 0.0f;

			if (data.m_type.m_waterVehicle)
			{
				currentPosition = (Vector3)data.m_stops[0].m_stop.m_position - worldOrigin;

				if (data.m_stops.Length > 1)
				{
					var nextPosition = (Vector3)data.m_stops[1].m_stop.m_position - worldOrigin;
					// Tangents are flattened to the XZ plane; the side vector (z, 0, -x) is the
					// tangent turned 90 degrees, and vertices sit 1.4 to either side of the
					// centre.
					currentTangent = Vector3.Normalize(new Vector3(nextPosition.x - currentPosition.x, 0.0f, nextPosition.z - currentPosition.z));
				}

				for (int i = 1; i < data.m_stops.Length; i++)
				{
					var nextPosition = (Vector3)data.m_stops[i].m_stop.m_position - worldOrigin;
					var nextTangent = Vector3.zero;

					float thisDist = Vector3.Distance(nextPosition, currentPosition);
					
					float nextDist = thisDist;
					if (i < data.m_stops.Length - 1 || data.m_complete)
					{
						var nextNextPosition = (Vector3)data.m_stops[(i + 1) % data.m_stops.Length].m_stop.m_position - worldOrigin;
						nextTangent = Vector3.Normalize(new Vector3(nextNextPosition.x - nextPosition.x, 0.0f, nextNextPosition.z - nextPosition.z));
						nextDist = Vector3.Distance(nextNextPosition, nextPosition);
					}

					var currentSide = new Vector3(currentTangent.z, 0.0f, -currentTangent.x);
					var nextSide = new Vector3(nextTangent.z, 0.0f, -nextTangent.x);

					// The corner at this stop starts before it by 40% of the incoming straight and
					// ends after it by 40% of the outgoing one, each capped at 40; e.g. a 50-unit
					// leg gives 20 and a 200-unit leg gives 40.
					var midStart = (nextPosition - currentTangent * Mathf.Min(40.0f, thisDist * 0.4f));
					var midEnd = (nextPosition + nextTangent * Mathf.Min(40.0f, nextDist * 0.4f));

					// Only the first straight writes a starting pair, because every later straight
					// starts at the previous corner's last pair.
					if (i == 1)
					{
						m_vertices[vertexCount++] = currentPosition + currentSide * (-1.4f);
						m_uvs[vertexCount - 1] = new Vector2(currentDistance, 0.0f);
						m_vertices[vertexCount++] = currentPosition + currentSide * (1.4f);
						m_uvs[vertexCount - 1] = new Vector2(currentDistance, 1.0f);
					}

					// A straight into a corner stop ends at midStart; a straight into the last
					// stop of an open line ends at the stop itself.
					if (i != data.m_stops.Length - 1 || data.m_complete)
					{
						currentDistance += Vector3.Distance(midStart, currentPosition) * (1.0f / 5.6f);
						m_vertices[vertexCount++] = midStart + currentSide * (-1.4f);
						m_uvs[vertexCount - 1] = new Vector2(currentDistance, 0.0f);
						m_vertices[vertexCount++] = midStart + currentSide * (1.4f);
						m_uvs[vertexCount - 1] = new Vector2(currentDistance, 1.0f);
						currentPosition = midStart;
					}
					else
					{
						currentDistance += Vector3.Distance(nextPosition, currentPosition) * (1.0f / 5.6f);
						m_vertices[vertexCount++] = nextPosition + currentSide * (-1.4f);
						m_uvs[vertexCount - 1] = new Vector2(currentDistance, 0.0f);
						m_vertices[vertexCount++] = nextPosition + currentSide * (1.4f);
						m_uvs[vertexCount - 1] = new Vector2(currentDistance, 1.0f);
						currentPosition = nextPosition;
					}

					// Joins the previous pair (vertexCount-4 and -3) to the new pair (-2 and -1)
					// with two triangles, so each write needs a pair written just before it.
					m_triangles[triangleCount++] = vertexCount - 4;
					m_triangles[triangleCount++] = vertexCount - 2;
					m_triangles[triangleCount++] = vertexCount - 3;
					m_triangles[triangleCount++] = vertexCount - 3;
					m_triangles[triangleCount++] = vertexCount - 2;
					m_triangles[triangleCount++] = vertexCount - 1;

					if (i != data.m_stops.Length - 1 || data.m_complete)
					{
						// Samples the corner as a cubic Bezier with both inner control points on
						// the stop, at t = 0.125 up to 1, so the last sample lands on midEnd.
						for (int sub = 1; sub <= 8; sub++)
						{
							var mid = COMath.BezierPosition(midStart, nextPosition, nextPosition, midEnd, sub * 0.125f);
							nextTangent = COMath.BezierTangent(midStart, nextPosition, nextPosition, midEnd, sub * 0.125f);
							nextTangent = Vector3.Normalize(new Vector3(nextTangent.x, 0.0f, nextTangent.z));
							nextSide = new Vector3(nextTangent.z, 0.0f, -nextTangent.x);

							currentDistance += Vector3.Distance(mid, currentPosition) * (1.0f / 5.6f);
							currentPosition = mid;
							
							m_vertices[vertexCount++] = mid + nextSide * (-1.4f);
							m_uvs[vertexCount - 1] = new Vector2(currentDistance, 0.0f);
							m_vertices[vertexCount++] = mid + nextSide * (1.4f);
							m_uvs[vertexCount - 1] = new Vector2(currentDistance, 1.0f);

							m_triangles[triangleCount++] = vertexCount - 4;
							m_triangles[triangleCount++] = vertexCount - 2;
							m_triangles[triangleCount++] = vertexCount - 3;
							m_triangles[triangleCount++] = vertexCount - 3;
							m_triangles[triangleCount++] = vertexCount - 2;
							m_triangles[triangleCount++] = vertexCount - 1;
						}
					}

					// The corner's last sampled tangent carries into the next straight; at the
					// last stop of an open line it stays zero.
					currentTangent = nextTangent;
				}

				if (data.m_complete)
				{
					// Closing straight from the last corner back to stop 0, using the direction
					// leaving that corner.
					var nextPosition = (Vector3)data.m_stops[0].m_stop.m_position - worldOrigin;
					var nextSide = new Vector3(currentTangent.z, 0.0f, -currentTangent.x);

					currentDistance += Vector3.Distance(nextPosition, currentPosition) * (1.0f / 5.6f);

					m_vertices[vertexCount++] = nextPosition + nextSide * (-1.4f);
					m_uvs[vertexCount - 1] = new Vector2(currentDistance, 0.0f);
					m_vertices[vertexCount++] = nextPosition + nextSide * (1.4f);
					m_uvs[vertexCount - 1] = new Vector2(currentDistance, 1.0f);

					m_triangles[triangleCount++] = vertexCount - 4;
					m_triangles[triangleCount++] = vertexCount - 2;
					m_triangles[triangleCount++] = vertexCount - 3;
					m_triangles[triangleCount++] = vertexCount - 3;
					m_triangles[triangleCount++] = vertexCount - 2;
					m_triangles[triangleCount++] = vertexCount - 1;
				}
			}
			else
			{
				var branchPath = data.m_stops[0].m_path;
				var branchRoad = (branchPath != null && branchPath.Length != 0) ? branchPath[branchPath.Length - 1].m_road : null;
				int currentPos = data.m_stops[0].m_stop.GetSegmentPosition(branchRoad, false);

				for (int i = 0; i < data.m_stops.Length; i++)
				{
					branchPath = data.m_stops[i].m_path;
					branchRoad = (branchPath != null && branchPath.Length != 0) ? branchPath[branchPath.Length - 1].m_road : null;
					int nextPos = data.m_stops[(i + 1) % data.m_stops.Length].m_stop.GetSegmentPosition(branchRoad, true);
					if (branchPath != null)
					{
						int vertexCount2 = vertexCount;
						int triangleCount2 = triangleCount;

						for (int j = 0; j < branchPath.Length; j++)
						{
							bool forwardRoad = (branchPath[j].TypeMask & RoadPathSegment.Forward) != 0;
							RoadData road = branchPath[j].m_road;
							if (road == null || road.m_segments == null || road.m_segments.Length == 0)
							{
								vertexCount = vertexCount2;
								triangleCount = triangleCount2;
								break;
							}

							// For a later road, the entry point and direction come from the first
							// two control points of its first segment when travelled forward, or
							// from the last two of its last segment in reverse, scaled by 1/1024
							// like every segment point.
							Vector3 origin;
							Vector3 objectTangent;
							if (forwardRoad)
							{
								var segment = road.m_segments[0];
								origin = new Vector3(segment.m_v1.x * 0.0009765625f, segment.m_v1.y * 0.0009765625f, segment.m_v1.z * 0.0009765625f);
								var dest = new Vector3(segment.m_v2.x * 0.0009765625f, segment.m_v2.y * 0.0009765625f, segment.m_v2.z * 0.0009765625f);
								objectTangent = Vector3.Normalize(new Vector3(dest.x - origin.x, 0.0f, dest.z - origin.z));
							}
							else
							{
								var segment = road.m_segments[road.m_segments.Length - 1];
								origin = new Vector3(segment.m_v4.x * 0.0009765625f, segment.m_v4.y * 0.0009765625f, segment.m_v4.z * 0.0009765625f);
								var dest = new Vector3(segment.m_v3.x * 0.0009765625f, segment.m_v3.y * 0.0009765625f, segment.m_v3.z * 0.0009765625f);
								objectTangent = Vector3.Normalize(new Vector3(dest.x - origin.x, 0.0f, dest.z - origin.z));
							}

							var objectPosition = origin + baseOffsetY - worldOrigin;

							// When travelling backward the tangent points against the road, and
							// the side expression is flipped to match, so objectSide and the lane
							// offsets stay measured against the road's own orientation.
							var objectSide = new Vector3(forwardRoad ? objectTangent.z : -objectTangent.z, 0.0f, forwardRoad ? -objectTangent.x : objectTangent.x);

							int currentMinOffset = road.m_lanes[branchPath[j].m_minLane].m_offset;
							int currentMaxOffset = road.m_lanes[branchPath[j].m_maxLane].m_offset;
							// The ribbon is centred halfway between the path's min and max lane
							// offsets.
							float laneOffset = FixedMath.FixedToFloat((currentMinOffset + currentMaxOffset) >> 1);

							if (j != 0)
							{
								var startPosition = currentPosition;
								var nextPosition = objectPosition + objectSide * laneOffset;

								float lineADistance, lineBDistance;
								// Links the previous road's end to this road's entry. If both rays
								// meet ahead of their points (within a -1/512 tolerance), each
								// handle is 75% of its distance to the crossing, capped at 62.5%
								// of the gap; otherwise both are 37.5% of the gap. E.g. a gap of
								// 10 with the crossing at 4 and 6 gives handles 3 and 4.5; no
								// crossing gives 3.75 each.
								if (COMath.LineIntersect2D(currentTangent, -objectTangent, new Vector3(startPosition.x - nextPosition.x, 0.0f, startPosition.z - nextPosition.z), out lineADistance, out lineBDistance) &&
									lineADistance >= -0.001953125f && lineBDistance >= -0.001953125f)
								{
									float crossOffset = Vector3.Distance(startPosition, nextPosition) * 0.625f;

									lineADistance = Mathf.Clamp(lineADistance * 0.75f, 0.0008544922f, crossOffset);
									lineBDistance = Mathf.Clamp(lineBDistance * 0.75f, 0.0008544922f, crossOffset);
								}
								else
								{
									lineADistance = Vector3.Distance(startPosition, nextPosition) * 0.375f;
									lineBDistance = lineADistance;
								}

								var mid1 = new Vector3(startPosition.x + currentTangent.x * lineADistance, startPosition.y, startPosition.z + currentTangent.z * lineADistance);
								var mid2 = new Vector3(nextPosition.x - objectTangent.x * lineBDistance, nextPosition.y, nextPosition.z - objectTangent.z * lineBDistance);

								for (int sub = 1; sub <= 8; sub++)
								{
									objectPosition = COMath.BezierPosition(startPosition, mid1, mid2, nextPosition, sub * 0.125f);
									objectTangent = COMath.BezierTangent(startPosition, mid1, mid2, nextPosition, sub * 0.125f);
									objectTangent = Vector3.Normalize(new Vector3(objectTangent.x, 0.0f, objectTangent.z));
									objectSide = new Vector3(objectTangent.z, 0.0f, -objectTangent.x);

									currentDistance += Vector3.Distance(objectPosition, currentPosition) * (1.0f / 5.6f);
									currentPosition = objectPosition;

									// A write happens only while room remains for a whole pair or
									// a whole triangle pair, keeping every index inside the arrays
									// sized by the counting pass.
									if (vertexCount <= m_vertices.Length - 2)
									{
										m_vertices[vertexCount++] = objectPosition + objectSide * (-1.4f);
										m_uvs[vertexCount - 1] = new Vector2(currentDistance, 0.0f);
										m_vertices[vertexCount++] = objectPosition + objectSide * (1.4f);
										m_uvs[vertexCount - 1] = new Vector2(currentDistance, 1.0f);
									}

									if (triangleCount <= m_triangles.Length - 6)
									{
										m_triangles[triangleCount++] = vertexCount - 4;
										m_triangles[triangleCount++] = vertexCount - 2;
										m_triangles[triangleCount++] = vertexCount - 3;
										m_triangles[triangleCount++] = vertexCount - 3;
										m_triangles[triangleCount++] = vertexCount - 2;
										m_triangles[triangleCount++] = vertexCount - 1;
									}
								}
							}
							else
							{
								// First road: its starting pair sits at currentPos, with the
								// segment index clamped into range.
								var segmentGenerator = road.m_segments[Mathf.Clamp((currentPos >> 15), 0, road.m_segments.Length - 1)];

								int subIndex;
								if (forwardRoad)
								{
									// Snaps the start fraction onto the sub-sample grid, down when
									// forward and up when backward; with m_generatorSubCount 4 and
									// fraction 10000, forward gives 8192 and backward gives 16384.
									subIndex = ((((currentPos & 32767) * segmentGenerator.m_generatorSubCount) >> 15) << 15) / Mathf.Max(1, segmentGenerator.m_generatorSubCount);
								}
								else
								{
									subIndex = ((((currentPos & 32767) * segmentGenerator.m_generatorSubCount + 32767) >> 15) << 15) / Mathf.Max(1, segmentGenerator.m_generatorSubCount);
								}

								var api = FixedMath.BezierPosition3D(segmentGenerator.m_v1, segmentGenerator.m_v2, segmentGenerator.m_v3, segmentGenerator.m_v4, subIndex);
								origin = new Vector3(api.x * 0.0009765625f, api.y * 0.0009765625f, api.z * 0.0009765625f);
								
								objectPosition = origin + baseOffsetY - worldOrigin;

								api = FixedMath.BezierTangent3D(segmentGenerator.m_v1, segmentGenerator.m_v2, segmentGenerator.m_v3, segmentGenerator.m_v4, subIndex);
								objectTangent = Vector3.Normalize(new Vector3((float)api.x, 0.0f, (float)api.z));
								if (!forwardRoad)
								{
									objectTangent = -objectTangent;
								}

								objectSide = new Vector3(forwardRoad ? objectTangent.z : -objectTangent.z, 0.0f, forwardRoad ? -objectTangent.x : objectTangent.x);

								var nextPosition = objectPosition + objectSide * laneOffset;

								currentPosition = nextPosition;

								if (vertexCount <= m_vertices.Length - 2)
								{
									// The starting pair gets no triangles and adds no distance,
									// since nothing comes before it.
									m_vertices[vertexCount++] = objectPosition + objectSide * (laneOffset + (forwardRoad ? -1.4f : 1.4f));
									m_uvs[vertexCount - 1] = new Vector2(currentDistance, 0.0f);
									m_vertices[vertexCount++] = objectPosition + objectSide * (laneOffset + (forwardRoad ? 1.4f : -1.4f));
									m_uvs[vertexCount - 1] = new Vector2(currentDistance, 1.0f);
								}
							}

							// Same sample walk and clipping as the counting pass; the two must
							// stay identical or the counts will not match the writes.
							for (int k = 0; k < road.m_segments.Length; k++)
							{
								int n = forwardRoad ? k : (road.m_segments.Length - 1 - k);
								RoadSegmentData segment = road.m_segments[n];
								for (int sub = 1; sub <= segment.m_generatorSubCount; sub++)
								{
									int t = ((sub * 32768) / segment.m_generatorSubCount);
									if (!forwardRoad)
									{
										t = 32768 - t;
									}
									if (j == 0)
									{
										if (n == (currentPos >> 15))
										{
											if ((forwardRoad && t < (currentPos & 32767)) || (!forwardRoad && t > (currentPos & 32767)))
											{
												continue;
											}
										}
										else if ((n < (currentPos >> 15)) == forwardRoad)
										{
											continue;
										}
									}

									if (j == branchPath.Length - 1)
									{
										if (n == (nextPos >> 15))
										{
											if ((forwardRoad && t > (nextPos & 32767)) || (!forwardRoad && t < (nextPos & 32767)))
											{
												continue;
											}
										}
										else if ((n > (nextPos >> 15)) == forwardRoad)
										{
											continue;
										}
									}

									var mid = FixedMath.BezierPosition3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, t);
									origin = new Vector3(mid.x * 0.0009765625f, mid.y * 0.0009765625f, mid.z * 0.0009765625f);
									
									objectPosition = origin + baseOffsetY - worldOrigin;

									mid = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, t);
									objectTangent = Vector3.Normalize(new Vector3((float)mid.x, 0.0f, (float)mid.z));
									if (!forwardRoad)
									{
										objectTangent = -objectTangent;
									}

									objectSide = new Vector3(forwardRoad ? objectTangent.z : -objectTangent.z, 0.0f, forwardRoad ? -objectTangent.x : objectTangent.x);

									var nextPosition = objectPosition + objectSide * laneOffset;

									currentDistance += Vector3.Distance(nextPosition, currentPosition) * (1.0f / 5.6f);
									currentPosition = nextPosition;

									if (vertexCount <= m_vertices.Length - 2)
									{
										// The ±1.4 terms swap when travelling backward, so the v =
										// 0 edge keeps the same side relative to the direction of
										// travel.
										m_vertices[vertexCount++] = objectPosition + objectSide * (laneOffset + (forwardRoad ? -1.4f : 1.4f));
										m_uvs[vertexCount - 1] = new Vector2(currentDistance, 0.0f);
										m_vertices[vertexCount++] = objectPosition + objectSide * (laneOffset + (forwardRoad ? 1.4f : -1.4f));
										m_uvs[vertexCount - 1] = new Vector2(currentDistance, 1.0f);
									}

									if (triangleCount <= m_triangles.Length - 6)
									{
										m_triangles[triangleCount++] = vertexCount - 4;
										m_triangles[triangleCount++] = vertexCount - 2;
										m_triangles[triangleCount++] = vertexCount - 3;
										m_triangles[triangleCount++] = vertexCount - 3;
										m_triangles[triangleCount++] = vertexCount - 2;
										m_triangles[triangleCount++] = vertexCount - 1;
									}
								}
							}

							// The last sample's tangent seeds the connecting curve into the next
							// road.
							currentTangent = objectTangent;
						}
					}

					currentPos = nextPos;
				}
			}
		}
		finally
		{
			System.Threading.Monitor.Exit(data);
		}

		// Cheap change check: the mesh is re-uploaded and the collider flagged only when the sum
		// of all vertex coordinates differs from the last upload.
		double sum = 0.0;
		if (m_vertices != null)
		{
			for (int i = 0; i < m_vertices.Length; i++)
			{
				sum += m_vertices[i].x;
				sum += m_vertices[i].y;
				sum += m_vertices[i].z;
			}
		}

		if (m_lastSum != sum)
		{
			m_lastSum = sum;
			m_colliderUpdated = true;
			// Clearing first ensures the new vertex array never meets old triangle indices that
			// would be out of range.
			mesh.Clear();
			mesh.vertices = m_vertices;
			mesh.uv = m_uvs;
			mesh.triangles = m_triangles;
			mesh.RecalculateNormals();
		}
	}

}
