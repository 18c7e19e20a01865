// Stand-in for the engine's ParticleSystem: particles are kept (emitted at the system's position,
// aged with game time times playbackSpeed while it plays, dropped at the end of their lifetime);
// nothing is drawn.
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
	public sealed class ParticleSystem : Component
	{
		public struct Particle
		{
			private Vector3 m_position;
			private float m_lifetime;
			private float m_startLifetime;

			public Vector3 position { get { return m_position; } set { m_position = value; } }
			/// <summary>The time left.</summary>
			public float lifetime { get { return m_lifetime; } set { m_lifetime = value; } }
			public float startLifetime { get { return m_startLifetime; } set { m_startLifetime = value; } }
		}

		/// <summary>
		/// Every emitted particle gets this fixed lifetime; the engine takes it from the system's
		/// configured start lifetime.
		/// </summary>
		private const float StartLifetime = 5f;

		private readonly List<Particle> m_particles = new List<Particle>();
		private bool m_playing = true;
		private bool m_enableEmission = true;
		private float m_playbackSpeed = 1f;
		private float m_lastTime = -1f;

		public bool enableEmission
		{
			get { return m_enableEmission; }
			set { m_enableEmission = value; }
		}

		public float playbackSpeed
		{
			get { return m_playbackSpeed; }
			set
			{
				Age();
				m_playbackSpeed = value;
			}
		}

		/// <summary>Ages the particles by the game time since the last look.</summary>
		private void Age()
		{
			float now = Engine.Time;
			if (m_lastTime >= 0f && m_playing)
				Advance((now - m_lastTime) * m_playbackSpeed);
			m_lastTime = now;
		}

		private void Advance(float t)
		{
			if (t <= 0f)
				return;
			for (int i = m_particles.Count - 1; i >= 0; i--)
			{
				Particle p = m_particles[i];
				p.lifetime -= t;
				if (p.lifetime <= 0f)
					m_particles.RemoveAt(i);
				else
					m_particles[i] = p;
			}
		}

		public void Emit(int count)
		{
			Age();
			for (int i = 0; i < count; i++)
			{
				Particle p = new Particle();
				p.position = transform.position;
				p.startLifetime = StartLifetime;
				p.lifetime = StartLifetime;
				m_particles.Add(p);
			}
		}

		public void Simulate(float t)
		{
			Age();
			Advance(t);
		}

		public int GetParticles(Particle[] particles)
		{
			Age();
			int n = Mathf.Min(particles.Length, m_particles.Count);
			m_particles.CopyTo(0, particles, 0, n);
			return n;
		}

		public void SetParticles(Particle[] particles, int size)
		{
			Age();
			m_particles.Clear();
			for (int i = 0; i < size && i < particles.Length; i++)
				m_particles.Add(particles[i]);
		}

		public void Play()
		{
			Age();
			m_playing = true;
		}

		public void Clear()
		{
			m_particles.Clear();
		}
	}
}
