/// <summary>
/// Values of VehicleData.m_parkingState. Undefined is the state a vehicle has while it leaves a
/// parking place and its lane is not settled yet; VehicleData keeps such a vehicle moving while it
/// waits for space, and WaterVehicleData does the same.
/// </summary>
public static class ParkingState
{
	public const int Undefined = 3;
}
