/*
 * Binds the OpenGL calls the player uses. GL's enumerant values are typed enums, GL 1.1 functions
 * are imported straight from opengl32.dll, and later functions go through static delegate fields
 * that stay null until GLExtensionLoader.LoadAll fills them. RenderDevice's constructor runs the
 * sequence: make the context current, call LoadAll, then call EnableDebugOutput, which hands GL a
 * kept delegate. GL then calls OnDebugMessage, which turns the message pointer into a string and
 * raises DebugOutputSent. A wrapper called before LoadAll invokes a null field and throws
 * NullReferenceException.
 */
using System;
using System.Runtime.InteropServices;
using Syvidor.Daltavia.Stubble;

namespace OpenGL
{
    /// <summary>
    /// Flags because glClear takes a bitwise OR of buffer bits: DepthBufferBit | ColorBufferBit
    /// gives 0x4100, which clears both buffers in one call.
    /// </summary>
    [Flags]
    public enum ClearBufferMask
    {
        DepthBufferBit = 0x0100,
        ColorBufferBit = 0x4000,
    }

    /// <summary>
    /// Each enum here holds GL's own enumerant values, so a member is passed unchanged as the
    /// GLenum argument of the native call.
    /// </summary>
    public enum ShaderType
    {
        FragmentShader = 0x8B30,
        VertexShader = 0x8B31,
    }

    public enum ShaderParameter
    {
        CompileStatus = 0x8B81,
        /// <summary>
        /// InfoLogLength is 0x8B84 in both ShaderParameter and ProgramParameter because GL uses one
        /// enumerant for the shader query and the program query.
        /// </summary>
        InfoLogLength = 0x8B84,
    }

    public enum ProgramParameter
    {
        LinkStatus = 0x8B82,
        InfoLogLength = 0x8B84,
        ActiveUniforms = 0x8B86,
        ActiveAttributes = 0x8B89,
    }

    public enum TextureTarget
    {
        Texture2D = 0x0DE1,
    }

    public enum TextureParameterName
    {
        TextureMagFilter = 0x2800,
        TextureMinFilter = 0x2801,
        TextureWrapS = 0x2802,
        TextureWrapT = 0x2803,
    }

    public enum TextureMinFilter
    {
        /// <summary>
        /// Nearest is 0x2600 in both filter enums because GL has one value for it.
        /// LinearMipmapLinear samples mipmap levels, so a texture using it needs those levels, for
        /// example from GenerateMipmap.
        /// </summary>
        Nearest = 0x2600,
        LinearMipmapLinear = 0x2703,
    }

    public enum TextureMagFilter
    {
        Nearest = 0x2600,
        Linear = 0x2601,
    }

    public enum TextureWrapMode
    {
        Repeat = 0x2901,
        ClampToEdge = 0x812F,
    }

    public enum PixelInternalFormat
    {
        /// <summary>
        /// PixelFormat.Rgba has the same value, 0x1908. As an internal format it leaves the bit
        /// depth to the driver, while Rgba8 asks for 8 bits a channel.
        /// </summary>
        Rgba = 0x1908,
        Rgba8 = 0x8058,
        DepthComponent24 = 0x81A6,
    }

    public enum PixelFormat
    {
        DepthComponent = 0x1902,
        Rgba = 0x1908,
        Bgra = 0x80E1,
    }

    public enum PixelType
    {
        UnsignedByte = 0x1401,
        Float = 0x1406,
    }

    public enum GenerateMipmapTarget
    {
        Texture2D = 0x0DE1,
    }

    public enum ObjectType
    {
        Texture = 0x1702,
        Shader = 0x82E1,
        Program = 0x82E2,
    }

    /// <summary>
    /// A value GL sends that is not listed in these debug enums still reaches handlers, as an
    /// unnamed number of the enum type.
    /// </summary>
    public enum DebugSource
    {
        Api = 0x8246,
        WindowSystem = 0x8247,
        ShaderCompiler = 0x8248,
        ThirdParty = 0x8249,
        Application = 0x824A,
        Other = 0x824B,
    }

    public enum DebugType
    {
        Error = 0x824C,
        DeprecatedBehavior = 0x824D,
        UndefinedBehavior = 0x824E,
        Portability = 0x824F,
        Performance = 0x8250,
        Other = 0x8251,
        Marker = 0x8268,
        PushGroup = 0x8269,
        PopGroup = 0x826A,
    }

    public enum DebugSeverity
    {
        Notification = 0x826B,
        High = 0x9146,
        Medium = 0x9147,
        Low = 0x9148,
    }

    /// <summary>
    /// Like GL's callback, but the message is already a managed string and the length and user
    /// pointer are dropped.
    /// </summary>
    public delegate void DebugOutputHandler(DebugSource source, DebugType type, uint id, DebugSeverity severity, string message);

    /// <summary>
    /// The GL calls the player makes. GL 1.1 comes from opengl32.dll, the later entry points are
    /// filled by GLExtensionLoader.LoadAll once a context is current. Lua sees the public members
    /// as the "gl" table.
    /// </summary>
    public static class GL
    {
        const string Lib = "opengl32.dll";

        [DllImport(Lib, EntryPoint = "glViewport")]
        public static extern void Viewport(int x, int y, int width, int height);

        [DllImport(Lib, EntryPoint = "glClearColor")]
        public static extern void ClearColor(float red, float green, float blue, float alpha);

        [DllImport(Lib, EntryPoint = "glClear")]
        public static extern void Clear(ClearBufferMask mask);

        [DllImport(Lib, EntryPoint = "glGenTextures")]
        public static extern void GenTextures(int n, uint[] textures);

        [DllImport(Lib, EntryPoint = "glBindTexture")]
        public static extern void BindTexture(TextureTarget target, uint texture);

        [DllImport(Lib, EntryPoint = "glTexParameteri")]
        public static extern void TexParameteri(TextureTarget target, TextureParameterName pname, int param);

        [DllImport(Lib, EntryPoint = "glTexImage2D")]
        public static extern void TexImage2D(TextureTarget target, int level, PixelInternalFormat internalFormat, int width, int height, int border, PixelFormat format, PixelType type, IntPtr pixels);

        [DllImport(Lib, EntryPoint = "glDeleteTextures")]
        public static extern void DeleteTextures(int n, uint[] textures);

        /// <summary>
        /// Private and takes a raw uint because the capability it is given has no enum member.
        /// EnableDebugOutput is its caller in this class.
        /// </summary>
        [DllImport(Lib)]
        static extern void glEnable(uint cap);

        /// <summary>
        /// Each delegate must match its native signature, because the loaded entry points are
        /// called through it. The uint and byte arrays reach GL as pointers to their first element.
        /// </summary>
        delegate uint CreateShaderProc(ShaderType type);
        delegate void ShaderSourceProc(uint shader, int count, string[] source, IntPtr length);
        delegate void ObjectProc(uint id);
        delegate void ShaderivProc(uint shader, ShaderParameter pname, uint[] values);
        delegate void InfoLogProc(uint id, uint bufSize, out uint length, byte[] infoLog);
        delegate uint CreateProgramProc();
        delegate void AttachProc(uint program, uint shader);
        delegate void ProgramivProc(uint program, ProgramParameter pname, uint[] values);
        delegate int LocationProc(uint program, string name);
        delegate void GenerateMipmapProc(GenerateMipmapTarget target);
        /// <summary>
        /// message points to length characters, and userParam returns whatever was given at
        /// registration.
        /// </summary>
        delegate void DebugProc(DebugSource source, DebugType type, uint id, DebugSeverity severity, int length, IntPtr message, IntPtr userParam);
        delegate void DebugMessageCallbackProc(DebugProc callback, IntPtr userParam);

        // Filled by GLExtensionLoader.LoadAll.
#pragma warning disable 649
        [GLExtension(Name = "glCreateShader")] static CreateShaderProc glCreateShader;
        [GLExtension(Name = "glShaderSource")] static ShaderSourceProc glShaderSource;
        [GLExtension(Name = "glCompileShader")] static ObjectProc glCompileShader;
        [GLExtension(Name = "glGetShaderiv")] static ShaderivProc glGetShaderiv;
        [GLExtension(Name = "glGetShaderInfoLog")] static InfoLogProc glGetShaderInfoLog;
        [GLExtension(Name = "glDeleteShader")] static ObjectProc glDeleteShader;
        [GLExtension(Name = "glCreateProgram")] static CreateProgramProc glCreateProgram;
        [GLExtension(Name = "glAttachShader")] static AttachProc glAttachShader;
        [GLExtension(Name = "glDetachShader")] static AttachProc glDetachShader;
        [GLExtension(Name = "glLinkProgram")] static ObjectProc glLinkProgram;
        [GLExtension(Name = "glGetProgramiv")] static ProgramivProc glGetProgramiv;
        [GLExtension(Name = "glGetProgramInfoLog")] static InfoLogProc glGetProgramInfoLog;
        [GLExtension(Name = "glDeleteProgram")] static ObjectProc glDeleteProgram;
        [GLExtension(Name = "glGetAttribLocation")] static LocationProc glGetAttribLocation;
        [GLExtension(Name = "glGetUniformLocation")] static LocationProc glGetUniformLocation;
        [GLExtension(Name = "glGenerateMipmap")] static GenerateMipmapProc glGenerateMipmap;
        [GLExtension(Name = "glDebugMessageCallback")] static DebugMessageCallbackProc glDebugMessageCallback;
#pragma warning restore 649

        /// <summary>
        /// Kept in a field so the collector never frees the callback GL holds.
        /// </summary>
        static readonly DebugProc _debugCallback = OnDebugMessage;

        public static event DebugOutputHandler DebugOutputSent;

        /// <summary>
        /// These wrappers forward to their fields unchanged, with no checks and no error query.
        /// </summary>
        public static uint CreateShader(ShaderType type) => glCreateShader(type);

        /// <summary>
        /// length is the address of a lengths array; 0 means the strings end with a zero.
        /// </summary>
        public static void ShaderSource(uint shader, int count, string[] source, int length) => glShaderSource(shader, count, source, (IntPtr)length);

        public static void CompileShader(uint shader) => glCompileShader(shader);

        /// <summary>
        /// GL writes the answer into values[0], so the array needs at least one element.
        /// CompileStatus is non-zero on success.
        /// </summary>
        public static void GetShaderiv(uint shader, ShaderParameter pname, uint[] values) => glGetShaderiv(shader, pname, values);

        /// <summary>
        /// GL writes at most bufSize bytes into infoLog, including the terminating zero, and sets
        /// length to the count written without it.
        /// </summary>
        public static void GetShaderInfoLog(uint shader, uint bufSize, out uint length, byte[] infoLog) => glGetShaderInfoLog(shader, bufSize, out length, infoLog);

        public static void DeleteShader(uint shader) => glDeleteShader(shader);

        public static uint CreateProgram() => glCreateProgram();

        public static void AttachShader(uint program, uint shader) => glAttachShader(program, shader);

        public static void DetachShader(uint program, uint shader) => glDetachShader(program, shader);

        public static void LinkProgram(uint program) => glLinkProgram(program);

        public static void GetProgramiv(uint program, ProgramParameter pname, uint[] values) => glGetProgramiv(program, pname, values);

        public static void GetProgramInfoLog(uint program, uint bufSize, out uint length, byte[] infoLog) => glGetProgramInfoLog(program, bufSize, out length, infoLog);

        public static void DeleteProgram(uint program) => glDeleteProgram(program);

        /// <summary>
        /// Both location calls return -1 for a name that is not an active attribute or uniform of
        /// the linked program.
        /// </summary>
        public static int GetAttribLocation(uint program, string name) => glGetAttribLocation(program, name);

        public static int GetUniformLocation(uint program, string name) => glGetUniformLocation(program, name);

        public static void GenerateMipmap(GenerateMipmapTarget target) => glGenerateMipmap(target);

        /// <summary>
        /// Logs an object that is still held, that is one with a non-zero id.
        /// </summary>
        public static void ReportAsLeakIfAvailable(ObjectType type, uint id)
        {
            // Example: (Texture, 3) logs "Leaked Texture 3". (Texture, 0) logs nothing, and
            // nothing is logged while DemoPlayer.Instance.Log is null.
            if (id != 0) DemoPlayer.Instance.Log?.Error($"Leaked {type} {id}");
        }

        /// <summary>
        /// Needs a current context with the entry points loaded. GL's messages then raise
        /// DebugOutputSent.
        /// </summary>
        internal static void EnableDebugOutput()
        {
            // GL_DEBUG_OUTPUT
            glEnable(0x92E0);
            // The stored _debugCallback is passed rather than a new delegate, so the native
            // pointer GL keeps stays valid. userParam is zero because OnDebugMessage ignores it.
            glDebugMessageCallback(_debugCallback, IntPtr.Zero);
        }

        static void OnDebugMessage(DebugSource source, DebugType type, uint id, DebugSeverity severity, int length, IntPtr message, IntPtr userParam)
        {
            // PtrToStringAnsi with an explicit length reads exactly length bytes, so no
            // terminating zero is needed. With no handler subscribed, the message is dropped.
            DebugOutputSent?.Invoke(source, type, id, severity, Marshal.PtrToStringAnsi(message, length));
        }
    }
}
