// Stand-in for the engine's QualitySettings: the quality level and its settings, kept.
namespace UnityEngine
{
	public sealed class QualitySettings
	{
		/// <summary>The project's levels, as the engine's default quality settings name them.</summary>
		private static readonly string[] s_names = { "Fastest", "Fast", "Simple", "Good", "Beautiful", "Fantastic" };
		private static int s_level = 3;
		private static float s_shadowDistance = 150f;
		private static float s_lodBias = 1f;
		private static int s_vSyncCount = 1;
		private static AnisotropicFiltering s_anisotropicFiltering = AnisotropicFiltering.Enable;

		public static int GetQualityLevel()
		{
			return s_level;
		}

		public static void SetQualityLevel(int index)
		{
			s_level = Mathf.Clamp(index, 0, s_names.Length - 1);
		}

		public static float shadowDistance { get { return s_shadowDistance; } set { s_shadowDistance = value; } }
		public static float lodBias { get { return s_lodBias; } set { s_lodBias = value; } }
		public static int vSyncCount { get { return s_vSyncCount; } set { s_vSyncCount = value; } }
		public static AnisotropicFiltering anisotropicFiltering { get { return s_anisotropicFiltering; } set { s_anisotropicFiltering = value; } }
	}
}
