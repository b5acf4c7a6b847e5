namespace TimeControl.Core
{
    /// <summary>A reading of the five needs, each <c>null</c> where there is no level.</summary>
    public readonly record struct NeedLevels(float? Satiety, float? Morale, float? Stamina, float? Health, float? Vitality);
}
