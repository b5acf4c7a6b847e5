/*
 * Stand-in for Il2CppInterop's Il2CppObjectBase: every game object wraps a native pointer. Here each
 * object gets its own made-up pointer, and TryCast is a plain managed type test.
 */
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes;

/// <summary>The base of every wrapped game object.</summary>
public class Il2CppObjectBase
{
    private static long _nextPointer = 0x1000;

    /// <summary>Gives the object a fresh pointer of its own.</summary>
    public Il2CppObjectBase()
    {
        Pointer = (nint)Interlocked.Add(ref _nextPointer, 0x10);
    }

    /// <summary>Wraps the given pointer.</summary>
    public Il2CppObjectBase(nint pointer)
    {
        Pointer = pointer == IntPtr.Zero ? (nint)Interlocked.Add(ref _nextPointer, 0x10) : pointer;
    }

    /// <summary>The object's native address.</summary>
    public nint Pointer { get; }

    /// <summary>The object as T, or null when it is not one.</summary>
    public T TryCast<T>() where T : Il2CppObjectBase => this as T;

    /// <summary>Makes a pointer that no object holds yet.</summary>
    public static nint NewPointer() => (nint)Interlocked.Add(ref _nextPointer, 0x10);
}
