/*
 * Small extension helpers: clamping an int to a byte, wrapping Vulkan PipelineBarrier2 so that
 * spans or image transitions can be passed in, and turning GLFW key presses into console window
 * actions.
 */
using System;
using DORDEREN.Rendering;
using System.Runtime.CompilerServices;
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.Logging;
using Ellatix.Pointers.Extensions;
using Ellatix.VulkanApi;

namespace DORDEREN;

public static class ByteEx
{
    public static byte ClampToByte(int inValue)
    {
        // Values from 0 to 255 pass through unchanged; otherwise the sign decides the result. For
        // 300, ~300 is negative, and shifting it right by 31 gives -1, which masks to 255; for -5,
        // ~(-5) is 4, which shifts to 0.
        return (byte)((inValue & ~0xFF) == 0 ? inValue : (~inValue >> 31) & 0xFF);
    }
}

public static class CommandBufferEx
{
    public static unsafe void PipelineBarrier2(this CommandBuffer inCmdBuffer, ReadOnlySpan<VkMemoryBarrier2> inMemory,
        ReadOnlySpan<VkBufferMemoryBarrier2> inBuffers, ReadOnlySpan<VkImageMemoryBarrier2> inImages)
    {
        // For an empty span the count and pointer stay zero, so any mix of barrier kinds can be
        // passed.
        var deps = new VkDependencyInfo();
        if (!inMemory.IsEmpty)
        {
            deps.MemoryBarrierCount = inMemory.Length;
            deps.MemoryBarriers = inMemory.AsPointer();
        }

        if (!inBuffers.IsEmpty)
        {
            deps.BufferMemoryBarrierCount = inBuffers.Length;
            deps.BufferMemoryBarriers = inBuffers.AsPointer();
        }

        if (!inImages.IsEmpty)
        {
            deps.ImageMemoryBarrierCount = inImages.Length;
            deps.ImageMemoryBarriers = inImages.AsPointer();
        }

        inCmdBuffer.PipelineBarrier2(ref deps);
    }

    public static void PipelineBarrier2(this CommandBuffer inCmdBuffer, IRenderImage inImage, ImageBarrierInfo inNewState, int inLayer = 0,
        bool inForceBarrier = false, bool inSyncState = true)
    {
        // If CreateBarrier returns false, no barrier is recorded.
        if (inImage.CreateBarrier(inNewState, out var barrier, inLayer, inForceBarrier, inSyncState))
        {
            inCmdBuffer.PipelineBarrier2([], [], [barrier]);
        }
    }

    public static void TransitionImages2(this CommandBuffer inCmdBuffer, ReadOnlySpan<ImageTransition> inTransitions)
    {
        // The barriers are built on the stack, one for each transition, and all of them are
        // submitted in a single PipelineBarrier2 call.
        Span<VkImageMemoryBarrier2> barriers = stackalloc VkImageMemoryBarrier2[inTransitions.Length];
        for (var i = 0; i < inTransitions.Length; i++)
            barriers[i] = inTransitions[i].CreateBarrier2();

        inCmdBuffer.PipelineBarrier2([], [], barriers);
    }
}

public static class ConsoleWindowEx
{
    /// <summary>
    /// These fields are static and can be changed, so key rebinding takes effect at the next key
    /// event.
    /// </summary>
    public static GlfwKey ToggleKey = GlfwKey.Backslash;
    public static GlfwModifier ToggleKeyMod = GlfwModifier.None;
    public static GlfwKey SubmitKey = GlfwKey.Enter;

    // Do not use console.onkeypress event, function key presses are not detected correctly.
    public static bool OnKey(this ConsoleWindow console, GlfwWindow window, GlfwKey key, int scanCode,
        GlfwKeyAction action, GlfwModifier mods)
    {
        // Only the initial press counts; repeat and release events return false.
        if (action != GlfwKeyAction.Press) return false;

        if (key == ToggleKey)
        {
            if (ToggleKeyMod != GlfwModifier.None)
            {
                // When a toggle modifier is set, at least one of its bits must be held; holding
                // extra modifiers does not block the toggle.
                if ((mods & ToggleKeyMod) == GlfwModifier.None)
                {
                    return false;
                }
            }

            return console.HandleInputAction(ConsoleWindow.Actions.Toggle);
        }

        if (key == SubmitKey) return console.HandleInputAction(ConsoleWindow.Actions.Submit);
        if (key == GlfwKey.Up) return console.HandleInputAction(ConsoleWindow.Actions.Up);
        if (key == GlfwKey.Down) return console.HandleInputAction(ConsoleWindow.Actions.Down);
        return false;
    }
}
