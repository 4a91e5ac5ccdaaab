// Stand-in for the game's own types (global namespace): the player and its input, status effects,
// the game's windows and cursor, the object database, localization and the networked object store.
// Plain code written from the plugin's calls; each method the plugin patches is called where the
// game would call it and is never inlined, so that its patch takes effect.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in str)
                hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public class StatusEffect : ScriptableObject
{
    /// <summary>Time to live in seconds; 0 never runs out.</summary>
    public float m_ttl;
    public float m_cooldown;
    public float m_time;
    public Sprite m_icon;
    public string m_tooltip = "";

    public int NameHash() => name.GetStableHashCode();

    public string GetTooltipString() => m_tooltip + "\n$se_ttl: " + m_ttl + "s";
}

public class SEMan
{
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);

    /// <summary>Adds a copy of the template, or restarts the one already active.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect active = GetStatusEffect(statusEffect.NameHash());
        if (active == null)
        {
            active = Object.Instantiate(statusEffect);
            active.name = statusEffect.name;
            m_statusEffects.Add(active);
        }
        if (resetTime)
            active.m_time = 0f;
        return active;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => RemoveStatusEffect(GetStatusEffect(nameHash), quiet);

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null || !m_statusEffects.Remove(se))
            return false;
        Object.Destroy(se);
        return true;
    }

    /// <summary>Ages the effects and drops those whose ttl ran out.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects)
            se.m_time += dt;
        foreach (StatusEffect se in m_statusEffects.FindAll(se => se.m_ttl > 0f && se.m_time >= se.m_ttl))
            RemoveStatusEffect(se);
    }
}

public class Attack
{
    public string m_drawAnimationState;
    public float m_time;
    public bool m_aborted;

    public void Abort() => m_aborted = true;
    public void Stop() => m_time = float.MaxValue;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public Attack m_attack = new Attack();
        }
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
    public string m_lastTrigger;

    public void SetTrigger(string name) => m_lastTrigger = name;
    public void SetBool(string name, bool value) => m_bools[name] = value;
    public bool GetBool(string name) => m_bools.TryGetValue(name, out bool value) && value;
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    protected readonly SEMan m_seman = new SEMan();

    public bool IsDead() => m_health <= 0f;
    public SEMan GetSEMan() => m_seman;
}

public class Humanoid : Character
{
    Attack m_currentAttack;
    Attack m_previousAttack;
    float m_attackDrawTime = -1f;
    public ItemDrop.ItemData m_rightItem;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public Attack GetCurrentAttack() => m_currentAttack;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_currentAttack != null || m_rightItem == null)
            return false;
        m_currentAttack = new Attack { m_drawAnimationState = m_rightItem.m_shared.m_attack.m_drawAnimationState };
        if (!string.IsNullOrEmpty(m_currentAttack.m_drawAnimationState))
        {
            GetComponent<ZSyncAnimation>().SetBool(m_currentAttack.m_drawAnimationState, true);
            m_attackDrawTime = 0f;
        }
        return true;
    }

    /// <summary>An attack, with its draw, lasts half a second.</summary>
    protected void UpdateAttack(float dt)
    {
        if (m_attackDrawTime >= 0f)
            m_attackDrawTime += dt;
        if (m_currentAttack == null || (m_currentAttack.m_time += dt) < 0.5f)
            return;
        if (!string.IsNullOrEmpty(m_currentAttack.m_drawAnimationState))
            GetComponent<ZSyncAnimation>().SetBool(m_currentAttack.m_drawAnimationState, false);
        m_attackDrawTime = -1f;
        m_previousAttack = m_currentAttack;
        m_currentAttack = null;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public float m_guardianPowerCooldown;
    StatusEffect m_guardianSE;
    float m_queuedAttackTimer;
    float m_queuedSecondAttackTimer;
    bool m_autoRun;
    public Vector3 m_moveDir;
    public Vector2 m_lookDir;
    public bool m_jump, m_crouch, m_run, m_dodge;

    public bool IsAutoRunning() => m_autoRun;

    public string GetGuardianPowerName() => m_guardianSE == null ? "" : m_guardianSE.name;

    /// <summary>A new power starts with no cooldown.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetGuardianPower(string name)
    {
        m_guardianSE = ObjectDB.instance.GetStatusEffect(name.GetStableHashCode());
        m_guardianPowerCooldown = 0f;
    }

    /// <summary>Adds the power's effect with its ttl and starts its cooldown.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartGuardianPower()
    {
        if (m_guardianSE == null || m_guardianPowerCooldown > 0f)
            return false;
        m_seman.AddStatusEffect(m_guardianSE, true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    /// <summary>What the HUD shows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() => m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool TakeInput() => !IsDead() && !Menu.IsVisible();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack,
        bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run,
        bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        m_jump = jump;
        m_crouch = crouch;
        m_run = run;
        m_dodge = dodge;
        if (autoRun)
            m_autoRun = !m_autoRun;
        if ((attack || attackHold) && !StartAttack(null, false) && attack)
            m_queuedAttackTimer = 0.5f;
        if ((secondaryAttack || secondaryAttackHold) && !StartAttack(null, true) && secondaryAttack)
            m_queuedSecondAttackTimer = 0.5f;
    }

    public void SetMouseLook(Vector2 mouseLook) => m_lookDir = mouseLook;

    void Update()
    {
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        m_queuedAttackTimer -= dt;
        m_queuedSecondAttackTimer -= dt;
        UpdateAttack(dt);
        if (TakeInput() && ZInput.GetButtonDown("GP"))
            StartGuardianPower();
    }

    void OnDestroy()
    {
        if (m_localPlayer == this)
            m_localPlayer = null;
    }
}

/// <summary>Reads the buttons into the player's controls each frame.</summary>
public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool TakeInput() => !Menu.IsVisible() && !Console.IsVisible() && !InventoryGui.IsVisible();

    void Update()
    {
        Player player = GetComponent<Player>();
        bool take = TakeInput();
        bool Down(string button) => take && ZInput.GetButtonDown(button);
        bool Held(string button) => take && ZInput.GetButton(button);
        player.SetControls(new Vector3(0f, 0f, Held("Forward") ? 1f : 0f),
            Down("Attack"), Held("Attack"), Down("SecondaryAttack"), Held("SecondaryAttack"),
            Down("Block"), Held("Block"), Down("Jump"), Held("Crouch"), Held("Run"),
            Down("AutoRun"), Down("Dodge"));
    }
}

/// <summary>Named buttons the host holds and releases; GetButtonDown is true on the first frame.</summary>
public static class ZInput
{
    static readonly Dictionary<string, int> Held = new Dictionary<string, int>();
    static bool s_gamepad;

    public static void SetButton(string name, bool held)
    {
        if (held)
            Held[name] = Time.frameCount + 1;
        else
            Held.Remove(name);
        s_gamepad = name.StartsWith("Joy");
    }

    internal static void Reset()
    {
        Held.Clear();
        s_gamepad = false;
    }

    public static bool GetButton(string name) => Held.ContainsKey(name);

    public static bool GetButtonDown(string name) => Held.TryGetValue(name, out int frame) && frame == Time.frameCount;

    /// <summary>False once a gamepad button was the last input.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsMouseActive() => !s_gamepad;
}

public static class ZCursor
{
    public static bool IsRequested { get; private set; }

    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static void Show()
    {
        IsRequested = true;
        Cursor.visible = true;
    }

    public static void Hide()
    {
        IsRequested = false;
        Cursor.visible = false;
    }
}

public class GameCamera : MonoBehaviour
{
    void LateUpdate() => UpdateMouseCapture();

    /// <summary>Locks and hides the cursor for mouse look, unless the menu is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMouseCapture()
    {
        if (Menu.IsVisible())
        {
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
            return;
        }
        ZCursor.LockState = CursorLockMode.Locked;
        ZCursor.Hide();
    }
}

/// <summary>The game's windows. The host opens and closes them through their flags.</summary>
public class Menu : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;

    /// <summary>Escape opens or closes the menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
            m_visible = !m_visible;
    }
}

public static class Console
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class InventoryGui
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class StoreGui
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class TextInput
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Minimap
{
    public static bool m_largeMap;
    public static bool IsOpen() => m_largeMap;
}

public class Chat
{
    public static Chat instance;
    public bool m_focused;
    public bool HasFocus() => m_focused;
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se.NameHash() == nameHash);
}

/// <summary>Replaces each $token with its text; an unknown token is shown in brackets.</summary>
public class Localization
{
    public static Localization instance;
    readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string text) => m_words[key] = text;

    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : "[" + m.Groups[1].Value + "]");
}

public record struct ZDOID(long UserID, uint ID);

public static class ZDOVars
{
    public static readonly int s_item = "item".GetStableHashCode();
}

/// <summary>A networked object's data: its prefab, its sector and its named values.</summary>
public class ZDO
{
    public ZDOID m_uid;
    public int m_sector;
    int m_prefab;
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int value) ? value : defaultValue;
    public void Set(int hash, int value) => m_ints[hash] = value;
}

/// <summary>Holds every networked object of the world, in sectors; records the objects requested from the server.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    static long s_sessionID;
    readonly int m_sectors;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public readonly List<ZDOID> m_requested = new List<ZDOID>();
    uint m_nextUid = 1;

    public ZDOMan(long sessionID, int sectors)
    {
        s_sessionID = sessionID;
        m_sectors = sectors;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(int sector, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, m_nextUid++), m_sector = sector };
        zdo.SetPrefab(prefab);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Adds the prefab's objects of one sector a call; true once the last sector is done.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.m_sector == index && zdo.GetPrefab() == hash)
                zdos.Add(zdo);
        index++;
        return index >= m_sectors;
    }

    public void RequestZDO(ZDOID id) => m_requested.Add(id);
}

public class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
}

public class ZNet
{
    public static ZNet instance;
    public bool m_isServer = true;
    public bool IsServer() => m_isServer;
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
}

/// <summary>Shows the item whose hash its object's "item" value holds.</summary>
public class ItemStand : MonoBehaviour
{
    public bool m_canBeRemoved = true;
    public StatusEffect m_guardianPower;
    public ZNetView m_netViewOverride;

    ZDO Zdo => (m_netViewOverride != null ? m_netViewOverride : GetComponent<ZNetView>()).GetZDO();

    public bool HaveAttachment() => GetAttachedItem() != 0;
    public int GetAttachedItem() => Zdo == null ? 0 : Zdo.GetInt(ZDOVars.s_item);
}
