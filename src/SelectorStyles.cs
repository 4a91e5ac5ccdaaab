/*
 * Builds the GUIStyles the selector window draws with, copying Unity's default skin and replacing
 * backgrounds with solid-colour textures. It reads GUI.skin, so it must be constructed where Unity
 * allows GUI access, such as inside OnGUI.
 */
using UnityEngine;

namespace Sydabex.ForsakenPowerHotbar;

internal sealed class SelectorStyles
{
    public readonly GUIStyle Window;
    public readonly GUIStyle Title;
    public readonly GUIStyle Label;
    public readonly GUIStyle Small;
    public readonly GUIStyle Detail;
    public readonly GUIStyle Name;
    public readonly GUIStyle Button;
    public readonly GUIStyle Row;
    public readonly GUIStyle Badge;

    public SelectorStyles()
    {
        Window = new GUIStyle(GUI.skin.window)
        {
            padding = new RectOffset(0, 0, 0, 0)
        };
        // Normal and onNormal share one texture so the window looks the same whether or not it is
        // focused.
        Window.normal.background = Texture(new Color(0.075f, 0.086f, 0.100f, 1f));
        Window.onNormal.background = Window.normal.background;
        Window.border = new RectOffset(0, 0, 0, 0);

        Title = Text(22, new Color(0.96f, 0.88f, 0.66f), FontStyle.Bold);
        Label = Text(15, Color.white);
        Small = Text(12, new Color(0.67f, 0.72f, 0.76f));
        // Detail keeps Small's size and colour but wraps text and anchors it top-left for long
        // descriptions.
        Detail = new GUIStyle(Small)
        {
            wordWrap = true,
            alignment = TextAnchor.UpperLeft
        };
        Name = Text(16, Color.white, FontStyle.Bold);
        Badge = Text(11, new Color(0.90f, 0.76f, 0.43f), FontStyle.Bold);
        Badge.alignment = TextAnchor.UpperRight;

        Button = new GUIStyle(GUI.skin.button)
        {
            fontSize = 14,
            alignment = TextAnchor.MiddleCenter,
            border = new RectOffset(0, 0, 0, 0)
        };
        Button.normal.background = Texture(new Color(0.20f, 0.23f, 0.27f));
        Button.hover.background = Texture(new Color(0.29f, 0.33f, 0.37f));
        Button.active.background = Texture(new Color(0.34f, 0.29f, 0.18f));
        Button.normal.textColor = Button.hover.textColor =
            Button.active.textColor = Color.white;

        // Row inherits Button's font, borders, white text and active texture, changing only the
        // alignment and the normal and hover backgrounds.
        Row = new GUIStyle(Button)
        {
            alignment = TextAnchor.MiddleLeft
        };
        Row.normal.background = Texture(new Color(0.115f, 0.130f, 0.150f));
        Row.hover.background = Texture(new Color(0.19f, 0.21f, 0.24f));
    }

    /// <summary>
    /// Every text style starts middle-left aligned, with no padding and no wrapping.
    /// </summary>
    static GUIStyle Text(int size, Color color, FontStyle weight = FontStyle.Normal)
    {
        return new GUIStyle(GUI.skin.label)
        {
            fontSize = size,
            fontStyle = weight,
            alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(0, 0, 0, 0),
            wordWrap = false,
            normal = { textColor = color }
        };
    }

    /// <summary>
    /// A single pixel stretched as a flat background. Apply uploads it, and HideAndDontSave keeps
    /// it out of the scene hierarchy.
    /// </summary>
    static Texture2D Texture(Color color)
    {
        var texture = new Texture2D(1, 1)
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        texture.SetPixel(0, 0, color);
        texture.Apply();
        return texture;
    }
}
