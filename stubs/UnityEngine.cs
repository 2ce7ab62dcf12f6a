// Stands in for the Unity engine: game objects, components and assets, with nothing drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
	public class Object
	{
		public string name;

		/// <summary>
		/// Unity's operator also gives false for a destroyed object; this stub only checks for
		/// null.
		/// </summary>
		public static implicit operator bool(Object o) => o != null;
	}

	public class GameObject : Object
	{
		public Transform transform;
		readonly List<Component> components = new();

		public GameObject(string name)
		{
			this.name = name;
			transform = AddComponent<Transform>();
		}

		public T AddComponent<T>() where T : Component, new()
		{
			var component = new T { gameObject = this };
			components.Add(component);
			return component;
		}

		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

		/// <summary>
		/// includeInactive is ignored here; Unity leaves out inactive children when it is false.
		/// </summary>
		public T[] GetComponentsInChildren<T>(bool includeInactive) => components.OfType<T>()
			.Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
	}

	public class Component : Object
	{
		public GameObject gameObject;
	}

	public class Transform : Component
	{
		public readonly List<Transform> children = new();

		/// <summary>
		/// Unity also removes the transform from its old parent; this stub only appends, so a
		/// second SetParent leaves it under both.
		/// </summary>
		public void SetParent(Transform parent) => parent.children.Add(this);
	}

	public class MonoBehaviour : Component { }
	public class Renderer : Component { }
	public class Shader : Object { }
	public class Mesh : Object { }
	public class Sprite : Object { }

	public class Material : Object
	{
		public Shader shader;
	}

	public class ScriptableObject : Object
	{
		// Runs the new instance's private Awake at once, as Unity does.
		public static T CreateInstance<T>() where T : ScriptableObject, new()
		{
			var instance = new T();
			typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(instance, null);
			return instance;
		}
	}

	// The placeholder bundle is text, one asset path a line; each asset is made blank on its first load.
	public class AssetBundle : Object
	{
		readonly Dictionary<string, Object> assets = new(StringComparer.OrdinalIgnoreCase);

		public static AssetBundle LoadFromStream(Stream stream)
		{
			var bundle = new AssetBundle();
			foreach (var path in new StreamReader(stream).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries))
			{
				bundle.assets[path.Trim()] = null;
			}
			return bundle;
		}

		public T LoadAsset<T>(string name) where T : Object, new()
		{
			name = name.Replace('\\', '/');
			if (!assets.TryGetValue(name, out var asset))
			{
				return null;
			}
			return (T)(assets[name] = asset ?? new T { name = Path.GetFileNameWithoutExtension(name) });
		}
	}
}

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.AddressableAssets
{
	public static class Addressables
	{
		// The game's assets by key, which the game puts in.
		public static readonly Dictionary<string, Object> assets = new();

		public static AsyncOperationHandle<T> LoadAssetAsync<T>(string key) where T : Object =>
			new AsyncOperationHandle<T>(assets.TryGetValue(key, out var asset) ? (T)asset : null);
	}
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
	public struct AsyncOperationHandle<T>
	{
		readonly T result;

		public AsyncOperationHandle(T result) => this.result = result;

		public T WaitForCompletion() => result;
	}
}
