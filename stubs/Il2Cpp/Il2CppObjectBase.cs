/*
 * Stand-in for Il2CppInterop's Il2CppObjectBase: every game object wraps a native pointer. Here each
 * object gets its own made-up pointer, found again through Find, and TryCast is a plain managed
 * type test.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes;

/// <summary>The base of every wrapped game object.</summary>
public class Il2CppObjectBase
{
    private static long _nextPointer = 0x1000;
    private static readonly Dictionary<nint, WeakReference<Il2CppObjectBase>> Live = new();

    /// <summary>Gives the object a fresh pointer of its own.</summary>
    public Il2CppObjectBase()
    {
        Pointer = (nint)Interlocked.Add(ref _nextPointer, 0x10);
        Remember();
    }

    /// <summary>Wraps the given pointer.</summary>
    public Il2CppObjectBase(nint pointer)
    {
        Pointer = pointer == IntPtr.Zero ? (nint)Interlocked.Add(ref _nextPointer, 0x10) : pointer;
        Remember();
    }

    /// <summary>The object's native address.</summary>
    public IntPtr Pointer { get; }

    /// <summary>The object as T, or null when it is not one.</summary>
    public T TryCast<T>() where T : Il2CppObjectBase => this as T;

    /// <summary>The live object at the pointer, or null.</summary>
    public static Il2CppObjectBase Find(nint pointer)
    {
        lock (Live)
        {
            return Live.TryGetValue(pointer, out WeakReference<Il2CppObjectBase> found) && found.TryGetTarget(out Il2CppObjectBase target) ? target : null;
        }
    }

    private void Remember()
    {
        lock (Live)
        {
            Live[Pointer] = new WeakReference<Il2CppObjectBase>(this);
        }
    }

    /// <summary>Makes a pointer that no object holds yet.</summary>
    public static nint NewPointer() => (nint)Interlocked.Add(ref _nextPointer, 0x10);
}
