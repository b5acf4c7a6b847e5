/*
 * Stand-in for the game's own code (GameCore.HotUpdate.Battle.Logic): agents (the leading role and
 * the furniture), their components (state, attributes, buffs) and the manager that holds them.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace GameCore.HotUpdate.Battle.Logic;

/// <summary>A part of an agent.</summary>
public class AgentComponent : Il2CppObjectBase
{
}

/// <summary>Anything in the world with components: a character or a piece of furniture.</summary>
public class Agent : Il2CppObjectBase
{
    private static long _nextId = 1000;

    /// <summary>The agent's components.</summary>
    public List<AgentComponent> Components { get; } = new();

    /// <summary>The agent's id.</summary>
    public long InstanceId { get; set; } = ++_nextId;

    /// <summary>The agent's first component of type T, or null.</summary>
    public T GetAgentComponent<T>() where T : Il2CppObjectBase
    {
        foreach (AgentComponent component in Components)
        {
            if (component is T found) return found;
        }
        return null;
    }

    /// <summary>Gives the agent a component.</summary>
    public T AddAgentComponent<T>(T component) where T : AgentComponent
    {
        Components.Add(component);
        return component;
    }
}

/// <summary>The character the player controls.</summary>
public class LeadingRole : Agent
{
    /// <summary>A character, born with full needs and no buffs.</summary>
    public LeadingRole()
    {
        AddAgentComponent(AttributeComponent.ForCharacter());
        AddAgentComponent(new BuffComponent());
    }
}

/// <summary>A piece of furniture.</summary>
public class Furniture : Agent
{
    /// <summary>True once it is destroyed.</summary>
    public bool IsDead { get; set; }
}

/// <summary>Component lookups by agent.</summary>
public static class AgentTools
{
    /// <summary>The agent's component of type T, or null.</summary>
    public static T GetAgentComponent<T>(Agent agent) where T : Il2CppObjectBase => agent?.GetAgentComponent<T>();
}

/// <summary>Holds the world's agents.</summary>
public class AgentManager : Il2CppObjectBase
{
    /// <summary>The character the player controls, or null.</summary>
    public LeadingRole LeadingRole { get; set; }

    /// <summary>Every piece of furniture.</summary>
    public Il2CppSystem.Collections.Generic.List<Furniture> Furnitures { get; } = new();

    /// <summary>The leading role, or null.</summary>
    public LeadingRole GetLeadingRole() => LeadingRole;

    /// <summary>The leading role's id, 0 when none.</summary>
    public long GetLeadingRoleId() => LeadingRole?.InstanceId ?? 0L;

    /// <summary>Every piece of furniture.</summary>
    public Il2CppSystem.Collections.Generic.List<Furniture> GetAllFurnitures() => Furnitures;
}

/// <summary>A state an agent can be in.</summary>
public enum AgentState
{
    Idle = 0,
    Move,
    Work,
    Sleep,
}

/// <summary>The states an agent is in.</summary>
public class AgentStateComponent : AgentComponent
{
    /// <summary>The current states.</summary>
    public HashSet<AgentState> States { get; } = new();

    /// <summary>True while the agent is in the state.</summary>
    public bool IsStateExit(AgentState state) => States.Contains(state);
}

/// <summary>An attribute's name.</summary>
public enum AttrName
{
    HP = 1,
    MaxHP,
    Health,
    MaxHealth,
    Satiety,
    MaxSatiety,
    Mood,
    MaxMood,
    Power,
    MaxPower,
}

/// <summary>An attribute's value, stored whole: an int attribute as it is, a float attribute
/// fixed-point at GameKey.Attr_ScalingRatio.</summary>
public class AttrValue : Il2CppObjectBase
{
    /// <summary>True for a float attribute, false for an int one.</summary>
    public bool IsSingle { get; set; }

    /// <summary>The stored value.</summary>
    public long Base { get; set; }
}

/// <summary>An agent's attributes.</summary>
public class AttributeComponent : AgentComponent
{
    /// <summary>Attributes by name.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<AttrName, AttrValue> AttrDict { get; set; } = new();

    /// <summary>True when the attribute holds a float.</summary>
    public bool IsSingle(AttrName name) => AttrDict.TryGetValue(name, out AttrValue value) && value.IsSingle;

    /// <summary>The attribute's total; a float attribute's stored value scaled back.</summary>
    public float GetTotalValue_Float(AttrName name)
        => AttrDict.TryGetValue(name, out AttrValue value) ? value.Base / (value.IsSingle ? GameKey.Attr_ScalingRatio : 1f) : 0f;

    /// <summary>The attribute's total, whole.</summary>
    public int GetTotalValue_Int(AttrName name) => (int)GetTotalValue_Float(name);

    /// <summary>Sets a float attribute's base value (the needs and their caps), fixed-point.</summary>
    public void Set(AttrName name, float value)
        => AttrDict[name] = new AttrValue { IsSingle = true, Base = (long)System.Math.Round(value * GameKey.Attr_ScalingRatio) };

    /// <summary>A character's attributes: each need a float, full at its float cap of 100.</summary>
    public static AttributeComponent ForCharacter()
    {
        AttributeComponent attributes = new();
        foreach ((AttrName need, AttrName cap) in Needs)
        {
            attributes.Set(cap, 100f);
            attributes.Set(need, 100f);
        }
        return attributes;
    }

    /// <summary>Each need and its cap.</summary>
    public static readonly (AttrName Need, AttrName Cap)[] Needs =
    {
        (AttrName.HP, AttrName.MaxHP), (AttrName.Health, AttrName.MaxHealth), (AttrName.Satiety, AttrName.MaxSatiety),
        (AttrName.Mood, AttrName.MaxMood), (AttrName.Power, AttrName.MaxPower),
    };
}

/// <summary>A buff's configuration.</summary>
public class Config_Buff : Il2CppObjectBase
{
    /// <summary>The buff's name.</summary>
    public string Name { get; set; }

    /// <summary>The buff's kind: 1 is an illness.</summary>
    public int BuffType { get; set; }

    /// <summary>True for a buff that helps.</summary>
    public bool IsGood { get; set; }
}

/// <summary>A buff on an agent.</summary>
public class BuffArgs : Il2CppObjectBase
{
    /// <summary>The buff's configuration.</summary>
    public Config_Buff config;
}

/// <summary>An agent's buffs.</summary>
public class BuffComponent : AgentComponent
{
    /// <summary>The buffs in effect.</summary>
    public Il2CppSystem.Collections.Generic.List<BuffArgs> Buffs { get; } = new();

    /// <summary>The buffs in effect.</summary>
    public Il2CppSystem.Collections.Generic.List<BuffArgs> GetEffectiveBuffList() => Buffs;

    /// <summary>Puts the buff on the agent.</summary>
    public BuffArgs AddBuff(Config_Buff config)
    {
        BuffArgs buff = new() { config = config };
        Buffs.Add(buff);
        return buff;
    }
}
