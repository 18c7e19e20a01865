/*
 * Holds fixed-point water vehicle state and moves the vehicle one simulation tick at a time. It
 * keeps a current target, two queued targets and the previous position, and persists them through
 * .NET serialization and DataSerializer. SetTarget shifts new targets into the queue and places a
 * vehicle that has no position at its first source. SimulationTick waits in WaitingSpace until no
 * water vehicle ahead shares its target. It then steers toward the target while avoiding blockers,
 * reverses into sharp nearby turns, and limits speed by turning, braking and acceleration. Both
 * methods lock the instance, and an x of -2000000000 marks an unset vector.
 */
using System;
using System.Runtime.Serialization;
using System.Threading;
using UnityEngine;

[Serializable]
public class WaterVehicleData : VehicleData {
	public FixedVector3D m_targetPosition;
	public FixedVector3D m_nextTarget1;
	public FixedVector3D m_nextTarget2;
	public FixedVector3D m_prevPosition;
	public bool m_reverse;

	public WaterVehicleData() {
		// An x of -2000000000 is the unset marker that the other methods test for.
		m_targetPosition = new FixedVector3D(-2000000000, -2000000000, -2000000000);
		m_nextTarget1 = new FixedVector3D(-2000000000, -2000000000, -2000000000);
		m_nextTarget2 = new FixedVector3D(-2000000000, -2000000000, -2000000000);
		m_position = new FixedVector3D(-2000000000, -2000000000, -2000000000);
	}

	protected WaterVehicleData(SerializationInfo info, StreamingContext context) : base(info, context) {
		m_targetPosition = (FixedVector3D)info.GetValue("targetPosition", typeof(FixedVector3D));
		// Older save formats lack the queued targets and reverse flag, so the queue starts unset
		// and m_reverse stays false.
		if (m_gameState.m_dataFormatVersion >= 2012090300u) {
			m_nextTarget1 = (FixedVector3D)info.GetValue("nextTarget1", typeof(FixedVector3D));
			m_nextTarget2 = (FixedVector3D)info.GetValue("nextTarget2", typeof(FixedVector3D));
			m_reverse = info.GetBoolean("reverse");
		} else {
			m_nextTarget1 = new FixedVector3D(-2000000000, -2000000000, -2000000000);
			m_nextTarget2 = new FixedVector3D(-2000000000, -2000000000, -2000000000);
		}
		m_prevPosition = (FixedVector3D)info.GetValue("prevPosition", typeof(FixedVector3D));
	}

	public override void GetObjectData(SerializationInfo info, StreamingContext context) {
		base.GetObjectData(info, context);
		info.AddValue("targetPosition", m_targetPosition);
		info.AddValue("nextTarget1", m_nextTarget1);
		info.AddValue("nextTarget2", m_nextTarget2);
		info.AddValue("prevPosition", m_prevPosition);
		info.AddValue("reverse", m_reverse);
	}

	public override void Serialize(DataSerializer s) {
		base.Serialize(s);
		// The write order must match Deserialize field for field.
		m_targetPosition.Serialize24(s);
		m_nextTarget1.Serialize24(s);
		m_nextTarget2.Serialize24(s);
		m_prevPosition.Serialize24(s);
		s.WriteBool(m_reverse);
	}

	public override void Deserialize(DataSerializer s) {
		base.Deserialize(s);
		m_targetPosition.Deserialize24(s);
		m_nextTarget1.Deserialize24(s);
		m_nextTarget2.Deserialize24(s);
		m_prevPosition.Deserialize24(s);
		m_reverse = s.ReadBool();
	}

	public override void AfterDeserialize(DataSerializer s) {
		base.AfterDeserialize(s);
	}

	public override void SetTarget(FixedVector3D source, FixedVector3D target) {
		// Retries after each timeout until the lock is held. SimulationTick takes the same lock.
		while (!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT)) {
		}
		try {
			// Water vehicles are kept at y = -10<<10 = -10240.
			source.y = -10 << 10;
			target.y = -10 << 10;
			// A vehicle with no position spawns at source facing the target, waiting for space.
			if (m_position.x == -2000000000) {
				m_prevPosition = source;
				m_position = source;
				m_frameData2.m_direction = FixedMath.Atan2(new FixedVector2D(target.x - source.x, target.z - source.z));
				m_errorState = ErrorState.WaitingSpace;
				// Shifts bind looser than + and -, so 1 << 16 + 1 is 1<<17 = 131072, and 1 << 16 -
				// 1 below is 1<<15 = 32768.
				m_frameData2.m_segmentPos = 1 << 16 + 1;
				m_tangent.x = FixedMath.Sin(m_frameData2.m_direction, 1 << 16 - 1);
				m_tangent.y = 0;
				m_tangent.z = FixedMath.Cos(m_frameData2.m_direction, 1 << 16 - 1);
			}
			// A new target enters at the back and becomes m_targetPosition after two more shifts.
			// Those shifts happen here or in SimulationTick when a target is reached.
			m_targetPosition = m_nextTarget1;
			m_nextTarget1 = m_nextTarget2;
			m_nextTarget2 = target;
		} finally {
			Monitor.Exit(this);
		}
	}

	protected override void SimulationTick() {
		while (!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT)) {
		}
		try {

			// update frame data:

			m_frameData1 = m_frameData2;
			m_prevPosition = m_position;
			// frame is now being simulated

			// get target and other variables:

			FixedVector3D delta;
			int distance;

			// check waiting for space:

			if (m_errorState == ErrorState.WaitingSpace && m_position.x != -2000000000) {
				bool blocked = false;
				FixedVector3D forward;
				forward.x = FixedMath.Sin(m_frameData2.m_direction, m_reverse ? -(1 << 16 - 1) : 1 << 16 - 1);
				forward.y = 0;
				forward.z = FixedMath.Cos(m_frameData2.m_direction, m_reverse ? -(1 << 16 - 1) : 1 << 16 - 1);
				int minX = Mathf.Min(m_position.x, m_position.x + forward.x) - (1 << 15);
				int minZ = Mathf.Min(m_position.z, m_position.z + forward.z) - (1 << 15);
				int maxX = Mathf.Max(m_position.x, m_position.x + forward.x) + (1 << 15);
				int maxZ = Mathf.Max(m_position.z, m_position.z + forward.z) + (1 << 15);
				int minGridX = Mathf.Max((minX + (64 << 16)) >> 16, 0);
				int minGridZ = Mathf.Max((minZ + (64 << 16)) >> 16, 0);
				int maxGridX = Mathf.Min((maxX + (64 << 16)) >> 16, 127);
				int maxGridZ = Mathf.Min((maxZ + (64 << 16)) >> 16, 127);
				for (int i = minGridX; i <= maxGridX; i++) {
					for (int j = minGridZ; j <= maxGridZ; j++) {
						MapDivision division = m_gameState.m_objectManager.m_divisions[i, j];
						for (VehicleData data = division.m_firstVehicle; data != null; data = data.m_nextInDivision) {
							if (data != this && data.m_prefabObject.m_type != null && data.m_prefabObject.m_type.m_waterVehicle) {
								if (data.m_errorState == ErrorState.NoError || data.m_errorState == ErrorState.Stopped) {
									if (data.m_position.x > minX && data.m_position.x < maxX &&
										data.m_position.z > minZ && data.m_position.z < maxZ) {
										// vehicle is in front of us
										delta = data.m_position - m_position;
										// The dot product uses long to avoid overflow. A result of
										// 0 or more means the other vehicle is not behind.
										if (((long)delta.x * (long)forward.x + (long)delta.z * (long)forward.z) >= 0) {
											FixedVector3D target = m_targetPosition;
											// Blocked if the other vehicle sits, or is heading,
											// within sqrt(1<<30) = 32768 of our target.
											if (FixedMath.VectorLengthSq3D(target - data.m_position) < (1 << 30)) {
												blocked = true;
											}
											if (FixedMath.VectorLengthSq3D(target - ((WaterVehicleData)data).m_targetPosition) < (1 << 30)) {
												blocked = true;
											}
										}
									}
								}
							}
						}
					}
				}
				// The vehicle stays in WaitingSpace while anything blocks it.
				if (!blocked) {
					m_errorState = ErrorState.NoError;
				}
			}

			if (m_errorState != ErrorState.FatalError) {
				// Waiting vehicles still move if their parking state is Undefined.
				if(m_errorState != ErrorState.WaitingSpace || m_parkingState == ParkingState.Undefined) {

					delta = new FixedVector3D();
					distance = 0;
					if (m_targetPosition.x != -2000000000) {
						delta = m_targetPosition - m_position;
						distance = FixedMath.VectorLength3D(delta);
					}
					// Within 1024 of the target, or with no target (distance 0), the queue
					// advances. m_nextTarget2 is not cleared, so it may now equal m_nextTarget1.
					if (distance < 1 << 10) {
						// reached target position
						m_targetPosition = m_nextTarget1;
						m_nextTarget1 = m_nextTarget2;
						if (m_targetPosition.x != -2000000000) {
							delta = m_targetPosition - m_position;
							distance = FixedMath.VectorLength3D(delta);
						}
					}
					// segmentPos is the distance to the farthest queued target that is set.
					if (m_nextTarget2.x != -2000000000) {
						m_frameData2.m_segmentPos = FixedMath.VectorLength3D(m_nextTarget2 - m_position);
					} else if (m_nextTarget1.x != -2000000000) {
						m_frameData2.m_segmentPos = FixedMath.VectorLength3D(m_nextTarget1 - m_position);
					} else {
						m_frameData2.m_segmentPos = distance;
					}

					// CalculateMaxSpeed receives distance×4, and the result is clamped to
					// 0..m_forcedMaxSpeed.
					int maxSpeed = Mathf.Max(0, Mathf.Min((CalculateMaxSpeed(0, distance << 2)), m_forcedMaxSpeed));

					// check if route is blocked:

					if (distance >= 1 << 10 && !m_reverse) {
						// The look-ahead is ten ticks of current speed, at least 32768.
						int checkDist = Mathf.Max((m_frameData2.m_speed * 10), 1 << 16 - 1);
						FixedVector3D forward;
						forward.x = FixedMath.Sin(m_frameData2.m_direction, m_reverse ? -checkDist : checkDist);
						forward.y = 0;
						forward.z = FixedMath.Cos(m_frameData2.m_direction, m_reverse ? -checkDist : checkDist);
						int minX = Mathf.Min(m_position.x, m_position.x + forward.x) - (1 << 15);
						int minZ = Mathf.Min(m_position.z, m_position.z + forward.z) - (1 << 15);
						int maxX = Mathf.Max(m_position.x, m_position.x + forward.x) + (1 << 15);
						int maxZ = Mathf.Max(m_position.z, m_position.z + forward.z) + (1 << 15);
						int minGridX = Mathf.Max((minX + (64 << 16)) >> 16, 0);
						int minGridZ = Mathf.Max((minZ + (64 << 16)) >> 16, 0);
						int maxGridX = Mathf.Min((maxX + (64 << 16)) >> 16, 127);
						int maxGridZ = Mathf.Min((maxZ + (64 << 16)) >> 16, 127);
						for (int i = minGridX; i <= maxGridX; i++) {
							for (int j = minGridZ; j <= maxGridZ; j++) {
								MapDivision division = m_gameState.m_objectManager.m_divisions[i, j];
								for (VehicleData data = division.m_firstVehicle; data != null; data = data.m_nextInDivision) {
									if (data != this && data.m_prefabObject.m_type != null && data.m_prefabObject.m_type.m_waterVehicle) {
										if (data.m_errorState == ErrorState.NoError || data.m_errorState == ErrorState.Stopped) {
											if (data.m_position.x > minX && data.m_position.x < maxX &&
												data.m_position.z > minZ && data.m_position.z < maxZ) {
												// vehicle is in front of us
												FixedVector3D offset = data.m_position - m_position;
												if (((long)offset.x * (long)forward.x + (long)offset.z * (long)forward.z) >= 0) {
													FixedVector3D target = m_targetPosition;
													long magA = FixedMath.VectorLengthSq3D(target - m_position);
													long magB = FixedMath.VectorLengthSq3D(target - data.m_position);
													// Only vehicles closer to our target than we are
													// matter.
													if (magB < magA) {
														// A blocker within 32768 of our target makes us
														// yield (distance 0, so we brake), unless its own
														// target is within 32768 of us and nearer to us than
														// to it.
														if (magB < (1 << 30)) {
															target = ((WaterVehicleData)data).m_targetPosition;
															magA = FixedMath.VectorLengthSq3D(target - data.m_position);
															magB = FixedMath.VectorLengthSq3D(target - m_position);
															if (magB >= magA || magB >= (1 << 30)) {
																// other vehicle is ok
																distance = 0;
															}
														} else {
															// A blocker farther out moves our aim point to our
															// path at the blocker's distance. If that point is
															// within 32768 of the blocker, it is pushed to
															// exactly 32768 away from it.
															int forwardDistance = FixedMath.VectorLength3D(offset);
															if (forwardDistance < distance) {
																// Distance is at least 1024 here, so this division
																// is by a nonzero number.
																target.x = m_position.x + (int)((long)delta.x * (long)forwardDistance / distance);
																target.z = m_position.z + (int)((long)delta.z * (long)forwardDistance / distance);
															}
															offset = target - data.m_position;
															if (FixedMath.VectorLengthSq3D(offset) < (1 << 30)) {
																FixedMath.Normalize3D(ref offset, 1 << 15);
																target = data.m_position + offset;
																delta = target - m_position;
																distance = FixedMath.VectorLength3D(delta);
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}

					if (distance >= 1 << 10) {
						// calculate direction to target
						int targetDirection = FixedMath.Atan2(new FixedVector2D(delta.x, delta.z));
						// Headings use 65536 units per turn, and diff wraps to -32768..32768. For
						// example, target 1000 and heading 65000 give (1000-65000)&0xffff = 1536.
						int diff = (targetDirection - m_frameData2.m_direction) & 0xffff;
						if (diff > 1 << 15) diff -= 1 << 16;

						// check reverse
						bool wantReverse = distance < (1 << 15) && Mathf.Abs(diff) > (1 << 14) + (1 << 13);
						int idealTurning = 0;
						// Direction flips only below speed 16. Until then the steering block is
						// skipped and idealTurning stays 0, so the vehicle brakes.
						if (wantReverse != m_reverse && m_frameData2.m_speed < 16) {
							m_reverse = wantReverse;
						}
						if (wantReverse == m_reverse) {
							if (m_reverse) {
								// In reverse the tail points at the target, so the comparison uses
								// the heading plus a half turn.
								diff = (targetDirection - m_frameData2.m_direction + (1 << 15)) & 0xffff;
								if (diff > 1 << 15) diff -= 1 << 16;
							}
							// The goal turn is a quarter of diff, capped at ±2048 per tick.
							// m_nextLaneIndex holds the current turn rate and moves toward the
							// goal by at most 384 per tick.
							int goalTurning = diff < 0 ? Mathf.Max(diff >> 2, -(1 << 11)) : Mathf.Min(diff >> 2, 1 << 11);
							// make smooth curve
							if (goalTurning < m_frameData2.m_nextLaneIndex) {
								m_frameData2.m_nextLaneIndex = Mathf.Max(goalTurning, m_frameData2.m_nextLaneIndex - ((1 << 8) + (1 << 7)));
							} else {
								m_frameData2.m_nextLaneIndex = Mathf.Min(goalTurning, m_frameData2.m_nextLaneIndex + ((1 << 8) + (1 << 7)));
							}
							m_frameData2.m_direction += m_frameData2.m_nextLaneIndex;
							m_frameData2.m_direction &= 0xffff;
							// reduce speed when turning
							idealTurning = (int)((long)m_prefabObject.m_turning * Mathf.Clamp(distance - ((1 << 14) + (1 << 13)), 1 << 8, 1 << 13) / ((1 << 9) + Mathf.Abs(diff)) >> 3);
						}

						// Speed can fall by at most braking per tick, toward the turning limit.
						maxSpeed = Mathf.Min(maxSpeed, Mathf.Max(idealTurning, m_frameData2.m_speed - m_prefabObject.m_braking));
						m_stopTimer = 0;
					} else {
						// decrease own speed
						m_stopTimer += 1 << 4;
						maxSpeed = Mathf.Min(maxSpeed, Mathf.Max(0, m_frameData2.m_speed - m_prefabObject.m_braking));
					}

					if (m_errorState == ErrorState.Stopped) {
						maxSpeed = 0;
					}

					// The forced cap affects only this tick's maxSpeed and is restored to the
					// prefab maximum afterward.
					m_forcedMaxSpeed = m_prefabObject.m_maxSpeed;

					int currentSpeed = Mathf.Min(m_frameData2.m_speed, maxSpeed);
					if (maxSpeed > currentSpeed) {
						int acceleration = Mathf.Min(m_prefabObject.GetAcceleration(m_gameState), 1 << 13);
						// Acceleration is capped at 8192 and scaled by gap/8192. For example,
						// acceleration 100 with a gap of 4096 adds min(100, 409600>>13 = 50) = 50.
						currentSpeed += Mathf.Min(acceleration, (maxSpeed - m_frameData2.m_speed) * acceleration >> 13);
					}
					// The recorded acceleration never goes below minus the braking value.
					m_frameData2.m_acceleration = Mathf.Max(currentSpeed - m_frameData2.m_speed, -m_prefabObject.m_braking);
					m_frameData2.m_speed = currentSpeed;
					m_distance += currentSpeed;

					// update my position
					m_position.x = m_position.x + FixedMath.Sin(m_frameData2.m_direction, m_reverse ? -currentSpeed : currentSpeed);
					m_position.y = m_position.y + delta.y;
					m_position.z = m_position.z + FixedMath.Cos(m_frameData2.m_direction, m_reverse ? -currentSpeed : currentSpeed);
					m_tangent.x = FixedMath.Sin(m_frameData2.m_direction, 1 << 16 - 1);
					m_tangent.y = 0;
					m_tangent.z = FixedMath.Cos(m_frameData2.m_direction, 1 << 16 - 1);
				}
			}

		} finally {
			Monitor.Exit(this);
		}
	}
}
