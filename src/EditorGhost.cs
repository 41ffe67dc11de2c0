/*
 * Draws the sled as a ghost outline under the craft in the vehicle editor, on the overlay draw
 * list, each GUI frame while the editor is open and the ghost is on. Sled.Gui calls Draw.
 */
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace LaunchCatapult;

/// <summary>
/// The sled's outline in the vehicle editor.
/// </summary>
internal static class EditorGhost
{
    static bool _on = true;
    static int _frames;

    public static bool On
    {
        get => _on;
        set { if (_on != value) Log.Info($"editor ghost {(value ? "on" : "off")}"); _on = value; }
    }

    public static string StatusLine =>
        $"editor ghost {(On ? "on" : "off")}, editor {(Program.EditorFlag ? "open" : "closed")}, drawn {_frames} frames";

    /// <summary>A rectangle with a centre line in the lower middle of the main viewport, where the craft stands.</summary>
    public static void Draw()
    {
        if (!On || !Program.EditorFlag) return;
        var vp = ImGui.GetMainViewport();
        var c = vp.Pos + new float2(vp.Size.X * 0.5f, vp.Size.Y * 0.8f);
        float w = vp.Size.X * 0.3f, h = vp.Size.Y * 0.03f;
        var col = new byte4(80, 200, 255, 160);
        var list = ImGuiHelper.GetMainOverlayDrawList();
        float2 a = c + new float2(-w, -h), b = c + new float2(w, -h), d = c + new float2(w, h), e = c + new float2(-w, h);
        list.AddLine(a, b, col, 2);
        list.AddLine(b, d, col, 2);
        list.AddLine(d, e, col, 2);
        list.AddLine(e, a, col, 2);
        list.AddLine(c + new float2(-w, 0), c + new float2(w, 0), col, 1);
        _frames++;
    }
}
