/// <summary>
/// Values of PropData.m_activeState: OK follows the parent road's lights, 2 forces them on.
/// </summary>
public static class PropState
{
	public const int OK = 1;
}
