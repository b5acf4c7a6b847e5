/*
 * Stand-in for BepInEx's IL2CPP helpers namespace, which the plug-in imports; it uses none of its
 * members.
 */
namespace BepInEx.Unity.IL2CPP.Utils;

/// <summary>Helpers for components; none are called here.</summary>
public static class MonoBehaviourExtensions
{
}
