// The hosts' part: the game's shader, BepInEx adding the plugin, Unity starting it, the game's catalog and strings.
using System;
using System.Linq;
using System.Reflection;
using DKLoaderSkin;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

// The plugin starts before the catalog is filled, so its setup is in place when SetBodyPrefabs
// runs the availability callbacks.
Host.StartPlugin();
var body = Host.LoaderBody(3);
// Copies the body's controller skins into BodyCatalog.skins, then marks the catalog available.
BodyCatalog.SetBodyPrefabs(new[] { body });
var language = new Language();
language.LoadStrings();

// The model has no Renderer of its own, so this lists the LoaderMesh children in the order they
// were parented.
var renderers = body.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponentsInChildren<Renderer>(true);
foreach (var skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)])
{
	Console.WriteLine($"{skin.name}: {language.GetLocalizedStringByToken(skin.nameToken)}, icon {skin.icon?.name ?? "none"}");
	foreach (var renderer in renderers)
	{
		// Null rendererInfos, or no entry for this renderer (FirstOrDefault then gives a default
		// struct), leaves material null, which prints as own.
		var material = skin.rendererInfos?.FirstOrDefault(info => info.renderer == renderer).defaultMaterial;
		// A replacement with a null mesh prints none; a renderer with no replacement prints own.
		var mesh = skin.meshReplacements?.Where(replacement => replacement.renderer == renderer).Select(replacement => replacement.mesh?.name ?? "none").FirstOrDefault();
		Console.WriteLine($"  {renderer.gameObject.name}: material {material?.name ?? "own"}, shader {material?.shader?.name ?? "own"}, mesh {mesh ?? "own"}");
	}
}

public static class Host
{
	public static void StartPlugin()
	{
		Addressables.assets["RoR2/Base/Shaders/HGStandard.shader"] = new Shader { name = "HGStandard" };
		var plugin = new GameObject("BepInEx_Manager").AddComponent<DKLoaderSkinPlugin>();
		// Unity would call the private Start itself; here it is invoked by reflection.
		typeof(DKLoaderSkinPlugin).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(plugin, null);
	}

	// The game's LoaderBody: a model locator, and a model with one default skin and its renderers.
	public static GameObject LoaderBody(int rendererCount)
	{
		var body = new GameObject("LoaderBody");
		var model = new GameObject("mdlLoader");
		body.AddComponent<ModelLocator>().modelTransform = model.transform;
		model.AddComponent<ModelSkinController>().skins = new[] { new SkinDef { name = "skinLoaderDefault", nameToken = "LOADER_SKIN_DEFAULT_NAME" } };
		// LoaderBody(3) is the full body; the tests pass 2 to get the Renderer Infos failure.
		for (var i = 0; i < rendererCount; i++)
		{
			var child = new GameObject($"LoaderMesh{i}");
			child.AddComponent<Renderer>();
			child.transform.SetParent(model.transform);
		}
		return body;
	}
}
