/*
 * Exercises the shaderc wrapper through one shared Compiler. GLSL must compile to SPIR-V, errors
 * must surface as ShaderCompilationException, and #include must resolve through the default
 * include callbacks. The shader kind is picked from a file's extension.
 */
using Ellatix.ShaderCApi;
using Xunit;

namespace Tests.Shaders;

public class ShaderCompileTests
{
    /// <summary>
    /// Created once and shared by every test in the class.
    /// </summary>
    private static readonly Compiler Compiler = ShaderC.CreateCompiler();

    private const string Vertex = """
        #version 450
        layout(location = 0) in vec3 inPosition;
        void main() { gl_Position = vec4(inPosition, 1.0); }
        """;

    [Fact]
    public unsafe void GlslCompilesToSpirv()
    {
        var result = Compiler.Compile(Vertex, ShaderKind.VertexShader, "test.vert");
        try
        {
            Assert.Equal(CompilationStatus.Success, result.GetCompilationStatus());
            // 0x07230203 is the magic number every SPIR-V module begins with.
            Assert.Equal(0x07230203u, *(uint*)result.GetBytes());
            // SPIR-V is a stream of 32-bit words, so a valid length in bytes is a multiple of 4.
            Assert.Equal(0ul, (ulong)result.GetLength() % 4);
        }
        finally
        {
            result.Dispose();
        }
    }

    [Fact]
    public void BrokenShaderReportsItsError()
    {
        var error = Assert.Throws<ShaderCompilationException>(() =>
            Compiler.Compile("#version 450\nvoid main() { undefinedCall(); }\n", ShaderKind.FragmentShader, "broken.frag"));
        Assert.Contains("broken.frag:2", error.Message);
        Assert.Contains("undefinedCall", error.Message);
    }

    [Fact]
    public void IncludesResolveBesideTheIncludingFile()
    {
        var dir = Directory.CreateTempSubdirectory("shaders").FullName;
        try
        {
            // common.glsl exists only in the temporary directory, so the include can resolve only
            // relative to main.vert.
            File.WriteAllText(Path.Combine(dir, "common.glsl"), "vec4 Scale(vec3 p) { return vec4(p * 2.0, 1.0); }\n");
            var shader = Path.Combine(dir, "main.vert");
            File.WriteAllText(shader, """
                #version 450
                #extension GL_GOOGLE_include_directive : require
                #include "common.glsl"
                layout(location = 0) in vec3 inPosition;
                void main() { gl_Position = Scale(inPosition); }
                """);

            var options = ShaderC.CreateCompilerOptions();
            options.SetDefaultIncludeCallbacks();
            var result = Compiler.CompileFile(shader, ShaderKind.VertexShader, options: options);
            Assert.True(result.GetLength() > 0);
            result.Dispose();

            File.Delete(Path.Combine(dir, "common.glsl"));
            // Once common.glsl is gone the same options must fail, and the message names the
            // missing include.
            var missing = Assert.Throws<ShaderCompilationException>(() => Compiler.CompileFile(shader, ShaderKind.VertexShader, options: options));
            Assert.Contains("common.glsl", missing.Message);
            options.Dispose();
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// The directory part is ignored, and cull.COMP shows the extension matches regardless of case.
    /// </summary>
    [Theory]
    [InlineData("a/b/lit.frag", ShaderKind.FragmentShader)]
    [InlineData("cull.COMP", ShaderKind.ComputeShader)]
    [InlineData("hit.rchit", ShaderKind.ClosestHitShader)]
    [InlineData("ray.rint", ShaderKind.IntersectionShader)]
    public void ShaderKindFollowsTheFileExtension(string path, ShaderKind kind) => Assert.Equal(kind, ShaderC.InferShaderKind(path));

    [Fact]
    public void UnknownExtensionsInferNoShaderKind()
    {
        // .glsl names no stage, and a name without an extension has nothing to match.
        Assert.False(ShaderC.TryInferShaderKind("shader.glsl", out _));
        Assert.False(ShaderC.TryInferShaderKind("noextension", out _));
    }
}
