// Stands in for BepInEx, the loader that puts the plugin on a game object and gives it a log.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public string Name { get; }

		public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected Logging.ManualLogSource Logger { get; }

		protected BaseUnityPlugin() => Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		readonly string sourceName;

		public ManualLogSource(string sourceName) => this.sourceName = sourceName;

		public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");

		public void LogError(object data) => Console.WriteLine($"[Error:{sourceName}] {data}");
	}
}
