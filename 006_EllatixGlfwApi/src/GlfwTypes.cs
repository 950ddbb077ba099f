using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace Ellatix.GlfwApi;

/// <summary>The native GLFWwindow, only ever seen through a pointer.</summary>
public struct GlfwWindowHandle
{
}

/// <summary>GLFWvidmode.</summary>
public struct GlfwVidMode
{
    public int Width;
    public int Height;
    public int RedBits;
    public int GreenBits;
    public int BlueBits;
    public int RefreshRate;
}

/// <summary>GLFWgammaramp.</summary>
public unsafe struct GlfwGammaRamp
{
    public ushort* Red;
    public ushort* Green;
    public ushort* Blue;
    public uint Size;
}

/// <summary>GLFWimage: 8-bit RGBA pixels, rows from the top.</summary>
public unsafe struct GlfwImage
{
    public int Width;
    public int Height;
    public byte* Pixels;
}

/// <summary>GLFWallocator (GLFW 3.4).</summary>
public unsafe struct GlfwAllocator
{
    public nint Allocate;
    public nint Reallocate;
    public nint Deallocate;
    public void* User;
}

/// <summary>A cursor made by GLFW; the default value is no cursor, GLFW's default arrow.</summary>
public readonly unsafe struct GlfwCursor
{
    private readonly void* _pointer;

    public struct CreateInfo
    {
        public GlfwImage Image;

        /// <summary>The hotspot, in pixels from the image's top-left corner.</summary>
        public int2 Hot;
    }
}

/// <summary>GLFWgamepadstate.</summary>
public struct GlfwGamepadState
{
    private ButtonArray _buttons;
    private AxisArray _axes;

    [InlineArray(15)]
    private struct ButtonArray
    {
        private byte _element;
    }

    [InlineArray(6)]
    private struct AxisArray
    {
        private float _element;
    }

    /// <summary>1 when the button is pressed, else 0.</summary>
    public byte GetButton(GlfwGamepadButton button) => _buttons[(int)button];

    /// <summary>From -1 to 1.</summary>
    public float GetAxis(GlfwGamepadAxis axis) => _axes[(int)axis];
}
