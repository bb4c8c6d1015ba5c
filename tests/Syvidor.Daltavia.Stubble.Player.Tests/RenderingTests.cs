using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace Syvidor.Daltavia.Stubble.Tests
{
    /// <summary>
    /// The script's rendering API over the GL context of the render window.
    /// </summary>
    public class RenderingTests
    {
        [Fact]
        public void ScriptMakesShadersAndTexturesAndGLErrorsReachTheLog()
        {
            var dir = PlayerProcess.NewFolder("gl.lua", @"
stubble = { load_resource_and_render_loader = function() return false end }
local vs = 'attribute vec4 pos; void main() { gl_Position = pos; }'
function run_frame()
    print('linked ' .. tostring(Shader.make(vs, 'void main() { gl_FragColor = vec4(1.0); }').Program > 0))
    local t = Texture.makeFromFile('t.png')
    print('texture ' .. t.width .. 'x' .. t.height)
    gl.Clear(1)
    Shader.make(vs, 'void main() { gl_FragColor = undefined_thing; }')
    return false
end");
            using (var bitmap = new Bitmap(3, 5))
            {
                bitmap.Save(Path.Combine(dir, "t.png"), ImageFormat.Png);
            }

            // Without -dbg, as users start it: the log is the console, which may already be
            // closed when the textures left at exit are finalized.
            var (exitCode, log) = PlayerProcess.Run(dir, "-s", "-w", "gl.lua");

            Assert.Equal(0, exitCode);
            Assert.Contains("linked true", log);
            Assert.Contains("texture 3x5", log);
            // GL_INVALID_VALUE from glClear arrives through the debug callback.
            Assert.Matches(@"High> Api/Error/\d+ - .*glClear", log);
            Assert.Matches(@"ShaderCompilationException: .*undefined_thing", log);

            // A pair that compiles but does not link leaves no GL names to delete or report again.
            dir = PlayerProcess.NewFolder("link.lua", @"
stubble = { load_resource_and_render_loader = function() return false end }
function run_frame() Shader.make('void f() {}', 'void main() { gl_FragColor = vec4(1.0); }') end");
            (exitCode, log) = PlayerProcess.Run(dir, "-s", "-w", "link.lua");

            Assert.Contains("error while linking program", log);
            Assert.DoesNotContain("Leaked", log);
        }
    }
}
