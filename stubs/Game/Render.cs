// Stand-in, not the game: plain recording versions of the ImGui, Vulkan and renderer types the mod
// calls (see ../shared/STUBS.md sections 3, 4 and 5-7). Nothing here draws; every call is
// recorded in public lists or counters so tests can read what the mod asked for.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Brutal.Numerics;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using KSA.Rendering;
using KSA.Rendering.Lighting;

// ---------------------------------------------------------------- ImGui
namespace Brutal.ImGuiApi
{
    /// <summary>A colour in four bytes.</summary>
    public struct ImColor8(byte r, byte g, byte b, byte a)
    {
        public byte R = r, G = g, B = b, A = a;
        public static implicit operator byte4(ImColor8 c) => new(c.R, c.G, c.B, c.A);
    }

    public sealed class ImGuiViewport
    {
        public float2 Pos;
        /// <summary>
        /// The size stays at 1920 by 1080 unless the host sets it, unlike Dear ImGui, where the
        /// main viewport takes the display size each frame.
        /// </summary>
        public float2 Size = new(1920, 1080);
    }

    /// <summary>Window widgets. Text lines are recorded; Press(label) makes the next Button/Checkbox of that label fire once.</summary>
    public static class ImGui
    {
        public static readonly ImGuiViewport MainViewport = new();
        /// <summary>Every Text line since the last NewFrame.</summary>
        public static readonly List<string> Texts = [];
        /// <summary>Every window title begun since the last NewFrame.</summary>
        public static readonly List<string> Windows = [];
        /// <summary>Every Button/Checkbox label shown since the last NewFrame.</summary>
        public static readonly List<string> Widgets = [];
        static readonly List<string> Pending = [];

        public static ImGuiViewport GetMainViewport() => MainViewport;

        /// <summary>Clears Texts, Windows, Widgets and the overlay draw list (pending presses stay).</summary>
        public static void NewFrame()
        {
            Texts.Clear();
            Windows.Clear();
            Widgets.Clear();
            ImGuiHelper.Overlay.Clear();
        }

        /// <summary>
        /// Begin always returns true here and only records the title, whereas Dear ImGui returns
        /// false when the window is collapsed or clipped.
        /// </summary>
        public static bool Begin(string title) { Windows.Add(title); return true; }
        public static void End() { }
        /// <summary>
        /// Text only adds the string to Texts, while Dear ImGui lays the line out and draws it.
        /// </summary>
        public static void Text(string text) => Texts.Add(text);
        /// <summary>
        /// SameLine and Separator do nothing here and leave no record, unlike Dear ImGui, where
        /// they move the next widget onto the current line or draw a horizontal rule.
        /// </summary>
        public static void SameLine() { }
        public static void Separator() { }

        /// <summary>The host: the next Button(label) (or Checkbox(label), which then toggles) returns true once.</summary>
        public static void Press(string label) => Pending.Add(label);

        static bool Take(string label)
        {
            Widgets.Add(label);
            return Pending.Remove(label);
        }

        /// <summary>
        /// Button returns true only when a matching Press is waiting, and each Press is used once,
        /// unlike Dear ImGui, where it returns true when the button is clicked in that frame. A
        /// Press for a label the mod never shows stays pending across NewFrame.
        /// </summary>
        public static bool Button(string label) => Take(label);

        /// <summary>
        /// Like Dear ImGui's Checkbox, this flips v and returns true, but here it happens on a
        /// pending Press rather than on a click.
        /// </summary>
        public static bool Checkbox(string label, ref bool v)
        {
            if (!Take(label)) return false;
            v = !v;
            return true;
        }
    }

    /// <summary>An overlay draw list that only records.</summary>
    public sealed class DrawList
    {
        public readonly List<(float2 A, float2 B, byte4 Color, float Thickness)> Lines = [];
        public readonly List<(float2 Pos, uint Color, string Text)> Texts = [];
        /// <summary>Eight corners each, bit0 = X, bit1 = Y, bit2 = Z.</summary>
        public readonly List<(float2[] Corners, byte4 Color, float Thickness)> Boxes = [];
        public readonly List<(float2 Centre, float Radius, byte4 Color, float Thickness, int Segments)> Circles = [];

        public void AddLine(float2 a, float2 b, byte4 color, float thickness) => Lines.Add((a, b, color, thickness));
        public void AddText(float2 pos, uint color, string text) => Texts.Add((pos, color, text));

        public void Clear()
        {
            Lines.Clear();
            Texts.Clear();
            Boxes.Clear();
            Circles.Clear();
        }
    }

    public static class ImGuiHelper
    {
        public static readonly DrawList Overlay = new();
        public static DrawList GetMainOverlayDrawList() => Overlay;

        public static void DrawWireBox(DrawList list, ReadOnlySpan<float2> corners, byte4 color, float thickness)
            => list.Boxes.Add((corners.ToArray(), color, thickness));

        public static void DrawCircle(DrawList list, float2 centre, float radius, byte4 color, float thickness, int segments)
            => list.Circles.Add((centre, radius, color, thickness, segments));
    }
}

// ---------------------------------------------------------------- Vulkan handles, enums, structs
namespace Brutal.VulkanApi
{
    public struct VkShaderModule(ulong handle) { public ulong Handle = handle; public readonly bool IsNull() => Handle == 0; }
    public struct VkPipelineLayout(ulong handle) { public ulong Handle = handle; public readonly bool IsNull() => Handle == 0; }
    public struct VkPipeline(ulong handle) { public ulong Handle = handle; public readonly bool IsNull() => Handle == 0; }
    public struct VkDescriptorSetLayout(ulong handle) { public ulong Handle = handle; public readonly bool IsNull() => Handle == 0; }
    public struct VkDescriptorSet(ulong handle) { public ulong Handle = handle; public readonly bool IsNull() => Handle == 0; }
    public struct VkBuffer(ulong handle) { public ulong Handle = handle; public readonly bool IsNull() => Handle == 0; }
    public struct VkRenderPass(ulong handle)
    {
        public ulong Handle = handle;
        public static VkRenderPass NullHandle => default;
        public readonly bool IsNull() => Handle == 0;
    }
    public struct VkPushConstantRange { public VkShaderStageFlags StageFlags; public uint Offset, Size; }

    [Flags] public enum VkSampleCountFlags { Count1 = 1, Count2 = 2, Count4 = 4, Count8 = 8, Count16 = 16 }
    [Flags] public enum VkShaderStageFlags { Vertex = 0x1, Fragment = 0x10, Compute = 0x20 }
    [Flags] public enum VkBufferUsageFlags { TransferSrc = 0x1, TransferDst = 0x2, UniformBuffer = 0x10, IndexBuffer = 0x40, VertexBuffer = 0x80 }
    [Flags] public enum VkMemoryPropertyFlags { DeviceLocal = 0x1, HostVisible = 0x2, HostCoherent = 0x4, HostCached = 0x8 }
    public enum VkPrimitiveTopology { PointList, LineList, LineStrip, TriangleList, TriangleStrip, TriangleFan }
    [Flags] public enum VkCullModeFlags { None = 0, Front = 1, Back = 2, FrontAndBack = 3 }
    public enum VkFrontFace { CounterClockwise, Clockwise }
    public enum VkPolygonMode { Fill, Line, Point }
    public enum VkVertexInputRate { Vertex, Instance }
    public enum VkPipelineBindPoint { Graphics, Compute }

    public unsafe struct VkPipelineShaderStageCreateInfo
    {
        public byte* Name;
        public VkShaderStageFlags Stage;
        public VkShaderModule Module;
    }

    public struct VkPipelineInputAssemblyStateCreateInfo { public VkPrimitiveTopology Topology; }

    public struct VkPipelineRasterizationStateCreateInfo
    {
        public VkCullModeFlags CullMode;
        public VkFrontFace FrontFace;
        public VkPolygonMode PolygonMode;
        public float LineWidth;
    }

    public struct VkPipelineDynamicStateCreateInfo { public int DynamicStateCount; }
    public struct VkPipelineViewportStateCreateInfo { public int ViewportCount, ScissorCount; }
    public struct VkPipelineDepthStencilStateCreateInfo { public bool DepthTestEnable, DepthWriteEnable; }
    public struct VkPipelineColorBlendStateCreateInfo { public bool BlendEnable, Additive; }

    public unsafe struct VkGraphicsPipelineCreateInfo
    {
        public VkRenderPass RenderPass;
        public VkPipelineLayout Layout;
        public int StageCount;
        public ShaderStages? Stages;
        public VkPipelineDynamicStateCreateInfo DynamicState;
        public VkPipelineViewportStateCreateInfo ViewportState;
        public VertexInput? VertexInputState;
        public VkPipelineInputAssemblyStateCreateInfo* InputAssemblyState;
        public VkPipelineRasterizationStateCreateInfo* RasterizationState;
        public VkPipelineDepthStencilStateCreateInfo DepthStencilState;
        public VkPipelineColorBlendStateCreateInfo ColorBlendState;
        public VkSampleCountFlags Samples;
    }

    internal static class Handles
    {
        static ulong _next = 0x1000;
        internal static ulong Next() => Interlocked.Increment(ref _next);
    }
}

// ---------------------------------------------------------------- Vulkan helpers
namespace Brutal.VulkanApi.Abstractions
{
    public struct ByteSize(long bytes)
    {
        public long Bytes = bytes;
        public static ByteSize Of<T>(int count) => new((long)Unsafe.SizeOf<T>() * count);
        public override readonly string ToString() => $"{Bytes} B";
    }

    public struct ByteSize32(uint bytes) { public uint Bytes = bytes; }

    /// <summary>The shader stages of a pipeline, copied from the given infos.</summary>
    public sealed class ShaderStages
    {
        public readonly VkPipelineShaderStageCreateInfo[] Infos;
        public int Count => Infos.Length;
        public readonly bool OwnsModules;

        public ShaderStages(Device device, Span<VkPipelineShaderStageCreateInfo> infos, object? specialization, bool ownsModules)
        {
            Infos = infos.ToArray();
            OwnsModules = ownsModules;
        }
    }

    /// <summary>A vertex-input description; records its bindings.</summary>
    public sealed class VertexInput(int bindingCount, int attributeCount) : IDisposable
    {
        public readonly int BindingCount = bindingCount, AttributeCount = attributeCount;
        public readonly List<(int Binding, int FirstLocation, int Stride, int FieldCount, VkVertexInputRate Rate)> Bindings = [];
        public bool Disposed { get; private set; }

        public VertexInput AddBindingWithAttributes<T>(int binding, int firstLocation, VkVertexInputRate rate) where T : unmanaged
        {
            int fields = typeof(T).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Length;
            Bindings.Add((binding, firstLocation, Unsafe.SizeOf<T>(), fields, rate));
            return this;
        }

        public void Dispose() => Disposed = true;
    }

    /// <summary>A GPU buffer; its memory is a byte array of BufferSize bytes.</summary>
    public sealed class BufferEx
    {
        public sealed class CreateInfo
        {
            public string Name = "";
            public VkBufferUsageFlags BufferUsage;
            public ByteSize BufferSize;
            public VkMemoryPropertyFlags AllocRequiredProperties;
        }

        public readonly CreateInfo Info;
        public readonly byte[] Memory;
        public VkBuffer VkBuffer { get; } = new(Handles.Next());
        public int MapCount { get; private set; }

        public BufferEx(CreateInfo info)
        {
            Info = info;
            Memory = new byte[checked((int)info.BufferSize.Bytes)];
        }

        public MappedMemory Map()
        {
            MapCount++;
            return new MappedMemory(Memory);
        }
    }

    /// <summary>A mapping of a buffer's whole memory.</summary>
    public sealed class MappedMemory(byte[] bytes)
    {
        public readonly byte[] Bytes = bytes;
        public Span<T> AsSpan<T>() where T : unmanaged => MemoryMarshal.Cast<byte, T>(Bytes.AsSpan());
    }
}

// ---------------------------------------------------------------- renderer pieces not named by the draw code
namespace KSA.Rendering
{
    /// <summary>The logical device: records pipelines made and destroyed.</summary>
    public sealed class Device
    {
        public readonly List<VkPipeline> LivePipelines = [];
        public int PipelinesCreated, PipelinesDestroyed, WaitIdleCalls, LayoutsCreated;
        /// <summary>What the last CreateGraphicsPipeline was given (pointer fields read at the call).</summary>
        public VkPrimitiveTopology LastTopology;
        public VkCullModeFlags LastCullMode;
        public VkSampleCountFlags LastSamples;
        public int LastStageCount;

        public void WaitIdle() => WaitIdleCalls++;

        public void DestroyPipeline(VkPipeline pipeline)
        {
            if (!LivePipelines.Remove(pipeline)) throw new InvalidOperationException("destroying an unknown pipeline");
            PipelinesDestroyed++;
        }

        public unsafe VkPipeline CreateGraphicsPipeline(PipelineCaches.Cache cache, in VkGraphicsPipelineCreateInfo info)
        {
            if (info.Layout.IsNull()) throw new InvalidOperationException("pipeline without a layout");
            if (info.Stages is null || info.StageCount != info.Stages.Count) throw new InvalidOperationException("pipeline stages do not match StageCount");
            if (info.InputAssemblyState == null || info.RasterizationState == null) throw new InvalidOperationException("pipeline without input assembly or rasterization state");
            LastTopology = info.InputAssemblyState->Topology;
            LastCullMode = info.RasterizationState->CullMode;
            LastSamples = info.Samples;
            LastStageCount = info.StageCount;
            var p = new VkPipeline(Handles.Next());
            LivePipelines.Add(p);
            PipelinesCreated++;
            return p;
        }

        public VkPipelineLayout CreatePipelineLayout(VkDescriptorSetLayout[] setLayouts, ReadOnlySpan<VkPushConstantRange> pushConstants)
        {
            LayoutsCreated++;
            return new VkPipelineLayout(Handles.Next());
        }
    }

    public sealed class BufferAllocator
    {
        public readonly List<BufferEx> Buffers = [];

        public BufferEx CreateBuffer(BufferEx.CreateInfo info)
        {
            var b = new BufferEx(info);
            Buffers.Add(b);
            return b;
        }
    }

    public sealed class CompileOptions
    {
        public bool HasIncludeCallback = true;
    }

    public static class ShaderCompilerResolve
    {
        public static CompileOptions GetCompileOptionsWithIncludeCallback() => new();
    }

    /// <summary>"Compiles" GLSL: checks every #include "x" resolves beside the virtual path, records the source.</summary>
    public static class ShaderModuleUtils
    {
        public static readonly List<(VkShaderStageFlags Stage, string Source, string VirtualPath)> Compiled = [];

        public static VkShaderModule FromString(Device device, byte[] source, VkShaderStageFlags stage, CompileOptions options, byte[] virtualPath)
        {
            string text = System.Text.Encoding.UTF8.GetString(source);
            string path = System.Text.Encoding.UTF8.GetString(virtualPath);
            string dir = System.IO.Path.GetDirectoryName(path) ?? "";
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (!line.StartsWith("#include")) continue;
                int a = line.IndexOf('"'), b = line.LastIndexOf('"');
                if (a < 0 || b <= a) throw new InvalidOperationException($"{path}: bad include line '{line}'");
                var inc = System.IO.Path.Combine(dir, line[(a + 1)..b]);
                if (!System.IO.File.Exists(inc)) throw new InvalidOperationException($"{path}: include not found: {inc}");
            }

            if (!text.Contains("void main")) throw new InvalidOperationException($"{path}: no main");
            Compiled.Add((stage, text, path));
            return new VkShaderModule(Handles.Next());
        }
    }

    public static unsafe class Presets
    {
        public static class Entrypoint
        {
            /// <summary>"main", null-terminated, never freed.</summary>
            public static readonly byte* Main = MakeMain();

            static byte* MakeMain()
            {
                var p = (byte*)NativeMemory.Alloc(5);
                p[0] = (byte)'m'; p[1] = (byte)'a'; p[2] = (byte)'i'; p[3] = (byte)'n'; p[4] = 0;
                return p;
            }
        }
    }

    public static class RenderingPresets
    {
        public static class ReverseZDepthStencil
        {
            public static readonly VkPipelineDepthStencilStateCreateInfo DepthTestNoWrite = new() { DepthTestEnable = true, DepthWriteEnable = false };
        }

        public static class BlendState
        {
            public static readonly VkPipelineColorBlendStateCreateInfo BlendAdditive = new() { BlendEnable = true, Additive = true };
        }
    }

    public static class PipelineCaches
    {
        public sealed class Cache { }
        public static readonly Cache Shared = new();
    }

    internal static class RenderingMarker { }
}

// ---------------------------------------------------------------- renderer types the draw code names
namespace KSA
{
    /// <summary>The value of IViewport.ShaderSlot.</summary>
    public enum ViewportShaderSlot { Main }

    public sealed class Renderer
    {
        public Device Device { get; set; } = new();
        public int MaxFramesInFlight { get; set; } = 2;
        public BufferAllocator Allocator { get; set; } = new();
        public VkPipelineDynamicStateCreateInfo DynamicStateInfo = new() { DynamicStateCount = 2 };
        public VkPipelineViewportStateCreateInfo ViewportState = new() { ViewportCount = 1, ScissorCount = 1 };
    }

    public sealed class RenderTarget
    {
        public VkSampleCountFlags Samples { get; set; } = VkSampleCountFlags.Count1;
        public VkRenderPass RenderPass { get; } = new(Handles.Next());
        public int SetupCalls;

        public void SetupGraphicsPipeline(ref VkGraphicsPipelineCreateInfo info)
        {
            SetupCalls++;
            info.RenderPass = RenderPass;
            info.Samples = Samples;
        }
    }

    /// <summary>Records what is bound and drawn.</summary>
    public sealed class CommandBuffer
    {
        /// <summary>Every Draw: (vertexCount, instanceCount).</summary>
        public readonly List<(int VertexCount, int InstanceCount)> Draws = [];
        public VkPipeline BoundPipeline;
        public VkPipelineLayout BoundLayout;
        public readonly List<VkDescriptorSet> BoundSets = [];
        public VkBuffer BoundVertexBuffer;
        /// <summary>For Program.SetViewport to count.</summary>
        public int ViewportSets;

        public void BindPipeline(VkPipelineBindPoint bindPoint, VkPipeline pipeline) => BoundPipeline = pipeline;

        public void BindDescriptorSets(VkPipelineBindPoint bindPoint, VkPipelineLayout layout, int firstSet,
            ReadOnlySpan<VkDescriptorSet> sets, ReadOnlySpan<ByteSize32> dynamicOffsets)
        {
            BoundLayout = layout;
            BoundSets.Clear();
            BoundSets.AddRange(sets.ToArray());
        }

        public void BindVertexBuffer(int binding, VkBuffer buffer, ByteSize offset) => BoundVertexBuffer = buffer;

        public void Draw(int vertexCount, int instanceCount, int firstVertex, int firstInstance)
        {
            if (BoundPipeline.IsNull()) throw new InvalidOperationException("draw without a pipeline");
            Draws.Add((vertexCount, instanceCount));
        }
    }

    public static class GlobalShaderBindings
    {
        public static VkDescriptorSetLayout DescriptorSetLayout = new(7);
        public static VkDescriptorSet DescriptorSet(ViewportShaderSlot type) => new(100 + (ulong)type);
    }

    public class StaticObjectModel
    {
        public enum DrawBucket { Opaque, ShaderBall, Transparent }
    }

    public class StaticObjectRenderer
    {
        public int ColorCalls;

        /// <summary>Harmony target: the game's colour pass per bucket and viewport.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteCommandsColor(CommandBuffer commandBuffer, IViewport viewport, int frameIndex, StaticObjectModel.DrawBucket bucket)
        {
            ColorCalls++;
        }
    }

    public class ColliderDebugDraw
    {
        public int Calls;

        /// <summary>Harmony target: the game's craft-collider drawing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Draw()
        {
            Calls++;
        }
    }

    /// <summary>Lights submitted for a frame.</summary>
    public sealed class LightSystem
    {
        public readonly List<(Light Light, IViewport Viewport)> Created = [];
        public void CreateLightInstance(Light light, IViewport viewport) => Created.Add((light, viewport));
        public void Clear() => Created.Clear();
    }

    public sealed class TonemapData
    {
        public float TonemapExposure = 1f;
    }

    public sealed class GameSettings
    {
        public sealed class GraphicsSettings { public float TonemapExposure = 1f; }
        public static GameSettings Current { get; set; } = new();
        public GraphicsSettings Graphics { get; set; } = new();
    }

    /// <summary>The console: records every command.</summary>
    public sealed class Terminal
    {
        public readonly List<string> Commands = [];
        /// <summary>Optional host handler run for each command.</summary>
        public Action<string>? OnExecute;

        public void Execute(string command)
        {
            Commands.Add(command);
            OnExecute?.Invoke(command);
        }
    }
}

namespace KSA.Rendering.Lighting
{
    /// <summary>A light; positions are camera-relative (Ego) metres.</summary>
    public sealed class Light
    {
        public bool Spot;
        public double3 PositionEgo, Direction;
        public float Range, OuterRad, InnerRad, Strength;
        public float3 Color;
        public int Flags;

        public static Light CreateSpotLight(double3 posEgo, double3 dir, float range, float outerRad, float innerRad, float3 color, float strength, int flags)
            => new() { Spot = true, PositionEgo = posEgo, Direction = dir, Range = range, OuterRad = outerRad, InnerRad = innerRad, Color = color, Strength = strength, Flags = flags };

        public static Light CreatePointLight(double3 posEgo, float range, float3 color, float strength, int flags)
            => new() { PositionEgo = posEgo, Range = range, Color = color, Strength = strength, Flags = flags };
    }
}

namespace RenderCore
{
    public enum MeshAttribute { Position, Normal, TexCoord0, Color }
}

namespace RenderCore.Shaders { internal static class ShadersMarker { } }
namespace Brutal.Render.Mesh { internal static class MeshMarker { } }
namespace Brutal { internal static class BrutalMarker { } }
