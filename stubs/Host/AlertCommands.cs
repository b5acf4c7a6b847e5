/*
 * The stand-in host's commands for what happens around the house: waves, damage, emergencies, drones, crops,
 * needs, illness, messages, power, planned waves, lures, crafts, machines and brewing. Each changes
 * the live world the way the game would and says what it did.
 */
using System.Globalization;
using GameCore.HotUpdate.Battle.Logic;

namespace Host;

/// <summary>Carries out the player's commands for the world's happenings.</summary>
internal static class AlertCommands
{
    private const string Commands = "wave damage emergency drone load crop need sick message power plan lure craft machine brew";

    /// <summary>The illness the game gives a character who falls ill.</summary>
    private static readonly Config_Buff Illness = new() { Name = "Cold", BuffType = 1, IsGood = false };

    private static int _nextEventId = 9000;
    private static long _nextPlantId = 1;

    /// <summary>Runs the command if it is one of these; false when it is not.</summary>
    public static bool Run(Session session, string[] words)
    {
        if (words.Length == 0 || !Commands.Split(' ').Contains(words[0]) || words[0] == "load" && Arg(words, 1) != "drones") return false;
        BattleLogicWorld world = session.World;
        string done = world == null ? null : Carry(world, words);
        session.Say(done != null ? "[game] " + done : world == null ? "[host] no world yet: enter a save first" : "[host] usage: " + Usage(words[0]));
        return true;
    }

    /// <summary>Does the command in the world; what to say, or null when the words do not fit.</summary>
    private static string Carry(BattleLogicWorld world, string[] words)
    {
        string what = Arg(words, 1);
        switch (words[0])
        {
            case "wave" when what is "on" or "off":
                bool wasRunning = world._TowerWaveManager.IsWaveActive();
                if (what == "on") world._TowerWaveManager.StartWave();
                else world._TowerWaveManager.EndWave();
                return wasRunning == (what == "on") ? $"the wave was already {what}" : what == "on" ? "a zombie wave started" : "the zombie wave ended";
            case "damage" when what is "house" or "trap":
                int damage = Number(words, 2) ?? 10;
                TowerWaveManager waves = world._TowerWaveManager;
                return !waves.Hit(what == "house", damage)
                    ? "no wave is running; zombies hit only during a wave (wave on)"
                    : $"zombies did {damage} damage to the {what}; this wave: house {waves.waveStructureDamage}, traps {waves.waveDeviceDamage}";
            case "emergency":
                int eventId = NewCrisis(2);
                world._DynamicEventManager.TriggerCrisisEvent(eventId);
                return $"emergency {eventId} started";
            case "drone":
                world._StrangerTradeActiveManager.Land(world._StrangerTradeActiveManager.SendDrone());
                return "a trade drone came home and its trip was settled";
            case "load":
                DroneTripComponent trip = world._StrangerTradeActiveManager.SendDrone();
                trip.IsHome = true;
                world._StrangerTradeActiveManager.RestoreDroneModelState();
                return $"loaded the drones: models restored, a trip that came home meanwhile {(trip.ReturnSettled ? "settled" : "left unsettled")}";
            case "crop":
                long plant = _nextPlantId++;
                world._DataCollectionManager.OnPlantStateChanged(plant, DataCollectionManager.RipeState);
                return $"crop {plant} ripened";
            case "need" when Need(what) is { } need && Number(words, 2) is { } percent:
                return SetNeed(world, need, System.Math.Clamp(percent, 0, 100), what);
            case "sick":
                BuffComponent buffs = world._AgentManager.GetLeadingRole()?.GetAgentComponent<BuffComponent>();
                buffs?.AddBuff(Illness);
                return buffs == null ? "no leading role" : $"the character fell ill ({Illness.Name})";
            case "message" when what is null or "trade":
                PhoneSMSManager phone = world._PhoneSMSManager;
                if (what == null) phone.Unread++;
                else phone.Trade++;
                return what == null ? $"a phone message came in ({phone.Unread} unread)" : $"a trade message came in ({phone.Trade} unread)";
            case "power" when what is "on" or "off":
                world._PowerManager.Stored = what == "on" ? PowerManager.Capacity : 0f;
                return what == "on" ? "the power is back" : "the power went out";
            case "plan" when what == "wave" && Number(words, 2) is { } hour and >= 0 and < 24:
                world._DynamicEventManager.Plan(NewCrisis(1), hour);
                return $"a zombie wave is planned at {hour:00}:00";
            case "lure" when Number(words, 1) is { } seconds and > 0:
                GameCounter.SetCounter("zombielure.tier", 1);
                GameCounter.SetCounter("zombielure.phase", 1);
                GameCounter.SetCounter("zombielure.start_sec", MachineComponent.Now() + seconds);
                return $"the lure rig draws a wave in {seconds} game seconds";
            case "craft":
                int minutes = Number(words, 1) ?? 60;
                long bench = IdleBench(world);
                world._ToolTableManager.StartMaking(bench, minutes * 60L);
                return $"workbench {bench} is making something for {minutes} game minutes";
            case "machine" when what is "stove" or "brew" or "dye" or "shredder" or "compressor":
                StartMachine(world, what, null);
                return $"the {what} started a job";
            case "brew" when Number(words, 1) is { } hours and > 0:
                BrewComponent barrel = (BrewComponent)StartMachine(world, "brew", hours);
                return $"a barrel brews for {hours} h from game hour {barrel.StartHour}";
            default:
                return null;
        }
    }

    private static string Usage(string command) => command switch
    {
        "wave" => "wave on|off",
        "damage" => "damage house|trap [amount]",
        "need" => "need satiety|mood|stamina|health|power <percent>",
        "message" => "message [trade]",
        "power" => "power off|on",
        "plan" => "plan wave <hour 0-23>",
        "lure" => "lure <game seconds>",
        "craft" => "craft [game minutes]",
        "machine" => "machine stove|brew|dye|shredder|compressor",
        "brew" => "brew <hours>",
        _ => command,
    };

    private static string Arg(string[] words, int index) => words.Length > index ? words[index].ToLowerInvariant() : null;

    private static int? Number(string[] words, int index)
        => int.TryParse(Arg(words, index), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : null;

    /// <summary>A new crisis event in the game's tables, of the show type (1 a zombie wave).</summary>
    private static int NewCrisis(int showType)
    {
        if (!ConfigManager.IsInstanceCreated) ConfigManager.Set(new ConfigManager());
        int eventId = _nextEventId++;
        ConfigManager.Instance.CrisisEvents[eventId] = new CrisisEventConfig { _CrisisShowType_k__BackingField = showType };
        return eventId;
    }

    private static AttrName? Need(string name) => name switch
    {
        "satiety" => AttrName.Satiety,
        "mood" or "morale" => AttrName.Mood,
        "stamina" or "hp" => AttrName.HP,
        "health" or "fitness" => AttrName.Health,
        "power" or "vitality" or "life" => AttrName.Power,
        _ => null,
    };

    private static string SetNeed(BattleLogicWorld world, AttrName need, int percent, string name)
    {
        AttributeComponent attributes = world._AgentManager.GetLeadingRole()?.GetAgentComponent<AttributeComponent>();
        if (attributes == null) return "no leading role";
        AttrName cap = System.Array.Find(AttributeComponent.Needs, pair => pair.Need == need).Cap;
        float value = attributes.GetTotalValue_Float(cap) * percent / 100f;
        attributes.Set(need, value);
        return $"{name} is at {percent}% ({value:0.#} of {attributes.GetTotalValue_Int(cap)})";
    }

    /// <summary>A workbench with no job making, or a new one.</summary>
    private static long IdleBench(BattleLogicWorld world)
    {
        var jobs = world._ToolTableManager.ToolTableMap.GetEnumerator();
        while (jobs.MoveNext())
        {
            if (jobs.Current.Value?.State != ToolTableData.Making) return jobs.Current.Key;
        }
        return AddFurniture(world).InstanceId;
    }

    /// <summary>Starts the named machine's job as the player would: an idle one of its kind, else a new one.</summary>
    private static MachineComponent StartMachine(BattleLogicWorld world, string name, int? brewHours)
    {
        MachineComponent machine = name switch
        {
            "stove" => Find<CookingComponent>(world),
            "brew" => Find<BrewComponent>(world),
            "dye" => Find<DyeComponent>(world),
            "shredder" => Find<ShredderComponent>(world),
            _ => Find<CompressorComponent>(world),
        };
        switch (machine)
        {
            case CookingComponent stove: stove.StartCooking(); break;
            case BrewComponent barrel:
                if (brewHours is { } hours) barrel.TotalHours = hours;
                barrel.BeginBrew();
                break;
            case DyeComponent vat: vat.Begin(); break;
            case ShredderComponent shredder: shredder.BeginShred(); break;
            case CompressorComponent compressor: compressor.BeginCompress(); break;
        }
        return machine;
    }

    private static T Find<T>(BattleLogicWorld world) where T : MachineComponent, new()
    {
        var furnitures = world._AgentManager.GetAllFurnitures();
        for (int i = 0; i < furnitures.Count; i++)
        {
            T found = furnitures[i] is { IsDead: false } furniture ? furniture.GetAgentComponent<T>() : null;
            if (found != null && !(found is BrewComponent barrel && barrel.IsBrewing())) return found;
        }
        return AddFurniture(world).AddAgentComponent(new T());
    }

    private static Furniture AddFurniture(BattleLogicWorld world)
    {
        Furniture furniture = new();
        world._AgentManager.GetAllFurnitures().Add(furniture);
        return furniture;
    }
}
