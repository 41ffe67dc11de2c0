/*
 * Hooks the game's static-object colour pass and draws the staged lights after the ShaderBall
 * bucket of the main viewport. The postfix resets Drawn and skips the work when nothing is staged
 * or drawing has failed. It wraps Draw so that any exception sets the failure flag. Draw builds
 * the shaders and buffers once and rebuilds the pipeline when needed. It then copies the staged
 * instances into the buffer for the current frame slot and records one instanced draw.
 */
using System;

using Brutal;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;

using Core;

using HarmonyLib;

using KSA;
using KSA.Rendering;

namespace LaunchCatapult;

/// <summary>
/// The drawing part of <see cref="LightPoints"/>: the per-frame upload and draw, and the hook that calls them
/// after the static objects.
/// </summary>
internal static partial class LightPoints
{
    /// <summary>
    /// Copies the staged lights into this frame's buffer and draws them into the game's main picture. The
    /// shaders and the pipeline are built on first use, and the pipeline is rebuilt when the sample count
    /// changes.
    /// </summary>
    private static void Draw(CommandBuffer cmd, IViewport viewport, int frameIndex)
    {
        Renderer renderer = Program.GetRenderer();
        RenderTarget target = Program.OffscreenTarget;
        if (renderer is null || target is null)
        {
            return;
        }

        // Only the game's main offscreen picture is drawn into, because the pipeline is set up
        // against that target.
        if (!ReferenceEquals(viewport.OffscreenTarget, target))
        {
            if (!_strayTarget)
            {
                Log.Warn("light points: the main view is not drawn into the game's main picture; not drawing");
            }

            _strayTarget = true;
            return;
        }

        if (!_built)
        {
            Build(renderer);
        }

        // Covers both the first draw, when the handle is still null, and a target whose sample
        // count has changed since the last build.
        if (_pipeline.IsNull() || target.Samples != _samples)
        {
            Pipeline(renderer, target);
        }

        // Picks a buffer by frame. With three buffers, frame index 7 uses slot 1. The uint casts
        // keep the remainder from going negative.
        int slot = (int)((uint)frameIndex % (uint)_buffers.Length);
        // Copies _count entries, at most Max, which fits a buffer sized for Max instances.
        Staged.AsSpan(0, _count).CopyTo(_maps[slot].AsSpan<Instance>());

        cmd.BindPipeline(VkPipelineBindPoint.Graphics, _pipeline);
        Program.SetViewport(cmd);
        VkDescriptorSet set = GlobalShaderBindings.DescriptorSet(viewport.ShaderSlot);
        // Binds the game's global descriptor set for this viewport at set 0. The vertex shader
        // reads the camera from it.
        cmd.BindDescriptorSets(
            VkPipelineBindPoint.Graphics, _layout, 0, new ReadOnlySpan<VkDescriptorSet>(in set), default(Span<ByteSize32>));
        cmd.BindVertexBuffer(0, _buffers[slot].VkBuffer, default(ByteSize));
        // Four vertices make the triangle-strip square, and each of the _count instances supplies
        // one light.
        cmd.Draw(4, _count, 0, 0);
        Drawn = _count;
    }

    [HarmonyPatch(typeof(StaticObjectRenderer), nameof(StaticObjectRenderer.WriteCommandsColor))]
    private static class AfterStaticObjects
    {
        /// <summary>
        /// Draws the staged lights after the static objects' bucket in the main viewport. Any failure switches
        /// the lights off for the rest of the session.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(
            CommandBuffer commandBuffer, IViewport viewport, int frameIndex, StaticObjectModel.DrawBucket bucket)
        {
            // The postfix runs for every bucket and viewport. Only the ShaderBall bucket of the
            // main viewport draws lights.
            if (bucket != StaticObjectModel.DrawBucket.ShaderBall || viewport != Program.MainViewport)
            {
                return;
            }

            // Reset before the checks, so Drawn reads zero on frames where nothing is drawn.
            Drawn = 0;
            if (_failed || _count == 0)
            {
                return;
            }

            try
            {
                Draw(commandBuffer, viewport, frameIndex);
            }
            catch (Exception ex)
            {
                // Once this is set, later frames skip Draw. Add still stages lights, but they are
                // no longer drawn.
                _failed = true;
                Log.Error($"light points switched off: {ex}");
            }
        }
    }
}
