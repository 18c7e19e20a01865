// Stand-in for the engine's AnimationState and TrackedReference: the play state of one clip.
namespace UnityEngine
{
	public class TrackedReference
	{
	}

	public sealed class AnimationState : TrackedReference
	{
		private readonly string m_name;
		private float m_time;
		private float m_speed = 1f;
		private bool m_enabled;

		internal AnimationState(string name)
		{
			m_name = name;
		}

		public string name
		{
			get { return m_name; }
		}

		public float time { get { return m_time; } set { m_time = value; } }
		public float speed { get { return m_speed; } set { m_speed = value; } }
		public bool enabled { get { return m_enabled; } set { m_enabled = value; } }

		/// <summary>A blank clip lasts one second.</summary>
		public float length
		{
			get { return 1f; }
		}
	}
}
