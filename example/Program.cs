// The host's part: loads the stand-in world, loads the plugin as the loader does, runs frames and
// reads typed commands from standard input, one a line (see README.md).
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

static class Program
{
    static Player _player;
    static GameObject _manager;

    static int Main()
    {
        _player = World.Load();
        _manager = new GameObject("BepInEx_Manager");
        // DontDestroyOnLoad puts the manager in the kept set, so Object.UnloadScene skips it when
        // the world's scene objects are destroyed, and the plugin outlives world reloads.
        Object.DontDestroyOnLoad(_manager);
        // AddComponent runs the plugin's Awake at once. The five frames that follow run its
        // Update, LateUpdate and OnGUI, so the first Repaint has filled Engine.Drawn before any
        // command is read.
        _manager.AddComponent<Plugin>();
        Engine.Frames(5);

        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            // The line splits into at most two parts: the command and the rest. For example, "drag
            // 30 -20" gives ["drag", "30 -20"]. Blank lines and lines whose first word starts with
            // # are skipped without echo.
            string[] words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#"))
                continue;
            System.Console.WriteLine("> " + line.Trim());
            string arg = words.Length > 1 ? words[1] : "";
            try
            {
                if (!Run(words[0], arg))
                    return 0;
            }
            catch (Exception e)
            {
                System.Console.WriteLine($"cannot {line.Trim()}: {e.Message}");
            }
            // Five frames run after every command, including a failed one. This lets a key pressed
            // for the next frame and any queued mouse events take effect, and Engine.Drawn then
            // reflects the newest Repaint.
            Engine.Frames(5);
        }
        return 0;
    }

    static bool Run(string command, string arg)
    {
        // The argument splits on single spaces for the commands that need two values. For example,
        // "config Speed 2" gives args ["Speed", "2"]. A missing second value throws in args[1],
        // and Main reports that as "cannot ...".
        string[] args = arg.Split(' ');
        switch (command)
        {
            case "frames": Engine.Frames(int.Parse(arg)); break;
            // The key name is parsed without regard to case, so "key escape" gives KeyCode.Escape.
            // Input.Press makes it count as down on the next frame only.
            case "key": Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), arg, true)); break;
            case "hold": ZInput.SetButton(arg, true); break;
            case "release": ZInput.SetButton(arg, false); break;
            case "click": Click(arg); break;
            case "scroll":
                Vector2 list = Engine.Drawn.Last(c => c.Kind == "scroll").Rect.center;
                Engine.Queue(EventType.ScrollWheel, list, new Vector2(0f, float.Parse(arg)));
                break;
            case "drag":
                // The drag starts 10 units inside the first window's corner. For example, with the
                // window at (100, 50) and "drag 30 -20", the mouse goes down at (110, 60), drags
                // to (140, 40) with delta (30, -20), and comes up at (140, 40).
                Rect window = Engine.Drawn.First(c => c.Kind == "window").Rect;
                var from = new Vector2(window.x + 10f, window.y + 10f);
                var delta = new Vector2(float.Parse(args[0]), float.Parse(args[1]));
                Engine.Queue(EventType.MouseDown, from);
                Engine.Queue(EventType.MouseDrag, from + delta, delta);
                Engine.Queue(EventType.MouseUp, from + delta);
                break;
            case "globalkey": ZoneSystem.instance.SetGlobalKey(arg); break;
            case "mount": World.Mount(arg, true); break;
            case "unmount": World.Mount(arg, false); break;
            case "config":
                // First throws when no config entry has that key, and Main prints the exception.
                _manager.GetComponent<Plugin>().Config.Entries.First(e => e.Key == args[0]).SetSerializedValue(args[1]);
                break;
            case "window": SetWindow(args[0], args[1] == "on"); break;
            case "die": _player.m_health = 0f; break;
            case "respawn": _player.OnSpawned(); break;
            case "client": ZNet.instance.m_isServer = false; break;
            case "show": Show(); break;
            case "quit":
                // Destroy removes the manager's components at once and calls the plugin's
                // OnDestroy. After one more frame, Show finds no Plugin component and prints
                // "plugin unloaded". Returning false ends Main.
                Object.Destroy(_manager);
                Engine.Frames(1);
                Show();
                return false;
            default: System.Console.WriteLine("unknown command " + command); break;
        }
        return true;
    }

    /// <summary>Clicks the centre of the drawn control whose text is the given one, or else contains it.</summary>
    static void Click(string text)
    {
        // An exact text match is preferred; otherwise the first control whose text contains the
        // argument is used. First throws if neither is found. Both mouse events are handled in the
        // next frame's event pass, before its Repaint.
        GUI.Drawn control = Engine.Drawn.FirstOrDefault(c => c.Text == text) ??
            Engine.Drawn.First(c => c.Text.Contains(text));
        Engine.Queue(EventType.MouseDown, control.Rect.center);
        Engine.Queue(EventType.MouseUp, control.Rect.center);
    }

    static void SetWindow(string name, bool on)
    {
        switch (name)
        {
            case "menu": Menu.m_visible = on; break;
            case "console": Console.m_visible = on; break;
            case "inventory": InventoryGui.m_visible = on; break;
            case "store": StoreGui.m_visible = on; break;
            case "textinput": TextInput.m_visible = on; break;
            case "map": Minimap.m_largeMap = on; break;
            case "chat": Chat.instance.m_focused = on; break;
            default: throw new ArgumentException("no window " + name);
        }
    }

    static void Show()
    {
        // Engine.Drawn holds only the controls from the last Repaint, so "closed" means no window
        // was drawn in that frame.
        GUI.Drawn window = Engine.Drawn.FirstOrDefault(c => c.Kind == "window");
        System.Console.WriteLine(window == null ? "window: closed" : "window: open " + window.Rect);
        foreach (GUI.Drawn control in Engine.Drawn.Where(c => c.Kind != "window" && c.Kind != "scroll"))
            System.Console.WriteLine("  " + control);
        var effects = _player.GetSEMan().GetStatusEffects().Select(se => $"{se.name} ttl {se.m_ttl:0.#}");
        System.Console.WriteLine("effects: " + (effects.Any() ? string.Join(", ", effects) : "none"));
        System.Console.WriteLine($"guardian power: {_player.GetGuardianPowerName()}, cooldown {_player.m_guardianPowerCooldown:0.#}");
        _player.GetGuardianPowerHUD(out StatusEffect hud, out float cooldown);
        System.Console.WriteLine(hud == null ? "HUD: none" : $"HUD: {hud.name}, cooldown {cooldown:0.#}");
        System.Console.WriteLine($"cursor: {(Cursor.visible ? "visible" : "hidden")}, {Cursor.lockState}, mouse active {ZInput.IsMouseActive()}");
        System.Console.WriteLine($"menu: {(Menu.IsVisible() ? "open" : "closed")}");
        System.Console.WriteLine($"attack: {(_player.GetCurrentAttack() == null ? "none" : "in progress")}, draw {_player.GetComponent<ZSyncAnimation>().GetBool("bow_aim")}, autorun {_player.IsAutoRunning()}");
        System.Console.WriteLine($"player: {(_player.IsDead() ? "dead" : "alive")}, ZDO requests {ZDOMan.instance.m_requested.Count}");
        // The null-conditional covers the state after "quit", when GetComponent returns null.
        var settings = _manager.GetComponent<Plugin>()?.Config.Entries.Select(e => $"{e.Key}={e.BoxedValue}");
        System.Console.WriteLine("settings: " + (settings == null ? "plugin unloaded" : string.Join(", ", settings)));
    }
}
