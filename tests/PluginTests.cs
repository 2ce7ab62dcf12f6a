/*
 * Checks the DKLoaderSkin plugin against the stubbed game. Start must give the bundle's two
 * materials the game's HGStandard shader, and the two DK skins must follow the Loader's default
 * skin with their renderer, mesh, icon, unlock and base-skin fields. Their names must survive
 * every reload of the strings, and each broken body must log a warning and add no skin.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DKLoaderSkin;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using Xunit;

// The plugin, the catalog and the hook manager keep static state, so these run one at a time in one class.
public class PluginTests
{
	// Starts the plugin before the catalog is available, then has the game fill the catalog.
	static void Run(params GameObject[] bodies)
	{
		// Without this, the availability set by an earlier SetBodyPrefabs stays on, and callbacks
		// would run at once, before these bodies are in the catalog.
		BodyCatalog.availability = new ResourceAvailability();
		Host.StartPlugin();
		BodyCatalog.SetBodyPrefabs(bodies);
	}

	[Fact]
	public void StartSetsTheGameShaderOnTheBundleMaterials()
	{
		Host.StartPlugin();
		// Reads the plugin's private static field; the stub bundle keeps each asset it makes, so
		// LoadAsset returns the same material the plugin changed.
		var bundle = (AssetBundle)typeof(DKLoaderSkinPlugin).GetField("assetBundle", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
		var shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
		Assert.Same(shader, bundle.LoadAsset<Material>("Assets/Resources/DKMaterial.mat").shader);
		Assert.Same(shader, bundle.LoadAsset<Material>("Assets/Resources/DKBlackMaterial.mat").shader);
	}

	[Fact]
	public void SkinsComeAfterTheDefaultSkin()
	{
		var unlockable = new UnlockableDef { cachedName = "DonkeyKong" };
		// A differently named entry comes first, so the unlockableDef check shows the match goes
		// by cachedName, not by position.
		ContentManager.unlockableDefs = new[] { new UnlockableDef { cachedName = "Other" }, unlockable };
		var body = Host.LoaderBody(3);
		var model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
		var defaultSkin = model.GetComponent<ModelSkinController>().skins[0];
		Run(body);

		var skins = model.GetComponent<ModelSkinController>().skins;
		// SetBodyPrefabs copied the controller's array before running the callbacks, so this holds
		// only if the new array was put in both places.
		Assert.Same(skins, BodyCatalog.skins[0]);
		Assert.Equal(new[] { "skinLoaderDefault", "DKModDef", "DKBlack" }, skins.Select(skin => skin.name));
		var renderers = model.GetComponentsInChildren<Renderer>(true);
		foreach (var (skin, material) in new[] { (skins[1], "DKMaterial"), (skins[2], "DKBlackMaterial") })
		{
			Assert.Equal($"GARBENEX_SKIN_{skin.name.ToUpper()}_NAME", skin.nameToken);
			Assert.Equal($"{skin.name}Icon", skin.icon.name);
			Assert.Same(model, skin.rootObject);
			Assert.Same(defaultSkin, Assert.Single(skin.baseSkins));
			Assert.Same(unlockable, skin.unlockableDef);
			var info = Assert.Single(skin.rendererInfos);
			Assert.Equal((renderers[2], material, ShadowCastingMode.On), (info.renderer, info.defaultMaterial.name, info.defaultShadowCastingMode));
			Assert.Equal(renderers, skin.meshReplacements.Select(replacement => replacement.renderer));
			// Every renderer gets a replacement, but only the third gets a mesh, named Monke.
			Assert.Equal(new[] { null, null, "Monke" }, skin.meshReplacements.Select(replacement => replacement.mesh?.name));
			Assert.Empty(skin.gameObjectActivations);
			Assert.Empty(skin.minionSkinReplacements);
			Assert.Empty(skin.projectileGhostReplacements);
		}
		// Once the skins are built, SkinDef.Awake runs its own body again, which fails on a blank skin.
		Assert.Throws<TargetInvocationException>(() => ScriptableObject.CreateInstance<SkinDef>());
	}

	[Fact]
	public void NamesAreSetAfterEachLoadOfTheStrings()
	{
		Host.StartPlugin();
		var language = new Language();
		language.SetStringByToken("STALE", "stale");
		language.LoadStrings();
		// The second load clears the table again, so the DK names are present only if they are set
		// after each load.
		language.LoadStrings();
		// The game's own load ran too: it starts the table afresh.
		Assert.Equal("STALE", language.GetLocalizedStringByToken("STALE"));
		Assert.Equal("DonkeyKong", language.GetLocalizedStringByToken("GARBENEX_SKIN_DKMODDEF_NAME"));
		Assert.Equal("DonkeyKong", language.GetLocalizedStringByToken("GARBENEX_SKIN_DKBLACK_NAME"));
	}

	[Fact]
	public void FailuresAreLoggedAndAddNoSkin()
	{
		var noLocator = new GameObject("LoaderBody");
		var noController = new GameObject("LoaderBody");
		noController.AddComponent<ModelLocator>().modelTransform = new GameObject("mdlLoader").transform;
		var noModel = new GameObject("LoaderBody");
		noModel.AddComponent<ModelLocator>();
		// Each case breaks one step: the wrong body name, no ModelLocator, no ModelSkinController,
		// too few renderers, or a null modelTransform.
		var cases = new (GameObject Body, string Warning)[]
		{
			(new GameObject("CommandoBody"), "skin because \"LoaderBody\" doesn't exist"),
			(noLocator, "doesn't have \"ModelLocator\" component"),
			(noController, "doesn't have \"ModelSkinController\" component"),
			(Host.LoaderBody(2), "Field causing issue: Renderer Infos"),
			(noModel, "NullReferenceException"),
		};
		foreach (var (body, warning) in cases)
		{
			var log = new StringWriter();
			// The stub logger writes to the console, so the output is captured here.
			Console.SetOut(log);
			Run(body);
			// Splitting on the text gives one more piece than it has matches, so three pieces mean
			// exactly two matches.
			Assert.Equal(2, log.ToString().Split(warning).Length - 1);
			Assert.DoesNotContain(BodyCatalog.skins.SelectMany(skins => skins), skin => skin.name.StartsWith("DK"));
		}
	}
}
