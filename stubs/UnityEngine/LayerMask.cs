// Stand-in for the engine's LayerMask: layers by name. The names are those of the project's layer
// settings (which the engine keeps in its project files): the engine's built-in layers, then the
// game's own from layer 8 on.
namespace UnityEngine
{
	public struct LayerMask
	{
		private static readonly string[] s_names =
		{
			"Default", "TransparentFX", "Ignore Raycast", null, "Water", null, null, null,
			"HUD", "Terrain", "Roads", "Buildings", "Props", "Trees", "Dynamic", "Preview",
			"BillboardInternal"
		};

		private int m_mask;

		public static implicit operator int(LayerMask mask)
		{
			return mask.m_mask;
		}

		public static implicit operator LayerMask(int intVal)
		{
			LayerMask mask = new LayerMask();
			mask.m_mask = intVal;
			return mask;
		}

		/// <summary>The layer's number, or -1 for a name no layer has.</summary>
		public static int NameToLayer(string layerName)
		{
			for (int i = 0; i < s_names.Length; i++)
			{
				if (s_names[i] != null && s_names[i] == layerName)
					return i;
			}
			return -1;
		}
	}
}
