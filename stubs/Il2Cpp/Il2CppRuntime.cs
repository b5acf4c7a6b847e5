/*
 * Stand-in for Il2CppInterop.Runtime: class pointers, native field lookups and type objects. The
 * native fields are the managed fields of the stand-in classes, found by name, so a read through a
 * field pointer reads the stand-in object's field.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime;

/// <summary>Native class and field handles.</summary>
public static class IL2CPP
{
    private static readonly Dictionary<nint, Type> Classes = new();
    private static readonly Dictionary<nint, FieldInfo> Fields = new();

    internal static nint ClassOf(Type type)
    {
        lock (Classes)
        {
            foreach (KeyValuePair<nint, Type> known in Classes)
            {
                if (known.Value == type) return known.Key;
            }

            nint pointer = Il2CppObjectBase.NewPointer();
            Classes[pointer] = type;
            return pointer;
        }
    }

    /// <summary>The handle of the named field of the class, or zero when it has none.</summary>
    public static nint GetIl2CppField(nint clazz, string fieldName)
    {
        lock (Classes)
        {
            if (!Classes.TryGetValue(clazz, out Type type)) return IntPtr.Zero;
            FieldInfo field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null) return IntPtr.Zero;
            nint pointer = Il2CppObjectBase.NewPointer();
            Fields[pointer] = field;
            return pointer;
        }
    }

    /// <summary>
    /// The size of a value of the class: a wrapped nullable is its value, then its has-value
    /// flag, padded to four bytes.
    /// </summary>
    public static uint il2cpp_class_value_size(nint klass, ref uint align)
    {
        lock (Classes)
        {
            if (!Classes.TryGetValue(klass, out Type type)) return 0;
            Type value = type.IsGenericType ? type.GetGenericArguments()[0] : type;
            if (value.IsEnum) value = Enum.GetUnderlyingType(value);
            align = 4;
            int size = System.Runtime.InteropServices.Marshal.SizeOf(value);
            return (uint)(type.IsGenericType ? 4 + size : size);
        }
    }

    /// <summary>
    /// Copies the field behind a handle from GetIl2CppField, of the object at the pointer, into
    /// the buffer: a nullable as its value then, right after it, its has-value byte.
    /// </summary>
    public static unsafe void il2cpp_field_get_value(nint obj, nint field, void* value)
    {
        FieldInfo info;
        lock (Classes)
        {
            if (!Fields.TryGetValue(field, out info)) return;
        }

        object boxed = info.GetValue(Il2CppObjectBase.Find(obj));
        byte* bytes = (byte*)value;
        if (boxed != null) *(int*)bytes = Convert.ToInt32(boxed);
        if (Nullable.GetUnderlyingType(info.FieldType) != null) bytes[sizeof(int)] = (byte)(boxed == null ? 0 : 1);
    }
}

/// <summary>The native class pointer of T.</summary>
public static class Il2CppClassPointerStore<T>
{
    /// <summary>The same pointer for the same T.</summary>
    public static nint NativeClassPtr => IL2CPP.ClassOf(typeof(T));
}

/// <summary>Type objects of wrapped classes.</summary>
public static class Il2CppType
{
    /// <summary>The type object of T; equal for the same T.</summary>
    public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.For(typeof(T));
}

/// <summary>Turns managed delegates into wrapped ones.</summary>
public static class DelegateSupport
{
    /// <summary>Wraps the delegate as TIl2Cpp.</summary>
    public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : class
    {
        return (TIl2Cpp)Activator.CreateInstance(typeof(TIl2Cpp), @delegate);
    }
}
