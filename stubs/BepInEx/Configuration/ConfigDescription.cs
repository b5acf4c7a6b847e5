/*
 * Stand-in for BepInEx's setting metadata: the section and key naming a setting, its description
 * and the values it accepts.
 */
using System;

namespace BepInEx.Configuration;

/// <summary>A setting's section and key; equal when both are.</summary>
public sealed record ConfigDefinition(string Section, string Key)
{
    /// <summary>Section.Key.</summary>
    public override string ToString() => Section + "." + Key;
}

/// <summary>What a setting is for and what it accepts.</summary>
public sealed class ConfigDescription
{
    /// <summary>Describes a setting; the tags are for other tools and are not kept.</summary>
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description ?? "";
        AcceptableValues = acceptableValues;
    }

    /// <summary>The text written above the setting.</summary>
    public string Description { get; }

    /// <summary>The values it accepts, or null for any.</summary>
    public AcceptableValueBase AcceptableValues { get; }
}

/// <summary>A rule for the values a setting accepts.</summary>
public abstract class AcceptableValueBase
{
    /// <summary>The closest accepted value.</summary>
    public abstract object Clamp(object value);

    /// <summary>The comment line that tells the rule.</summary>
    public abstract string ToDescriptionString();
}

/// <summary>Accepts values from a minimum to a maximum.</summary>
public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    /// <summary>Sets the bounds.</summary>
    public AcceptableValueRange(T minValue, T maxValue)
    {
        if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must not be above maxValue");
        MinValue = minValue;
        MaxValue = maxValue;
    }

    /// <summary>The lowest value.</summary>
    public T MinValue { get; }

    /// <summary>The highest value.</summary>
    public T MaxValue { get; }

    /// <inheritdoc/>
    public override object Clamp(object value) =>
        MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

    /// <inheritdoc/>
    public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
}
