// Stands in for the game: its body catalog, skins, language and content.
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
	public enum BodyIndex { }

	public class ResourceAvailability
	{
		bool available;
		Action onAvailable;

		public void CallWhenAvailable(Action callback)
		{
			if (available)
			{
				callback();
			}
			else
			{
				onAvailable += callback;
			}
		}

		public void MakeAvailable()
		{
			available = true;
			onAvailable?.Invoke();
			onAvailable = null;
		}
	}

	public static class BodyCatalog
	{
		public static ResourceAvailability availability = new();
		public static SkinDef[][] skins = Array.Empty<SkinDef[]>();
		static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

		public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(prefab => prefab.name == bodyName);

		public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);

		public static void SetBodyPrefabs(GameObject[] prefabs)
		{
			bodyPrefabs = prefabs;
			skins = prefabs.Select(prefab => prefab.GetComponent<ModelLocator>()?.modelTransform?.gameObject
				.GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>()).ToArray();
			availability.MakeAvailable();
		}
	}

	public class ModelLocator : MonoBehaviour
	{
		public Transform modelTransform;
	}

	public class ModelSkinController : MonoBehaviour
	{
		public SkinDef[] skins;
	}

	public class CharacterModel : MonoBehaviour
	{
		public struct RendererInfo
		{
			public Renderer renderer;
			public Material defaultMaterial;
			public ShadowCastingMode defaultShadowCastingMode;
			public bool ignoreOverlays;
		}
	}

	public class UnlockableDef : ScriptableObject
	{
		public string cachedName;
	}

	public class SkinDef : ScriptableObject
	{
		public struct GameObjectActivation { }
		public struct MinionSkinReplacement { }
		public struct ProjectileGhostReplacement { }

		public struct MeshReplacement
		{
			public Renderer renderer;
			public Mesh mesh;
		}

		public Sprite icon;
		public string nameToken;
		public GameObject rootObject;
		public SkinDef[] baseSkins;
		public UnlockableDef unlockableDef;
		public GameObjectActivation[] gameObjectActivations;
		public CharacterModel.RendererInfo[] rendererInfos;
		public MeshReplacement[] meshReplacements;
		public MinionSkinReplacement[] minionSkinReplacements;
		public ProjectileGhostReplacement[] projectileGhostReplacements;

		// Its own body bakes the skin from its fields, so it throws on a skin whose fields are unset.
		void Awake() => HookEndpointManager.Run<SkinDef>(MethodBase.GetCurrentMethod(), skin => _ = skin.rootObject.transform.children.Count + skin.rendererInfos.Length, this);
	}

	public class Language
	{
		readonly Dictionary<string, string> strings = new();

		// Its own body starts the string table afresh.
		public void LoadStrings() => HookEndpointManager.Run<Language>(MethodBase.GetCurrentMethod(), language => language.strings.Clear(), this);

		public void SetStringByToken(string token, string value) => strings[token] = value;

		public string GetLocalizedStringByToken(string token) => strings.TryGetValue(token, out var value) ? value : token;
	}
}

namespace RoR2.ContentManagement
{
	public static class ContentManager
	{
		public static UnlockableDef[] unlockableDefs = Array.Empty<UnlockableDef>();
	}
}
