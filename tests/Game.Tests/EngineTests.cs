using System;
using System.IO;
using StandIn;
using UnityEngine;
using Xunit;

public class EngineTests
{
	[Fact]
	public void SceneComponentRunsThroughTheLifecycle()
	{
		Isolated.Run(typeof(EngineTests), nameof(SceneComponentRunsThroughTheLifecycleBody));
	}

	private static void SceneComponentRunsThroughTheLifecycleBody()
	{
		Engine.Boot(Isolated.DataPath, Isolated.NewUserPath());
		Engine.Scenes["Test"] = new RootSpec[] { new RootSpec("Background", null, typeof(BackgroundScaler)) };
		Engine.LoadScene("Test", false);
		BackgroundScaler scaler = GameObject.Find("Background").GetComponent<BackgroundScaler>();
		scaler.m_ratio = 1f;
		Engine.RunFrame();
		// A 1280x720 screen is wider than a ratio of 1: the background fills by width.
		Assert.Equal(new Vector3(Screen.width, Screen.width, 1f), scaler.transform.localScale);
		Assert.Empty(Engine.Errors);
	}

	[Fact]
	public void StatsReadBackEqualThroughTheDataSerializer()
	{
		Isolated.Run(typeof(EngineTests), nameof(StatsReadBackBody));
	}

	private static void StatsReadBackBody()
	{
		StatManager.Array cache = new StatManager.Array();
		cache.m_name = "item-cache";
		cache.Get<StatManager.Long>("metro|1").Modify(true, 5);
		cache.Get<StatManager.Long>("tram|2").Modify(true, -7);
		StatManager.Long launches = new StatManager.Long();
		launches.m_name = "launches-application";
		launches.Modify(false, 3);
		// Two parts in one file, in blocks of 16 bytes: the second starts where the first ends.
		MemoryStream stream = new MemoryStream();
		DataSerializer.SerializeArray<StatManager.StatBase>(stream, false, 16, GameState.FILE_VERSION, null, new StatManager.StatBase[] { cache, launches, cache });
		DataSerializer.Serialize(stream, false, 16, GameState.FILE_VERSION, null, launches);
		stream = new MemoryStream(stream.ToArray());
		StatManager.StatBase[] stats = DataSerializer.DeserializeArray<StatManager.StatBase>(stream, false, 16, null);
		StatManager.Long second = (StatManager.Long)DataSerializer.Deserialize(stream, false, 16, null);
		// One object written twice reads back as one.
		Assert.Same(stats[0], stats[2]);
		StatManager.Array readCache = (StatManager.Array)stats[0];
		Assert.Equal("item-cache", readCache.m_name);
		Assert.Equal(new string[] { "metro|1", "tram|2" }, new System.Collections.Generic.List<string>(readCache.m_items.Keys).ToArray());
		Assert.Equal(5L, ((StatManager.Long)readCache.m_items["metro|1"]).m_max);
		Assert.Equal(-7L, ((StatManager.Long)readCache.m_items["tram|2"]).m_min);
		Assert.Equal("launches-application 3", stats[1].m_name + " " + ((StatManager.Long)stats[1]).m_value);
		Assert.Equal(3L, second.m_value);
	}

	[Fact]
	public void FixedMathIsExactWhereTheSimulationNeedsIt()
	{
		// Square roots round down, also just below a square and at the largest root.
		Assert.Equal(0, FixedMath.Sqrt(-5));
		Assert.Equal(1023, FixedMath.Sqrt(1024L * 1024 - 1));
		Assert.Equal(1024, FixedMath.Sqrt(1024L * 1024));
		Assert.Equal(int.MaxValue - 1, FixedMath.Sqrt((long)int.MaxValue * int.MaxValue - 1));
		// Quarter turns are exact, and Atan2 turns (sin, cos) back into the angle.
		Assert.Equal(1024, FixedMath.Sin(16384, 1024));
		Assert.Equal(0, FixedMath.Cos(16384, 1024));
		Assert.Equal(-1024, FixedMath.Cos(32768, 1024));
		for (int angle = 0; angle < 65536; angle += 997)
		{
			FixedVector2D direction = new FixedVector2D(FixedMath.Sin(angle, 1 << 20), FixedMath.Cos(angle, 1 << 20));
			Assert.InRange(((FixedMath.Atan2(direction) - angle + 32768) & 65535) - 32768, -1, 1);
		}
		// A curve starts at a, ends at d, and leaves a along b - a and reaches d along d - c.
		FixedVector3D a = new FixedVector3D(0, 0, 0);
		FixedVector3D b = new FixedVector3D(1024, 0, 0);
		FixedVector3D c = new FixedVector3D(2048, 512, 1024);
		FixedVector3D d = new FixedVector3D(2048, 512, 3072);
		Assert.Equal(a, FixedMath.BezierPosition3D(a, b, c, d, 0));
		Assert.Equal(d, FixedMath.BezierPosition3D(a, b, c, d, 32768));
		Assert.Equal(b - a, FixedMath.BezierTangent3D(a, b, c, d, 0));
		Assert.Equal(d - c, FixedMath.BezierTangent3D(a, b, c, d, 32768));
		FixedVector2D v = new FixedVector2D(3000, -4000);
		Assert.Equal(5000, FixedMath.Normalize2D(ref v, 1024));
		Assert.Equal(new FixedVector2D(614, -819), v);
	}

	[Fact]
	public void RandomNumbersFollowTheSeedAlone()
	{
		// The lockstep multiplayer rests on this: one seed, one sequence, on every machine.
		ulong seed1 = FixedMath.CalculateSeed(42);
		ulong seed2 = FixedMath.CalculateSeed(42);
		Assert.NotEqual(seed1, FixedMath.CalculateSeed(43));
		bool lowest = false;
		bool highest = false;
		for (int i = 0; i < 1000; i++)
		{
			int r = FixedMath.Random(ref seed1, -3, 3);
			Assert.Equal(r, FixedMath.Random(ref seed2, -3, 3));
			Assert.InRange(r, -3, 3);
			lowest |= r == -3;
			highest |= r == 3;
			Assert.InRange(FixedMath.Random(ref seed1, 10u), 0, 9);
			FixedMath.Random(ref seed2, 10u);
		}
		Assert.True(lowest && highest);
	}
}
