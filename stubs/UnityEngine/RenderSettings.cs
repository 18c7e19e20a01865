// Stand-in for the engine's RenderSettings: the scene's render settings, kept.
namespace UnityEngine
{
	public sealed class RenderSettings
	{
		private static Color s_ambientLight = new Color(0.2f, 0.2f, 0.2f, 1f);

		public static Color ambientLight
		{
			get { return s_ambientLight; }
			set { s_ambientLight = value; }
		}
	}
}
