/*
 * Compiles the light-dot shaders from embedded GLSL and creates the Vulkan objects needed to draw
 * them. Build runs before the first draw. It compiles both stages, makes a pipeline layout around
 * the global descriptor set and allocates mapped, host-visible vertex buffers, one per frame slot.
 * Pipeline then creates the graphics pipeline for the current target. It runs again whenever the
 * target's sample count differs, waiting for the device to go idle before destroying the old
 * pipeline.
 */
using System;
using System.IO;
using System.Text;

using Brutal;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;

using Core;

using KSA;
using KSA.Rendering;

using RenderCore;
using RenderCore.Shaders;

namespace LaunchCatapult;

internal static partial class LightPoints
{
    /// <summary>
    /// Expands each instance into a square in screen space. The bit operations turn vertex indices
    /// 0 to 3 into corners (-1,-1), (1,-1), (-1,1) and (1,1), in triangle-strip order. The radius
    /// is projected to pixels, then clamped between the instance's minimum and 160 px. For example,
    /// a radius of 2 m at w=100, with a y scale of 1 on a screen 1080 pixels high, gives
    /// 2*1*540/100 = 10.8 px. The offset is multiplied by clip.w, so it stays in pixels after the
    /// perspective divide.
    /// </summary>
    private const string VertSource =
        "#version 450\n" +
        "#include \"Common/Global.glsl\"\n" +
        "\n" +
        "layout (location = 0) in vec4 inPosRadius;      // xyz: metres from the camera; w: glow radius, metres\n" +
        "layout (location = 1) in vec4 inColorMin;       // rgb: colour added at the middle; a: smallest radius, pixels\n" +
        "\n" +
        "layout (location = 0) out vec3 outColor;\n" +
        "layout (location = 1) out vec2 outUv;\n" +
        "\n" +
        "const float MAX_RADIUS_PX = 160.0;\n" +
        "\n" +
        "void main()\n" +
        "{\n" +
        "    vec2 corner = vec2(float(gl_VertexIndex & 1), float(gl_VertexIndex >> 1)) * 2.0 - 1.0;\n" +
        "    vec4 clip = global.camera.viewProjection * vec4(inPosRadius.xyz, 1.0);\n" +
        "    float halfHeightPx = 0.5 * float(global.camera.screenHeight);\n" +
        "    float projected = inPosRadius.w * abs(global.camera.projection[1][1]) * halfHeightPx / max(clip.w, 1e-3);\n" +
        "    float radiusPx = clamp(projected, inColorMin.a, MAX_RADIUS_PX);\n" +
        "    vec2 pixel = vec2(2.0 / float(global.camera.screenWidth), 2.0 / float(global.camera.screenHeight));\n" +
        "    clip.xy += corner * radiusPx * pixel * clip.w;\n" +
        "    gl_Position = clip;\n" +
        "    outColor = inColorMin.rgb;\n" +
        "    outUv = corner;\n" +
        "}";

    /// <summary>
    /// Discards anything outside the unit circle and scales the colour by a Gaussian core plus a
    /// cubic skirt. At the middle the factor is 1.22. At the rim the skirt reaches 0 and the core
    /// is exp(-28), so the square's edge does not show.
    /// </summary>
    private const string FragSource =
        "#version 450\n" +
        "\n" +
        "layout (location = 0) in vec3 inColor;\n" +
        "layout (location = 1) in vec2 inUv;\n" +
        "\n" +
        "layout (location = 0) out vec4 outColor;\n" +
        "\n" +
        "void main()\n" +
        "{\n" +
        "    float r2 = dot(inUv, inUv);\n" +
        "    if (r2 >= 1.0)\n" +
        "        discard;\n" +
        "    float r = sqrt(r2);\n" +
        "    // a bright middle a fifth of the radius wide, and a faint skirt that reaches nothing at the rim\n" +
        "    float core = exp(-r2 * 28.0);\n" +
        "    float skirt = (1.0 - r) * (1.0 - r) * (1.0 - r) * 0.22;\n" +
        "    outColor = vec4(inColor * (core + skirt), 1.0);\n" +
        "}";

    /// <summary>
    /// Builds the two shaders on the first draw rather than at load. Both are compiled from GLSL source with
    /// the game's include callback, so the vertex shader can include the game's Common/Global.glsl. Then it
    /// builds the pipeline layout and one mapped vertex buffer per frame in flight.
    /// </summary>
    private static unsafe void Build(Renderer renderer)
    {
        // Looks for the shader folder beside the assembly that holds Program. If there is no
        // directory, root is empty and the path becomes relative.
        string root = Path.GetDirectoryName(typeof(Program).Assembly.Location) ?? "";
        string shaders = Path.Combine(root, "Content", "Core", "Shaders");

        // A missing include throws here with a readable message. The hook catches it and switches
        // the lights off.
        if (!File.Exists(Path.Combine(shaders, "Common", "Global.glsl")))
        {
            throw new FileNotFoundException("the game's Common/Global.glsl is not under " + shaders);
        }

        var compile = ShaderCompilerResolve.GetCompileOptionsWithIncludeCallback();

        // The compiled text is VertSource. The last argument gives that source a path inside the
        // game's shader folder.
        _vert = ShaderModuleUtils.FromString(
            renderer.Device,
            Encoding.UTF8.GetBytes(VertSource),
            VkShaderStageFlags.Vertex,
            compile,
            Encoding.UTF8.GetBytes(Path.Combine(shaders, "LaunchCatapult_LightPoint.vert")));

        _frag = ShaderModuleUtils.FromString(
            renderer.Device,
            Encoding.UTF8.GetBytes(FragSource),
            VkShaderStageFlags.Fragment,
            compile,
            Encoding.UTF8.GetBytes(Path.Combine(shaders, "LaunchCatapult_LightPoint.frag")));

        Span<VkPipelineShaderStageCreateInfo> info = stackalloc VkPipelineShaderStageCreateInfo[2];
        info[0] = new VkPipelineShaderStageCreateInfo
        {
            Name = Presets.Entrypoint.Main, Stage = VkShaderStageFlags.Vertex, Module = _vert,
        };

        info[1] = new VkPipelineShaderStageCreateInfo
        {
            Name = Presets.Entrypoint.Main, Stage = VkShaderStageFlags.Fragment, Module = _frag,
        };

        // Built once and reused by every pipeline rebuild.
        _stages = new ShaderStages(renderer.Device, info, null, true);

        var layouts = new VkDescriptorSetLayout[] { GlobalShaderBindings.DescriptorSetLayout };
        // Holds only set 0, the global set, and no push constants. Draw binds its descriptor set
        // with this layout.
        _layout = renderer.Device.CreatePipelineLayout(layouts, ReadOnlySpan<VkPushConstantRange>.Empty);

        // One buffer per frame in flight, at least three: the CPU stages a new frame and maps it while the
        // renderer may still be reading a buffer a previous command buffer uses.
        int frames = Math.Max(renderer.MaxFramesInFlight, 3);
        _buffers = new BufferEx[frames];
        _maps = new MappedMemory[frames];
        for (int i = 0; i < frames; i++)
        {
            // Each buffer holds Max instances of 32 bytes each, so 512 KiB. Because the memory is
            // host-coherent, the copy in Draw needs no flush.
            _buffers[i] = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = "LaunchCatapultLightPoints",
                BufferUsage = VkBufferUsageFlags.VertexBuffer,
                BufferSize = ByteSize.Of<Instance>(Max),
                AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
            });
            // Stays mapped. Draw writes through this mapping every frame.
            _maps[i] = _buffers[i].Map();
        }

        _built = true;
        Log.Info($"light points: shaders compiled, {frames} buffers of {Max} lights");
    }

    /// <summary>Builds the pipeline. It is rebuilt only when the picture's sample count changes.</summary>
    private static unsafe void Pipeline(Renderer renderer, RenderTarget target)
    {
        // Waiting for idle means no frame still in flight is using the old pipeline when it is
        // destroyed.
        if (!_pipeline.IsNull())
        {
            renderer.Device.WaitIdle();
            renderer.Device.DestroyPipeline(_pipeline);
            _pipeline = default;
        }

        var assembly = new VkPipelineInputAssemblyStateCreateInfo { Topology = VkPrimitiveTopology.TriangleStrip };
        var rasterization = new VkPipelineRasterizationStateCreateInfo
        {
            CullMode = VkCullModeFlags.None,
            FrontFace = VkFrontFace.CounterClockwise,
            PolygonMode = VkPolygonMode.Fill,
            LineWidth = 1f,
        };

        // Uses one binding, advanced per instance, with two attributes taken from Instance. The
        // corners come from gl_VertexIndex, not from vertex data.
        using var vertexInput = new VertexInput(1, 2).AddBindingWithAttributes<Instance>(
            0, 0, VkVertexInputRate.Instance);

        // RenderPass is null. target.SetupGraphicsPipeline completes this info for the game's
        // picture before creation. The depth state tests depth but does not write it, so the dots
        // do not hide one another.
        var info = new VkGraphicsPipelineCreateInfo
        {
            RenderPass = VkRenderPass.NullHandle,
            Layout = _layout,
            StageCount = _stages.Count,
            Stages = _stages,
            DynamicState = renderer.DynamicStateInfo,
            ViewportState = renderer.ViewportState,
            VertexInputState = vertexInput,
            InputAssemblyState = &assembly,
            RasterizationState = &rasterization,
            DepthStencilState = RenderingPresets.ReverseZDepthStencil.DepthTestNoWrite,
            ColorBlendState = RenderingPresets.BlendState.BlendAdditive,
        };

        target.SetupGraphicsPipeline(ref info);
        _pipeline = renderer.Device.CreateGraphicsPipeline(PipelineCaches.Shared, info);
        // Lets Draw notice when the sample count changes.
        _samples = target.Samples;
        Log.Info($"light points: pipeline built for {_samples} samples");
    }
}
