/*
 * The part of SpeedPatches that reads the game's key rebinding state: HotKeyManager's native
 * _listeningAction, a nullable HotKeyAction that holds a value while the game waits for the key to
 * bind. It is read through the field and class pointers FindListeningActionField looks up.
 */
using GameCore.HotUpdate.Battle.Logic;
using Il2CppInterop.Runtime;

namespace TimeControl.Adapters;

internal static partial class SpeedPatches
{
    /// <summary>
    /// True while the game is waiting for a key to rebind. With no field pointer the state is
    /// unknown and this is false, as FindListeningActionField's log line says.
    /// </summary>
    private static unsafe bool IsRebindingAKey(HotKeyManager keys)
    {
        if (_listeningActionField == System.IntPtr.Zero)
        {
            return false;
        }

        // A nullable value is laid out as its value, then its has-value flag, so the byte after
        // the action tells whether an action is being listened for.
        uint align = 0;
        byte[] value = new byte[IL2CPP.il2cpp_class_value_size(_listeningActionClass, ref align)];
        fixed (byte* buffer = value)
        {
            IL2CPP.il2cpp_field_get_value(keys.Pointer, _listeningActionField, buffer);
        }

        return value.Length > sizeof(HotKeyAction) && value[sizeof(HotKeyAction)] != 0;
    }
}
