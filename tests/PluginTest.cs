/*
 * Gives each test a fresh world with its local player and the plugin added to a manager object,
 * with console output captured into Log. Helpers turn key presses, clicks and frame counts into
 * engine calls and read the player's status effects as "name:ttl" strings. Disposing destroys the
 * manager, which unloads the plugin, and restores the console.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test loads the stand-in world and the plugin as the loader does, and destroys the plugin at
/// its end. Log lines are kept in Log.
/// </summary>
public abstract class PluginTest : IDisposable
{
    protected readonly Player Player;
    protected readonly GameObject Manager;
    protected readonly StringWriter Log = new StringWriter();
    readonly TextWriter _out = System.Console.Out;

    protected PluginTest()
    {
        // The log source writes to the console, so redirecting it lets tests read the plugin's log
        // lines from Log.
        System.Console.SetOut(Log);
        Player = World.Load();
        Manager = new GameObject("BepInEx_Manager");
        // Keeps the manager when a test calls World.Load again, which unloads the scene.
        Object.DontDestroyOnLoad(Manager);
        Manager.AddComponent<Plugin>();
        Engine.Frames(1);
    }

    public void Dispose()
    {
        Object.Destroy(Manager);
        System.Console.SetOut(_out);
    }

    protected static void Frames(int count) => Engine.Frames(count);

    protected static void Press(KeyCode key)
    {
        Input.Press(key);
        Frames(1);
    }

    protected static void Unlock(string bossKey, string trophy)
    {
        ZoneSystem.instance.SetGlobalKey(bossKey);
        World.Mount(trophy, true);
    }

    protected static void UnlockEikthyr() => Unlock("defeated_eikthyr", "TrophyEikthyr");

    protected static GUI.Drawn Drawn(string text) => Engine.Drawn.FirstOrDefault(c => c.Text == text);

    protected static void Click(string text)
    {
        Vector2 at = Drawn(text).Rect.center;
        Engine.Queue(EventType.MouseDown, at);
        Engine.Queue(EventType.MouseUp, at);
        Frames(1);
    }

    protected static string[] Effects(Player player) =>
        player.GetSEMan().GetStatusEffects().Select(se => $"{se.name}:{se.m_ttl}").ToArray();

    protected static void SetMode(PowerMode mode) => Plugin.Settings.Mode.Value = mode;
}
