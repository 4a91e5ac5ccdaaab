// Stand-in for the game loading a world: one call builds the object database with the seven guardian
// power effects, the boss stones (three loaded near the player, the rest as networked objects only),
// a player-built item stand, the game's windows and camera, and spawns the local player.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class World
{
    /// <summary>Each power's effect text and stats ("name value" lines joined by '|').</summary>
    static readonly (string Power, string Trophy, string Text, string Stats)[] Bosses =
    {
        ("GP_Eikthyr", "TrophyEikthyr", "Thunder in your stride: you keep going long after others tire, on land and in the water.",
            "Run stamina -60%|Jump stamina -60%|Swim stamina -60%"),
        ("GP_TheElder", "TrophyTheElder", "The forest answers you: wood and stone give way quickly and your wounds close on their own.",
            "Woodcutting +60%|Mining +60%|Health regen +50%"),
        ("GP_Bonemass", "TrophyBonemass", "Hard as old bone: the blows that land on you lose much of their weight.",
            "Physical damage taken -50%|Block stamina -40%"),
        ("GP_Moder", "TrophyDragonQueen", "The wind turns to fill your sails, and the cold of the mountains cannot reach you.",
            "Tailwind on sails|Carry weight +100|Frost damage taken -50%"),
        ("GP_Yagluth", "TrophyGoblinKing", "Storm and soil obey you, and every strike you make falls heavier than before.",
            "Lightning damage taken -50%|Farming +60%|Damage +10%"),
        ("GP_Queen", "TrophySeekerQueen", "Your magic comes back quickly and you move through the dark unheard.",
            "Eitr regen +60%|Sneak stamina -100%|Poison damage taken -50%"),
        ("GP_Fader", "TrophyFader", "The fire within: you stand firm against any blow and heat cannot harm you.",
            "Adrenaline gain +50%|Stagger limit +50%|Fire damage taken -50%")
    };

    static long s_session;

    /// <summary>Each boss stone's networked object, by the trophy it takes.</summary>
    public static readonly Dictionary<string, ZDO> Stones = new Dictionary<string, ZDO>();
    /// <summary>The loaded player-built stand: removable, with no power.</summary>
    public static ItemStand PlayerStand;

    public static Player Load(bool server = true)
    {
        Object.UnloadScene();
        Stones.Clear();
        Menu.m_visible = Console.m_visible = InventoryGui.m_visible = StoreGui.m_visible = TextInput.m_visible = Minimap.m_largeMap = false;
        ZInput.Reset();
        Chat.instance = new Chat();
        Localization.instance = new Localization();
        ObjectDB.instance = new ObjectDB();
        ZNetScene.instance = new ZNetScene();
        ZoneSystem.instance = new ZoneSystem();
        ZNet.instance = new ZNet { m_isServer = server };
        ZDOMan.instance = new ZDOMan(++s_session, 3);
        new GameObject("_GameMain").AddComponent<Menu>();
        new GameObject("Main Camera").AddComponent<GameCamera>();

        for (int i = 0; i < Bosses.Length; i++)
        {
            var boss = Bosses[i];
            string key = boss.Power.ToLowerInvariant();
            Localization.instance.AddWord(key, boss.Text);
            string tooltip = $"${key}\n";
            foreach (string stat in boss.Stats.Split('|'))
            {
                // "Run stamina -60%" becomes "$se_runstamina: <color=orange>-60%</color>".
                int split = stat.LastIndexOf(' ');
                string token = "se_" + stat.Substring(0, split).Replace(" ", "").ToLowerInvariant();
                Localization.instance.AddWord(token, stat.Substring(0, split));
                tooltip += $"\n${token}: <color=orange>{stat.Substring(split + 1)}</color>";
            }
            var effect = new StatusEffect
            {
                name = boss.Power,
                m_ttl = 300f,
                m_cooldown = 1200f,
                m_icon = new Sprite(),
                m_tooltip = tooltip
            };
            ObjectDB.instance.m_StatusEffects.Add(effect);
            Stones[boss.Trophy] = Place(Stone("BossStone_" + boss.Power.Substring(3), effect), i % 3, i < 3);
        }

        var standPrefab = new GameObject("itemstand");
        standPrefab.AddComponent<ZNetView>();
        standPrefab.AddComponent<ItemStand>();
        ZNetScene.instance.m_prefabs.Add(standPrefab.AsPrefab());
        Place(standPrefab, 0, true);
        PlayerStand = Object.FindObjectsByType<ItemStand>(FindObjectsSortMode.None).Last();

        var go = new GameObject("Player");
        Player player = go.AddComponent<Player>();
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<PlayerController>();
        player.m_rightItem = new ItemDrop.ItemData();
        player.m_rightItem.m_shared.m_attack.m_drawAnimationState = "bow_aim";
        Player.m_localPlayer = player;
        player.OnSpawned();
        return player;
    }

    /// <summary>Sets or clears the trophy on its boss stone.</summary>
    public static void Mount(string trophy, bool mounted) =>
        Stones[trophy].Set(ZDOVars.s_item, mounted ? trophy.GetStableHashCode() : 0);

    /// <summary>A fixed stone: a root with the view and a child stand that grants the power.</summary>
    static GameObject Stone(string name, StatusEffect power)
    {
        var root = new GameObject(name);
        ItemStand stand = root.AddChild("itemstand").AddComponent<ItemStand>();
        stand.m_canBeRemoved = false;
        stand.m_guardianPower = power;
        stand.m_netViewOverride = root.AddComponent<ZNetView>();
        ZNetScene.instance.m_prefabs.Add(root.AsPrefab());
        return root;
    }

    /// <summary>Creates the object's data in a sector; a loaded one is also instantiated.</summary>
    static ZDO Place(GameObject prefab, int sector, bool loaded)
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(sector, prefab.name.GetStableHashCode());
        if (loaded)
            Object.Instantiate(prefab).GetComponent<ZNetView>().m_zdo = zdo;
        return zdo;
    }
}
