// Stand-in for the engine's Random: a pseudo-random source with a fixed seed.
namespace UnityEngine
{
	public sealed class Random
	{
		private static System.Random s_random = new System.Random(12345);

		/// <summary>Both ends included, as the engine's float Range.</summary>
		public static float Range(float min, float max)
		{
			return min + (float)s_random.NextDouble() * (max - min);
		}

		/// <summary>The upper end excluded, as the engine's int Range.</summary>
		public static int Range(int min, int max)
		{
			if (max <= min)
				return min;
			return s_random.Next(min, max);
		}

		public static Vector2 insideUnitCircle
		{
			get
			{
				double angle = s_random.NextDouble() * 2.0 * System.Math.PI;
				double r = System.Math.Sqrt(s_random.NextDouble());
				return new Vector2((float)(r * System.Math.Cos(angle)), (float)(r * System.Math.Sin(angle)));
			}
		}
	}
}
