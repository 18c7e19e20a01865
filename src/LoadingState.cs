/// <summary>
/// The named steps of SessionData.m_loadingState; LoadingBar counts on from the first.
/// </summary>
public static class LoadingState
{
	public const int Loading = 0;
}
