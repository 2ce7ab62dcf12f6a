// Stands in for MonoMod's HookGen hook manager: it rewrites no code; the hooked stand-in methods run through the hooks kept here.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MonoMod.RuntimeDetour.HookGen
{
	public static class HookEndpointManager
	{
		static readonly Dictionary<MethodBase, List<Delegate>> hooks = new();

		public static void Add(MethodBase method, Delegate hookDelegate)
		{
			if (!hooks.TryGetValue(method, out var list))
			{
				hooks[method] = list = new List<Delegate>();
			}
			list.Add(hookDelegate);
		}

		public static void Remove(MethodBase method, Delegate hookDelegate)
		{
			if (hooks.TryGetValue(method, out var list))
			{
				list.Remove(hookDelegate);
			}
		}

		// Runs body on self, each hook wrapping the body and the hooks added before it.
		internal static void Run<T>(MethodBase method, Action<T> body, T self)
		{
			if (hooks.TryGetValue(method, out var list))
			{
				foreach (Action<Action<T>, T> hook in list.ToArray())
				{
					var orig = body;
					body = instance => hook(orig, instance);
				}
			}
			body(self);
		}
	}
}
