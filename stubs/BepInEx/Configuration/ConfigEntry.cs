/*
 * Stand-in for BepInEx's setting entries: a typed value with its definition and description.
 * Setting a new value saves the file and raises SettingChanged; text is read and written in the
 * invariant culture (enums by name).
 */
using System;
using System.Globalization;

namespace BepInEx.Configuration;

/// <summary>A setting in a settings file, of any type.</summary>
public abstract class ConfigEntryBase
{
    private protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType,
        object defaultValue, ConfigDescription description)
    {
        ConfigFile = file;
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description ?? new ConfigDescription("");
    }

    /// <summary>The file holding the setting.</summary>
    public ConfigFile ConfigFile { get; }

    /// <summary>Its section and key.</summary>
    public ConfigDefinition Definition { get; }

    /// <summary>Its description and accepted values.</summary>
    public ConfigDescription Description { get; }

    /// <summary>The type of its value.</summary>
    public Type SettingType { get; }

    /// <summary>The value it has when the file gives none.</summary>
    public object DefaultValue { get; }

    /// <summary>The value as an object.</summary>
    public abstract object BoxedValue { get; set; }

    /// <summary>Raised after the value changed.</summary>
    public event EventHandler SettingChanged;

    /// <summary>The value as it is written in the file.</summary>
    public string GetSerializedValue() => ToText(BoxedValue);

    /// <summary>Reads the value from its text; text that does not parse is logged and ignored.</summary>
    public void SetSerializedValue(string value)
    {
        object parsed;
        try
        {
            parsed = Parse(value, SettingType);
        }
        catch (Exception e) when (e is FormatException or ArgumentException or OverflowException or InvalidCastException)
        {
            ConfigFile.Warn($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            return;
        }
        BoxedValue = parsed;
    }

    /// <summary>The value within the accepted values.</summary>
    protected object ClampValue(object value) => Description.AcceptableValues?.Clamp(value) ?? value;

    /// <summary>Saves the file when it saves on every change, then tells the listeners.</summary>
    protected void OnSettingChanged()
    {
        if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
        SettingChanged?.Invoke(this, EventArgs.Empty);
    }

    internal static object Parse(string text, Type type)
    {
        if (type == typeof(string)) return text ?? "";
        text = (text ?? "").Trim();
        if (type.IsEnum) return Enum.Parse(type, text, true);
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    internal static string ToText(object value) => value switch
    {
        null => "",
        bool flag => flag ? "true" : "false",
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };
}

/// <summary>A setting with a value of type T.</summary>
public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(file, definition, typeof(T), defaultValue, description)
    {
        _value = (T)ClampValue(defaultValue);
    }

    /// <summary>The value; setting a different one saves the file and raises SettingChanged.</summary>
    public T Value
    {
        get => _value;
        set
        {
            T clamped = (T)ClampValue(value);
            if (Equals(_value, clamped)) return;
            _value = clamped;
            OnSettingChanged();
        }
    }

    /// <inheritdoc/>
    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }

    /// <summary>Sets the value read from the file, without saving or raising SettingChanged.</summary>
    internal void Load(string text)
    {
        try
        {
            _value = (T)ClampValue(Parse(text, typeof(T)));
        }
        catch (Exception e) when (e is FormatException or ArgumentException or OverflowException or InvalidCastException)
        {
            ConfigFile.Warn($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}");
        }
    }
}
