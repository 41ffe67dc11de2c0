/*
 * Holds the per-frame list of lights to draw and the state that the drawing code shares. Callers
 * clear the list and add lights each frame. The render hook later copies the first _count entries
 * into a GPU buffer and draws them. The flags and Vulkan handles declared here are set by the
 * build and pipeline code and read by the draw.
 */
using Brutal.Numerics;

namespace LaunchCatapult;

/// <summary>
/// Glowing round dots drawn for bright lights. They are screen-space point sprites, four vertices per light,
/// blended additively. They are tested against the depth buffer but never write it.
/// </summary>
internal static partial class LightPoints
{
    /// <summary>
    /// The drawn dot. The vertex shader reads it through vertex attributes, so it owns the layout: PosRadius
    /// first at location 0, then ColorMin at location 1, in the same order as the shader. The pipeline states
    /// a rate of Instance. It is drawn instanced, `vkCmdDraw (4, count, 0, 0)`, from one mapped buffer per
    /// frame in flight. Not a reference to a game type.
    /// </summary>
    public struct Instance
    {
        /// <summary>Where the dot is, in metres from the camera, and the glow radius in metres.</summary>
        public float4 PosRadius;

        /// <summary>Red, green and blue for the middle of the dot, and the smallest radius on the screen in pixels.</summary>
        public float4 ColorMin;
    }

    /// <summary>The most lights staged for one frame; further ones are dropped.</summary>
    public const int Max = 16384;

    /// <summary>
    /// Reused every frame. Only the first _count entries are live, so Clear leaves old data in
    /// place and does not wipe it.
    /// </summary>
    private static readonly Instance[] Staged = new Instance[Max];
    /// <summary>
    /// Number of live entries in Staged, from 0 to Max. The draw also uses it as the instance
    /// count.
    /// </summary>
    private static int _count;
    /// <summary>
    /// Set when a draw throws. The hook then skips drawing for the rest of the session, and nothing
    /// here resets it.
    /// </summary>
    private static bool _failed;
    /// <summary>
    /// Set only as the last step of Build.
    /// </summary>
    private static bool _built;
    /// <summary>
    /// Keeps the warning about a different render target to a single log line.
    /// </summary>
    private static bool _strayTarget;
    private static VkShaderModule _vert;
    private static VkShaderModule _frag;
    private static ShaderStages _stages;
    private static VkPipelineLayout _layout;
    private static VkPipeline _pipeline;
    /// <summary>
    /// Sample count the current pipeline was built for. When the target's count differs, Draw
    /// rebuilds the pipeline.
    /// </summary>
    private static VkSampleCountFlags _samples;
    /// <summary>
    /// Empty until Build runs. After that, each frame slot has one buffer here and its mapping in
    /// _maps at the same index.
    /// </summary>
    private static BufferEx[] _buffers = Array.Empty<BufferEx>();
    private static MappedMemory[] _maps = Array.Empty<MappedMemory>();

    /// <summary>True once drawing has failed and been switched off.</summary>
    public static bool Failed => _failed;

    /// <summary>How many lights were drawn in the last frame.</summary>
    public static int Drawn { get; private set; }

    /// <summary>The live state, in words.</summary>
    public static string State
    {
        get
        {
            if (_failed)
            {
                return "failed, see the log";
            }

            if (!_built)
            {
                return "not built yet";
            }

            return $"drawing {Drawn}";
        }
    }

    /// <summary>Drops every staged light.</summary>
    public static void Clear()
    {
        _count = 0;
    }

    /// <summary>Stage a glowing dot for the next frame. Lights beyond <see cref="Max"/> are dropped for the frame.</summary>
    public static void Add(in float3 posEgo, float radiusM, in float3 color, float minPx)
    {
        // Once 16384 lights are staged, the call returns without a word, so the 16385th and later
        // lights of that frame are lost.
        if (_count >= Max)
        {
            return;
        }

        // Writes the fields of the array slot in place. Clear is the only way to reuse a slot.
        Staged[_count].PosRadius = new float4(posEgo.X, posEgo.Y, posEgo.Z, radiusM);
        Staged[_count].ColorMin = new float4(color.X, color.Y, color.Z, minPx);
        _count++;
    }
}
