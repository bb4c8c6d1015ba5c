namespace Syvidor.Daltavia.Stubble.Lua.Renderer
{
    // DemoPlayer registers these types with the script engine; the player itself calls none of
    // their members.
    public class mat4 { }
    public class quaternion { }
    public class Mesh { }
    public class Model { }
    public class Quad { }
    public class Framebuffer { }
    public class MultisampleFramebuffer { }
}
