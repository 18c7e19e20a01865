// The platform behind the ownership check (the check's refusal itself: StartTests): what rests on
// the platform (its workshop, the in-game store) answers no.
using System;
using System.Collections;
using System.IO;
using System.Threading;
using StandIn;
using UnityEngine;
using Xunit;

public class PlatformTests
{
	private static bool s_done;

	private static IEnumerator Purchase(PrilalioServices services, PrilalioServices.InitTxn txn)
	{
		yield return services.StartCoroutine(services.PostInitTxn(txn, "en", new int[] { 1 }, new string[] { "Custom metro" }));
		s_done = true;
	}

	[Fact]
	public void StoreRequestEndsUnpaid()
	{
		Isolated.Run(typeof(PlatformTests), nameof(StoreBody));
	}

	private static void StoreBody()
	{
		Game.ToMainMenu();
		PrilalioServices.InitTxn txn = new PrilalioServices.InitTxn();
		PrilalioServices.instance.StartCoroutine(Purchase(PrilalioServices.instance, txn));
		// The store's server is out of reach: the request fails as an unreachable host's does.
		for (int i = 0; i < 4000 && !s_done; i++)
		{
			Game.Frames(1);
			Thread.Sleep(10);
		}
		Assert.True(s_done);
		Assert.NotEqual("OK", txn.result);
		// Even an authorized answer from the platform completes no order: the store's server
		// finalizes none.
		PigsManager.instance.FinalizeOrder(0u, 1uL, true);
		bool failed = false;
		for (int i = 0; i < 4000 && !failed; i++)
		{
			Game.Frames(1);
			Thread.Sleep(10);
			failed = PigsManager.instance.CheckoutFailed;
		}
		Assert.True(failed);
		Assert.False(PigsManager.instance.OwnItem("cim2.custom_metro", 0));
	}

	[Fact]
	public void SharingToTheWorkshopRefuses()
	{
		Isolated.Run(typeof(PlatformTests), nameof(SharingBody));
	}

	private static void SharingBody()
	{
		Game.ToMainMenu();
		string user = Application.persistentDataPath;
		Directory.CreateDirectory(Path.Combine(user, "Rulesets"));
		RulesetData.SaveToFile(new RulesetData(), "Fast", true);
		ShareDialog prefab = Placeholders.Prefab("ShareDialog", new Type[] { typeof(ShareDialog) }).GetComponent<ShareDialog>();
		prefab.CreateInstance(GameObject.FindWithTag("MainMenu"), "filename=" + user + "/Rulesets/Fast.ruleset,type=ruleset");
		Game.Frames(1);
		Assert.Contains("ShareDialog(Clone)/nameInput: Fast\n", Game.Screen);
		Game.Do("text ShareDialog(Clone)/nameInput Fast|rules", "click ShareDialog(Clone)/okButton");
		Assert.Contains(": " + Locale.Get("GUI_dialog-invalidsharetitle"), Game.Screen);
		Assert.Empty(SteamManager.instance.PublishedFiles);
		Game.Do("text ShareDialog(Clone)/nameInput Fast rules", "click ShareDialog(Clone)/okButton");
		Assert.DoesNotContain("ShareDialog", Game.Screen);
		// The platform takes no file: the share fails, and nothing is published.
		Assert.Equal(-1, SteamManager.instance.PublishedFiles[0uL].m_publishState);
		Assert.Empty(CloudManager.instance.GetWorkshopFiles("ruleset"));
		Assert.False(Directory.Exists(Path.Combine(user, "Workshop")));
		Assert.DoesNotContain(Engine.Errors, delegate(string e) { return e.Contains("Exception"); });
	}
}
