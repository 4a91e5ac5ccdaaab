/*
 * Covers the rules under the jobs: which selections are refused and logged, how a missing status
 * effect is reported, how reconciliation replaces or adds effects by mode, what counts as
 * unlocking, how a new world or a changed networked object drops a scan, the client's request
 * timing, when the window refuses to open or closes, its mode line, scale, scrolling and drag
 * limits, the input block after closing, and how PowerCatalog.Find matches. Each test runs on
 * PluginTest's fresh world and plugin.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests : PluginTest
{
    /// <summary>
    /// Select refuses a player other than the local one, an id the catalog lacks, a power not
    /// unlocked and any id while the plugin is disabled, logging the unknown and locked cases and
    /// leaving the selection empty.
    /// </summary>
    [Fact]
    public void Select_rejects_other_players_a_disabled_plugin_and_unknown_or_locked_ids()
    {
        UnlockEikthyr();
        Player other = new GameObject("Other").AddComponent<Player>();
        Assert.False(PassivePowerService.Select(other, "GP_Eikthyr"));
        Assert.False(PassivePowerService.Select(Player, "GP_Nobody"));
        Assert.False(PassivePowerService.Select(Player, "GP_Fader"));
        Assert.Contains("Rejected unknown guardian power selection: GP_Nobody", Log.ToString());
        Assert.Contains("Rejected locked guardian power selection: GP_Fader", Log.ToString());
        Plugin.Settings.Enabled.Value = false;
        Assert.False(PassivePowerService.Select(Player, "GP_Eikthyr"));
        Assert.Equal("", Player.GetGuardianPowerName());
    }

    [Fact]
    public void A_missing_effect_fails_the_click_and_is_logged_once_until_a_success()
    {
        UnlockEikthyr();
        SetMode(PowerMode.All);
        Press(KeyCode.F8);
        // Removing the first template, Eikthyr's, makes the click fail with a message in the
        // window and the log.
        StatusEffect template = ObjectDB.instance.m_StatusEffects[0];
        ObjectDB.instance.m_StatusEffects.Remove(template);
        Click("Eikthyr");
        Assert.NotNull(Drawn("Selection failed. See the mod log."));
        Assert.Contains("Power selection failed", Log.ToString());

        // Over 90 frames the periodic reconciliation keeps failing but logs once; restoring the
        // template for 31 frames gives one success, so the next failure is logged again, making
        // two.
        Frames(90);
        int Failures() => Log.ToString().Split('\n').Count(l => l.Contains("Passive reconciliation failed"));
        Assert.Equal(1, Failures());
        ObjectDB.instance.m_StatusEffects.Add(template);
        Frames(31);
        ObjectDB.instance.m_StatusEffects.Remove(template);
        Frames(31);
        Assert.Equal(2, Failures());
    }

    [Fact]
    public void Reconcile_replaces_an_effect_it_did_not_add_and_All_keeps_every_unlocked_power()
    {
        // An effect started by the game's own activation in Vanilla must be replaced by a new
        // ttl-0 effect when switching to One, and All keeps every unlocked power, here Eikthyr and
        // The Elder.
        UnlockEikthyr();
        Unlock("defeated_gdking", "TrophyTheElder");
        SetMode(PowerMode.Vanilla);
        Player.SetGuardianPower("GP_Eikthyr");
        Assert.True(Player.StartGuardianPower());
        StatusEffect vanilla = Player.GetSEMan().GetStatusEffects().Single();

        SetMode(PowerMode.One);
        Assert.Equal(new[] { "GP_Eikthyr:0" }, Effects(Player));
        Assert.NotSame(vanilla, Player.GetSEMan().GetStatusEffects().Single());
        SetMode(PowerMode.All);
        Assert.Equal(new[] { "GP_Eikthyr:0", "GP_TheElder:0" }, Effects(Player));
    }

    [Fact]
    public void A_boss_key_alone_or_a_trophy_on_a_removable_stand_unlocks_nothing()
    {
        // Gives Eikthyr's power to the player-built stand's prefab and its loaded copy and mounts
        // the trophy on that copy; with the boss key set too, the power stays locked because that
        // stand is removable and Eikthyr's own stone holds no trophy.
        StatusEffect power = ObjectDB.instance.m_StatusEffects[0];
        // The last prefab is the player-built itemstand, which World registers after all the
        // stones.
        ZNetScene.instance.m_prefabs.Last().GetComponent<ItemStand>().m_guardianPower = power;
        World.PlayerStand.m_guardianPower = power;
        World.PlayerStand.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_item, "TrophyEikthyr".GetStableHashCode());
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        Press(KeyCode.F8);
        Frames(120);
        Assert.False(PassivePowerService.IsUnlocked(Player, PowerCatalog.Find("GP_Eikthyr")));
        Assert.NotNull(Drawn("Visit spawn to check its mounted trophy."));
    }

    [Fact]
    public void A_new_world_starts_over_and_a_reused_id_is_dropped()
    {
        PowerDefinition moder = PowerCatalog.Find("GP_Moder");
        Unlock("defeated_dragon", "TrophyDragonQueen");
        Press(KeyCode.F8);
        Frames(120);
        Assert.True(PassivePowerService.IsUnlocked(Player, moder));

        // A new world keeps the manager and plugin; Moder's unlock from the first world must not
        // carry over, even with the same boss key, until the new stone's trophy is mounted and
        // scanned.
        Player player = World.Load();
        ZoneSystem.instance.SetGlobalKey("defeated_dragon");
        Assert.False(PassivePowerService.IsUnlocked(player, moder));
        World.Mount("TrophyDragonQueen", true);
        Press(KeyCode.F8);
        Frames(120);
        Assert.True(PassivePowerService.IsUnlocked(player, moder));
        // Changing the prefab of the stone's object, as when its id is reused, drops the unlock
        // within 30 frames.
        World.Stones["TrophyDragonQueen"].SetPrefab(0);
        Frames(30);
        Assert.False(PassivePowerService.IsUnlocked(player, moder));
    }

    [Fact]
    public void A_client_requests_known_stones_every_10_s_and_on_opening_at_most_once_a_second()
    {
        // As a client, opening requests the known stones' objects; reopening at once adds no
        // request and reopening after 60 frames forces one. After that, 300 frames bring no
        // request and 330 more bring the periodic one.
        ZNet.instance.m_isServer = false;
        Press(KeyCode.F8);
        int known = ZDOMan.instance.m_requested.Count;
        Assert.True(known > 0);
        Click("Close");
        Press(KeyCode.F8);
        Assert.Equal(known, ZDOMan.instance.m_requested.Count);
        Click("Close");
        Frames(60);
        Press(KeyCode.F8);
        Assert.True(ZDOMan.instance.m_requested.Count > known);
        int afterForced = ZDOMan.instance.m_requested.Count;
        Frames(300);
        Assert.Equal(afterForced, ZDOMan.instance.m_requested.Count);
        Frames(330);
        Assert.True(ZDOMan.instance.m_requested.Count > afterForced);
    }

    [Fact]
    public void The_window_refuses_to_open_over_game_windows_and_closes_on_death_or_without_a_player()
    {
        // Each game window or chat focus must make F8 do nothing; the flag is cleared before the
        // next case.
        void Refused(System.Action open, System.Action close)
        {
            open();
            Press(KeyCode.F8);
            Assert.False(SelectorWindow.IsOpen);
            close();
        }
        Refused(() => Menu.m_visible = true, () => Menu.m_visible = false);
        Refused(() => Console.m_visible = true, () => Console.m_visible = false);
        Refused(() => InventoryGui.m_visible = true, () => InventoryGui.m_visible = false);
        Refused(() => StoreGui.m_visible = true, () => StoreGui.m_visible = false);
        Refused(() => TextInput.m_visible = true, () => TextInput.m_visible = false);
        Refused(() => Minimap.m_largeMap = true, () => Minimap.m_largeMap = false);
        Refused(() => Chat.instance.m_focused = true, () => Chat.instance.m_focused = false);

        Press(KeyCode.F8);
        Assert.True(SelectorWindow.IsOpen);
        // Zero health closes the open window on the next frame, respawning lets it open again, and
        // destroying the player closes it.
        Player.m_health = 0f;
        Frames(1);
        Assert.False(SelectorWindow.IsOpen);
        Player.OnSpawned();
        Press(KeyCode.F8);
        Assert.True(SelectorWindow.IsOpen);
        Object.Destroy(Player.gameObject);
        Frames(1);
        Assert.False(SelectorWindow.IsOpen);
    }

    [Fact]
    public void Mode_line_and_locked_selection_follow_the_mode_and_the_trophy()
    {
        UnlockEikthyr();
        Player.SetGuardianPower("GP_Eikthyr");
        // Removing the trophy locks the still-selected Eikthyr, so the window marks it locked and
        // shows the One-mode unlock hint; each mode change closes the window, so F8 reopens it to
        // redraw the mode line.
        World.Mount("TrophyEikthyr", false);
        Frames(30);
        Press(KeyCode.F8);
        Assert.NotNull(Drawn("Selected: Eikthyr (locked)"));
        Assert.NotNull(Drawn("PASSIVE  /  Defeat a boss and mount its trophy"));
        SetMode(PowerMode.All);
        Press(KeyCode.F8);
        Assert.NotNull(Drawn("PASSIVE  /  All unlocked powers stay active"));
        SetMode(PowerMode.Vanilla);
        Press(KeyCode.F8);
        Assert.NotNull(Drawn("VANILLA  /  Activate your selected power normally"));
    }

    [Fact]
    public void The_window_is_scaled_scrolls_and_stays_on_screen_when_dragged()
    {
        UnlockEikthyr();
        Player.SetGuardianPower("GP_Eikthyr");
        Press(KeyCode.F8);
        Rect window = Engine.Drawn.First(c => c.Kind == "window").Rect;
        // The window is drawn at a scale of 1.35, so its width of 460 becomes 621.
        Assert.Equal(460f * 1.35f, window.width, 1);
        float fader = Drawn("Fader").Rect.y;
        // A wheel delta of 50 over the scroll view raises the scroll position, so Fader's row is
        // drawn higher.
        Engine.Queue(EventType.ScrollWheel, Engine.Drawn.Last(c => c.Kind == "scroll").Rect.center, new Vector2(0f, 50f));
        Frames(1);
        Assert.True(Drawn("Fader").Rect.y < fader);

        // A drag by (-3000, 3000) moves the window 3000 / 1.35, about 2222 units, each way; it
        // must stop 12 units, 16.2 pixels after scaling, from the left and bottom edges.
        Vector2 from = new Vector2(window.x + 10f, window.y + 10f), by = new Vector2(-3000f, 3000f);
        Engine.Queue(EventType.MouseDown, from);
        Engine.Queue(EventType.MouseDrag, from + by, by);
        Engine.Queue(EventType.MouseUp, from + by);
        Frames(1);
        window = Engine.Drawn.First(c => c.Kind == "window").Rect;
        Assert.Equal(12f * 1.35f, window.x, 1);
        Assert.Equal(Screen.height - 12f * 1.35f, window.yMax, 1);
    }

    [Fact]
    public void Gameplay_stays_blocked_two_frames_after_closing_and_opening_cancels_the_attack()
    {
        // A held Attack starts an attack and AutoRun sets auto-running; opening the window must
        // cancel both, and the bow's aim flag too.
        ZInput.SetButton("Attack", true);
        ZInput.SetButton("AutoRun", true);
        Frames(1);
        Assert.NotNull(Player.GetCurrentAttack());
        Press(KeyCode.F8);
        Assert.Null(Player.GetCurrentAttack());
        Assert.False(Player.GetComponent<ZSyncAnimation>().GetBool("bow_aim"));
        Assert.False(Player.IsAutoRunning());
        // JoyAttack is held as well, so releasing Attack alone below does not lift the attack
        // block.
        ZInput.SetButton("JoyAttack", true);
        Frames(1);
        Assert.True(ZInput.IsMouseActive());

        // Gameplay stays blocked on the closing frame and the next one and is freed on the second;
        // the attack block lasts until Attack and JoyAttack are both released.
        Click("Close");
        Assert.True(ModalInput.BlockGameplay);
        Frames(1);
        Assert.True(ModalInput.BlockGameplay);
        Frames(1);
        Assert.False(ModalInput.BlockGameplay);
        Assert.False(ZInput.IsMouseActive());
        Assert.True(ModalInput.BlocksAttacks);
        ZInput.SetButton("Attack", false);
        Frames(1);
        Assert.True(ModalInput.BlocksAttacks);
        ZInput.SetButton("JoyAttack", false);
        Frames(1);
        Assert.False(ModalInput.BlocksAttacks);
    }

    [Fact]
    public void Find_gives_null_for_a_null_empty_or_differently_cased_id()
    {
        // Find matches ids case-sensitively: null, empty and a lower-cased id all give null.
        Assert.Null(PowerCatalog.Find(null));
        Assert.Null(PowerCatalog.Find(""));
        Assert.Null(PowerCatalog.Find("gp_eikthyr"));
        Assert.Equal("Eikthyr", PowerCatalog.Find("GP_Eikthyr").Name);
    }
}
