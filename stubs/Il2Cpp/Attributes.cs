/*
 * Stand-in for Il2CppInterop's attributes: HideFromIl2Cpp only marks members; nothing reads it here.
 */
using System;

namespace Il2CppInterop.Runtime.Attributes;

/// <summary>Keeps a member out of the IL2CPP type registration.</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor | AttributeTargets.Field)]
public sealed class HideFromIl2CppAttribute : Attribute
{
}
