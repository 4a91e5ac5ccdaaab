// Stand-in for the game loading a world: one call builds the object database with the seven guardian
// power effects, the boss stones (three loaded near the player, the rest as networked objects only),
// a player-built item stand, the game's windows and camera, and spawns the local player.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class World
{
    static readonly (string Power, string Trophy, string Text, string Stat, string Value)[] Bosses =
    {
        ("GP_Eikthyr", "TrophyEikthyr", "Thunder in your stride: you keep going long after others tire.", "runstamina", "-60%"),
        ("GP_TheElder", "TrophyTheElder", "The forest answers: wood and stone give way and wounds close.", "woodcutting", "+60%"),
        ("GP_Bonemass", "TrophyBonemass", "Hard as old bone: blows that land on you lose their weight.", "physical", "-50%"),
        ("GP_Moder", "TrophyDragonQueen", "The wind turns to your sails and the cold cannot reach you.", "frost", "-50%"),
        ("GP_Yagluth", "TrophyGoblinKing", "Storm and soil obey you, and your strikes fall heavier.", "lightning", "-50%"),
        ("GP_Queen", "TrophySeekerQueen", "Your magic returns quickly and you move unheard.", "eitrregen", "+60%"),
        ("GP_Fader", "TrophyFader", "The fire within: you stand firm and heat cannot harm you.", "fire", "-50%")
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
            Localization.instance.AddWord("se_" + boss.Stat, char.ToUpper(boss.Stat[0]) + boss.Stat.Substring(1));
            var effect = new StatusEffect
            {
                name = boss.Power,
                m_ttl = 300f,
                m_cooldown = 1200f,
                m_icon = new Sprite(),
                m_tooltip = $"${key}\n\n$se_{boss.Stat}: <color=orange>{boss.Value}</color>"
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
        player.m_rightItem.m_shared.m_name = "Bow";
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
