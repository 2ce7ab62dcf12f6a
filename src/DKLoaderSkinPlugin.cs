/*
 * Adds two extra skins to the RoR2 Loader body from an asset bundle embedded in the plugin
 * assembly. Start loads the bundle into the static assetBundle field, gives two bundled materials
 * the game's HGStandard shader, hooks Language.LoadStrings to register the skin name tokens, and
 * defers skin building until BodyCatalog is available. The two skin builders run while
 * SkinDef.Awake is hooked to a no-op, and the hook is removed afterwards. Each builder creates a
 * SkinDef, appends it to the model's ModelSkinController.skins and writes that grown array back
 * into BodyCatalog.skins.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using MonoMod.RuntimeDetour.HookGen;
using BepInEx;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.AddressableAssets;

namespace DKLoaderSkin
{
	[BepInPlugin("com.Garbenex.DKLoaderSkin", "DKLoaderSkin", "1.0.0")]
	public class DKLoaderSkinPlugin : BaseUnityPlugin
	{
		/// <summary>
		/// Set once in Start; the shader replacement and both skin builders read it with the
		/// null-forgiving operator, so Start must have run first.
		/// </summary>
		private static AssetBundle? assetBundle;
		
		internal static DKLoaderSkinPlugin Instance { get; private set; }
		/// <summary>
		/// Stays null until Start assigns Instance.
		/// </summary>
		internal static BepInEx.Logging.ManualLogSource? InstanceLogger => Instance?.Logger;

		/// <summary>
		/// Each material that LoadMaterialsWithReplacedShader gives the game shader is added here.
		/// </summary>
		private static readonly List<Material> materialsWithRoRShader = new();

		private void Start()
		{
			Instance = this;
			
			// The name must match the embedded resource's manifest name; the using block disposes
			// the stream once LoadFromStream returns.
			using (var bundleStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("DKLoaderSkin.garbenexdkloaderskin"))
			{
				assetBundle = AssetBundle.LoadFromStream(bundleStream);
			}

			// FindBodyPrefab and FindBodyIndex need the catalog filled, so skin building waits for
			// this callback instead of running in Start.
			BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

			// An on-hook whose delegate takes the original method and the instance, so
			// LanguageLoadStrings decides when the game's own loading runs.
			HookEndpointManager.Add(
				typeof(Language).GetMethod(nameof(Language.LoadStrings)),
				new Action<Action<Language>, Language>(LanguageLoadStrings)
			);
            
			ReplaceShaders();
		}

		private static void ReplaceShaders()
		{
			LoadMaterialsWithReplacedShader(
				"RoR2/Base/Shaders/HGStandard.shader",
				"Assets/Resources/DKMaterial.mat",
				"Assets/Resources/DKBlackMaterial.mat"
			);
		}
        
		private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
		{
			// WaitForCompletion blocks until the addressable shader has loaded, so the loop below
			// always assigns the loaded shader.
			var shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

			foreach (var materialPath in materialPaths)
			{
				var material = assetBundle!.LoadAsset<Material>(materialPath);
				// Changes the shader on the bundle's material, so a later LoadAsset of the same
				// path in a skin builder can pick up this shader.
				material.shader = shader;
				materialsWithRoRShader.Add(material);
			}
		}

		private static void LanguageLoadStrings(Action<Language> orig, Language self)
		{
			// The game's strings load first; the tokens set below come after them.
			orig(self);

			self.SetStringByToken("GARBENEX_SKIN_DKMODDEF_NAME", "DonkeyKong");
			self.SetStringByToken("GARBENEX_SKIN_DKBLACK_NAME", "DonkeyKong");
		}

		// Stops SkinDef Awake from Running
		static void Nothing(Action<SkinDef> orig, SkinDef self) { }
		
		private static void BodyCatalogInit()
		{
			// Awake is non-public, so the lookup needs Instance and NonPublic flags.
			var awakeMethodInfo = typeof(SkinDef).GetMethod("Awake", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

			// While this hook is active, SkinDef.Awake runs the empty Nothing instead, so
			// CreateInstance in the builders yields SkinDefs whose Awake has not run before their
			// fields are set.
			HookEndpointManager.Add(
				awakeMethodInfo,
				(Action<Action<SkinDef>, SkinDef>)Nothing
			);

			AddLoaderBodyDKModDefSkin();
			AddLoaderBodyDKBlackSkin();

			// Both casts build delegates over the same static method; delegates with the same
			// method and target compare equal, so this removes the hook added above.
			HookEndpointManager.Remove(
				awakeMethodInfo,
				(Action<Action<SkinDef>, SkinDef>)Nothing
			);
		}

		/// <summary>
		/// Carries the label of the field being set as Message and the original error as
		/// InnerException, so the builders can log which field failed.
		/// </summary>
		class FieldException : Exception
		{
			public FieldException(string message, Exception innerException) : base(message, innerException) { }
		}

		// Add Loader Body DKModDef Skin
		static void AddLoaderBodyDKModDefSkin()
		{
			var targetName = "LoaderBody";
			string skinName = "DKModDef";

			try
			{
				var bodyPrefab = BodyCatalog.FindBodyPrefab(targetName);

				// Unity's bool conversion treats both null and destroyed objects as false.
				if (!bodyPrefab)
				{
					InstanceLogger!.LogWarning($"Failed to add \"{skinName}\" skin because \"{targetName}\" doesn't exist");

					return;
				}

				var modelLocator = bodyPrefab.GetComponent<ModelLocator>();

				if (!modelLocator)
				{
					InstanceLogger!.LogWarning($"Failed to add \"{skinName}\" skin to \"{targetName}\" because it doesn't have \"ModelLocator\" component");

					return;
				}

				var modelTransform = modelLocator.modelTransform.gameObject;
				// The controller is looked up only when the model object exists; otherwise the
				// null falls into the check below.
				var skinController = modelTransform ? modelTransform.GetComponent<ModelSkinController>() : null;

				if (!skinController)
				{
					InstanceLogger!.LogWarning($"Failed to add \"{skinName}\" skin to \"{targetName}\" because it doesn't have \"ModelSkinController\" component");

					return;
				}

				// Passing true includes inactive renderers. Indices 0 to 2 are used below, so the
				// order here decides which renderer gets the new mesh and material.
				var renderers = modelTransform.GetComponentsInChildren<Renderer>(true);

				var skin = ScriptableObject.CreateInstance<SkinDef>();

				TryCatchThrow("Icon", () => skin.icon = assetBundle!.LoadAsset<Sprite>("Assets\\SkinMods\\DKLoaderSkin\\Icons\\DKModDefIcon.png"));

				skin.name = skinName;
				skin.nameToken = "GARBENEX_SKIN_DKMODDEF_NAME";
				skin.rootObject = modelTransform;

				// The skin builds on the controller's first skin, index 0.
				TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[]
				{
					skinController.skins[0]
				});

				// FirstOrDefault leaves unlockableDef null when no unlockable has that cachedName.
				TryCatchThrow("Unlockable Name", () => skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "DonkeyKong"));
				TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());

				// Only renderers[2] gets a material, the bundle's DKMaterial.
				TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
				{
					new CharacterModel.RendererInfo
					{
						defaultMaterial = assetBundle!.LoadAsset<Material>("Assets/Resources/DKMaterial.mat"),
						defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
						renderer = renderers[2]
					}
				});

				// renderers[0] and renderers[1] get a null mesh, while renderers[2] gets the
				// bundled Monke mesh.
				TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
				{
					new SkinDef.MeshReplacement
					{
						mesh = null,
						renderer = renderers[0]
					},
					new SkinDef.MeshReplacement
					{
						mesh = null,
						renderer = renderers[1]
					},
					new SkinDef.MeshReplacement
					{
						mesh = assetBundle!.LoadAsset<Mesh>("Assets\\SkinMods\\DKLoaderSkin\\Meshes\\Monke.mesh"),
						renderer = renderers[2]
					}
				});

				TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
				TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

				// Array.Resize allocates a new array and writes it back through ref; for example,
				// 3 skins become 4 and the new skin goes in index 3.
				Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
				skinController.skins[skinController.skins.Length - 1] = skin;

				// BodyCatalog keeps its own array per body index, so it is pointed at the
				// controller's resized array.
				BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
			}
            catch (FieldException fieldEx)
            {
				// This catch must come before the general one because FieldException derives from
				// Exception; it logs the field label and the inner cause.
				InstanceLogger!.LogWarning($"Failed to add \"{skinName}\" skin to \"{targetName}\"");
				InstanceLogger.LogWarning($"Field causing issue: {fieldEx.Message}");
				InstanceLogger.LogError(fieldEx.InnerException);
			}
			catch (Exception ex)
            {
				// Reached by errors outside the wrapped assignments, such as the lookups or the
				// skins array writes.
				InstanceLogger!.LogWarning($"Failed to add \"{skinName}\" skin to \"{targetName}\"");
				InstanceLogger.LogError(ex);
			}
		}

		// Add Loader Body DKBlack Skin
		static void AddLoaderBodyDKBlackSkin()
		{
			// Same steps as AddLoaderBodyDKModDefSkin; only the skin name, icon, name token and
			// material differ.
			var targetName = "LoaderBody";
			var skinName = "DKBlack";

			try
			{
				var bodyPrefab = BodyCatalog.FindBodyPrefab(targetName);

				if (!bodyPrefab)
				{
					InstanceLogger!.LogWarning($"Failed to add \"{skinName}\" skin because \"{targetName}\" doesn't exist");

					return;
				}

				var modelLocator = bodyPrefab.GetComponent<ModelLocator>();

				if (!modelLocator)
				{
					InstanceLogger!.LogWarning($"Failed to add \"{skinName}\" skin to \"{targetName}\" because it doesn't have \"ModelLocator\" component");

					return;
				}

				var modelTransform = modelLocator.modelTransform.gameObject;
				var skinController = modelTransform ? modelTransform.GetComponent<ModelSkinController>() : null;

				if (!skinController)
				{
					InstanceLogger!.LogWarning($"Failed to add \"{skinName}\" skin to \"{targetName}\" because it doesn't have \"ModelSkinController\" component");

					return;
				}

				var renderers = modelTransform.GetComponentsInChildren<Renderer>(true);

				var skin = ScriptableObject.CreateInstance<SkinDef>();

				TryCatchThrow("Icon", () => skin.icon = assetBundle!.LoadAsset<Sprite>("Assets\\SkinMods\\DKLoaderSkin\\Icons\\DKBlackIcon.png"));

				skin.name = skinName;
				skin.nameToken = "GARBENEX_SKIN_DKBLACK_NAME";
				skin.rootObject = modelTransform;
				
				TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[]
				{
					skinController.skins[0]
				});

				TryCatchThrow("Unlockable Name", () => skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "DonkeyKong"));
				TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());
				
				TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
				{
					new CharacterModel.RendererInfo
					{
						// The bundle's DKBlackMaterial, which LoadMaterialsWithReplacedShader
						// gives the game shader.
						defaultMaterial = assetBundle!.LoadAsset<Material>("Assets/Resources/DKBlackMaterial.mat"),
						defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
						renderer = renderers[2]
					}
				});
				
				TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
				{
					new SkinDef.MeshReplacement
					{
						mesh = null,
						renderer = renderers[0]
					},
					new SkinDef.MeshReplacement
					{
						mesh = null,
						renderer = renderers[1]
					},
					new SkinDef.MeshReplacement
					{
						mesh = assetBundle!.LoadAsset<Mesh>("Assets\\SkinMods\\DKLoaderSkin\\Meshes\\Monke.mesh"),
						renderer = renderers[2]
					}
				});

				TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
				TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

				Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
				skinController.skins[skinController.skins.Length - 1] = skin;

				// Overwrites the catalog entry again, so it reflects both skins once both builders
				// have run.
				BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
			}
            catch (FieldException fieldEx)
            {
				InstanceLogger!.LogWarning($"Failed to add \"{skinName}\" skin to \"{targetName}\"");
				InstanceLogger.LogWarning($"Field causing issue: {fieldEx.Message}");
				InstanceLogger.LogError(fieldEx.InnerException);
            }
			catch (Exception ex)
			{
				InstanceLogger!.LogWarning($"Failed to add \"{skinName}\" skin to \"{targetName}\"");
				InstanceLogger.LogError(ex);
			}
		}

		// Helper method
		static void TryCatchThrow(string message, Action? action)
        {
			try
            {
				// A null action does nothing; any exception from the action is caught below.
				action?.Invoke();
            }
			catch(Exception ex)
            {
				// Rethrown as FieldException with the field label, so only the outer
				// FieldException catch in the builders handles it.
				throw new FieldException(message, ex);
            }
        }
	}
}
