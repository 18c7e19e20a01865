/// <summary>
/// Values of VehicleData.m_parkingState. Undefined is a vehicle without a parking state, as a new
/// one has; WaterVehicleData keeps such a vehicle steering while it waits for space.
/// </summary>
public static class ParkingState
{
	public const int Undefined = 0;
}
