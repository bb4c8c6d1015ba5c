/*
 * Wraps OpenGL shader programs and 2D textures as objects that hold their GL names, and adds small
 * float vector structs. Shader.make compiles the vertex and fragment sources through makeShader
 * and links them in makeProgram. It then looks up the attribute locations for "pos", "txc" and
 * "nrm" and the numbered uniforms iChannelN, mN and pN. Each Texture factory generates a name,
 * binds it to Texture2D, sets parameters and storage, and unbinds, so the Texture2D binding is 0
 * afterwards. Both classes release their names through discard, which zeroes the fields that
 * WouldLeak and the finalizers check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using OpenGL;
using System.Text;
using System.IO;

namespace Syvidor.Daltavia.Stubble.Lua.Renderer {
public class Shader {
	/// <summary>
	/// GL object names; 0 means none is held or it was already released, which is what WouldLeak
	/// and discard test.
	/// </summary>
	public uint Program,FragmentShader,VertexShader;
	/// <summary>
	/// Locations from GetAttribLocation; GL returns -1 when the linked program has no active
	/// attribute of that name.
	/// </summary>
	public Int32 positionAttrIdx, texcoordAttrIdx, normalAttrIdx;
	/// <summary>
	/// Uniform locations in name order: entry n of texUniIdx is the location of iChannel n, and
	/// likewise for p n and m n.
	/// </summary>
	public List<int> texUniIdx, pUniIdx, matUniIdx;
	
	/// <summary>
	/// True while any of the three names is still held, so a discarded or never-built Shader needs
	/// no cleanup.
	/// </summary>
	private bool WouldLeak { get { return VertexShader != 0 || FragmentShader != 0 || Program != 0; } }

	/// <summary>
	/// The finalizer thread has no GL context current, so deletion is handed to
	/// RequestPreFrameExecution. The handles are reported as leaks only when that request returns
	/// false, and not once the process is ending, when the log may already be closed.
	/// </summary>
	~Shader() {
		// Because && short-circuits, deletion is queued only while names are held and before
		// shutdown starts.
		if(WouldLeak && !Environment.HasShutdownStarted && !Syvidor.Daltavia.Stubble.DemoPlayer.Instance.RequestPreFrameExecution(discard)) {
			Syvidor.Daltavia.Stubble.DemoPlayer.Instance.Log?.Error(string.Format("Detected leaks while collecting instance of type {0}:", GetType()));
			OpenGL.GL.ReportAsLeakIfAvailable(OpenGL.ObjectType.Shader, VertexShader);
			OpenGL.GL.ReportAsLeakIfAvailable(OpenGL.ObjectType.Shader, FragmentShader);
			OpenGL.GL.ReportAsLeakIfAvailable(OpenGL.ObjectType.Program, Program);
		}
	}

	/// <summary>
	/// Creates, compiles and checks one shader. On failure it deletes the name before throwing, so
	/// only a successful compile hands a name back to the caller.
	/// </summary>
	private static uint makeShader( OpenGL.ShaderType ty, string src ) {
		
		uint shd = OpenGL.GL.CreateShader( ty );
		
		OpenGL.GL.ShaderSource( shd, 1, new[] { src }, 0 );
		OpenGL.GL.CompileShader( shd );
		
		// GetShaderiv writes the compile status here: 0 for failure, nonzero for success.
		uint[] res = new uint[1];
		OpenGL.GL.GetShaderiv( shd, OpenGL.ShaderParameter.CompileStatus, res );

		// The log is read before any deletion, because a deleted shader can no longer be queried,
		// and it is also read on success so warnings get logged.
		string infolog = GetShaderInfolog(shd);
		
		if( res[0] == 0 ) {
			OpenGL.GL.DeleteShader( shd );
			throw new ShaderCompilationException( infolog );
		}
		
		string message = "Making ";
		if( ty == OpenGL.ShaderType.FragmentShader ) message += "fragment shader:";
		else message += "vertex shader:";
		// An empty or whitespace log gives, for example, "Making vertex shader: [OK]"; otherwise
		// the log follows on a new line.
		message += string.IsNullOrWhiteSpace(infolog) ? " [OK]" : Environment.NewLine + infolog;
		Syvidor.Daltavia.Stubble.DemoPlayer.Instance.Log.Message(message);
		
		return shd;
	}
	/// <summary>
	/// Sizes the buffer from InfoLogLength, falling back to 4096 bytes when GL reports 0. It
	/// decodes only actualLength bytes as ASCII, so the terminating null is dropped: a reported
	/// length of 27 gives a 27-byte buffer, 26 written characters and a 26-character string.
	/// </summary>
	private static string GetShaderInfolog(UInt32 shd) {
		UInt32 actualLength = 0;
		var optLength = new uint[1];
		OpenGL.GL.GetShaderiv(shd, OpenGL.ShaderParameter.InfoLogLength, optLength);
		var msg = optLength[0] > 0 ? new Byte[optLength[0]] : new Byte[4096];
		OpenGL.GL.GetShaderInfoLog(shd, (UInt32)msg.Length, out actualLength, msg);
		return Encoding.ASCII.GetString(msg, 0, (Int32)actualLength);
	}
	/// <summary>
	/// Same as GetShaderInfolog but for a program; makeProgram calls it before discard releases the
	/// program.
	/// </summary>
	private static string GetProgramInfolog(UInt32 prg) {
		UInt32 actualLength = 0;
		UInt32[] optLength = new UInt32[1];
		OpenGL.GL.GetProgramiv(prg, OpenGL.ProgramParameter.InfoLogLength, optLength);
		Byte[] msg = optLength[0] > 0 ? new Byte[optLength[0]] : new Byte[4096];
		OpenGL.GL.GetProgramInfoLog(prg, (UInt32)msg.Length, out actualLength, msg);
		return Encoding.ASCII.GetString(msg, 0, (Int32)actualLength);
	
	}

	/// <summary>
	/// On success both shaders stay attached and stored in the fields, and discard releases them
	/// later. On a link failure the log is read first, then discard detaches, deletes and zeroes
	/// everything, so the finalizer does not delete or report those names again.
	/// </summary>
	private void makeProgram( string vshsrc, string fshsrc ) {
		
		VertexShader = makeShader( OpenGL.ShaderType.VertexShader, vshsrc );
		if( VertexShader==0 ) return;
		
		FragmentShader = makeShader( OpenGL.ShaderType.FragmentShader, fshsrc );
		if( FragmentShader==0 ) { OpenGL.GL.DeleteShader( VertexShader ); return; }
		
		// Reached only after both shaders compiled. If the fragment compile throws, VertexShader
		// stays set, so discard or the finalizer still releases it.
		Program = OpenGL.GL.CreateProgram();
		OpenGL.GL.AttachShader( Program, VertexShader );
		OpenGL.GL.AttachShader( Program, FragmentShader );
		OpenGL.GL.LinkProgram( Program );
		
		var res = new uint[1];
		OpenGL.GL.GetProgramiv( Program, OpenGL.ProgramParameter.LinkStatus, res );

		if( res[0] == 0 ) {
			var infolog = GetProgramInfolog(Program);
			discard();
			throw new InvalidOperationException( "error while linking program:\n" + infolog );
		}
	}
	
	/// <summary>
	/// Reads both source files fully through the player's stream source, logs the paths and builds
	/// through make. Read, compile and link exceptions reach the caller.
	/// </summary>
	public static Shader makeFromFiles( string vsPath, string fsPath ) {

		var vsSource = Syvidor.Daltavia.Stubble.DemoPlayer.Instance.GetStream(vsPath).ReadAllTextAndDispose();
		var fsSource = Syvidor.Daltavia.Stubble.DemoPlayer.Instance.GetStream(fsPath).ReadAllTextAndDispose();

		Syvidor.Daltavia.Stubble.DemoPlayer.Instance.Log.Message($"Building shader from {vsPath} and {fsPath}...");
		return Shader.make( vsSource, fsSource );
	}
	
	/// <summary>
	/// Builds the program first, then fills the location fields. An exception from makeProgram
	/// leaves the new instance unreachable, and its finalizer handles any name still set.
	/// </summary>
	public static Shader make( string vshsrc, string fshsrc ) {
		Shader ret = new Shader();
		var tmp = new uint[1];
		
		ret.makeProgram( vshsrc, fshsrc );
		
		OpenGL.GL.GetProgramiv( ret.Program, OpenGL.ProgramParameter.ActiveAttributes, tmp );

		ret.positionAttrIdx = OpenGL.GL.GetAttribLocation(ret.Program, "pos");
		ret.texcoordAttrIdx = OpenGL.GL.GetAttribLocation(ret.Program, "txc");
		ret.normalAttrIdx = OpenGL.GL.GetAttribLocation( ret.Program, "nrm" );
		
		
		OpenGL.GL.GetProgramiv( ret.Program, OpenGL.ProgramParameter.ActiveUniforms, tmp );
		ret.texUniIdx = new List<int>();
		// Probes iChannel0, iChannel1 and so on until GetUniformLocation returns -1. A gap ends
		// the list, so iChannel0, iChannel1 and iChannel3 give two entries. A uniform the shader
		// declares but never uses is inactive and also ends the scan.
		for( int n = 0;; ++n ) {
			string nm = "iChannel" + n;
			int i = OpenGL.GL.GetUniformLocation( ret.Program, nm );
			if( i < 0 ) break;
			ret.texUniIdx.Add(i);
		}
		
		ret.matUniIdx = new List<int>();
		// Same probing for m0, m1 and onward.
		for( int n = 0;; ++n ) {
			string nm = "m" + n;
			int i = OpenGL.GL.GetUniformLocation( ret.Program, nm );
			if( i < 0 ) break;
			ret.matUniIdx.Add(i);
		}
		
		ret.pUniIdx = new List<int>();
		// Same probing for p0, p1 and onward.
		for( int n = 0;; ++n ) {
			string nm = "p" + n;
			int i = OpenGL.GL.GetUniformLocation( ret.Program, nm );
			if( i < 0 ) break;
			ret.pUniIdx.Add(i);
		}
		
		return ret;
	}
	
	/// <summary>
	/// Each name is deleted once and then zeroed, so a repeated call, or the finalizer after an
	/// explicit call, does nothing. The shaders are detached before the program is deleted, and GL
	/// calls here need the context current on the calling thread.
	/// </summary>
	public void discard () {
		if( Program != 0 ) {
			OpenGL.GL.DetachShader( Program, VertexShader );
			OpenGL.GL.DetachShader( Program, FragmentShader );
			OpenGL.GL.DeleteProgram( Program );
			Program=0;
		}
		if( VertexShader != 0 ) {
			OpenGL.GL.DeleteShader( VertexShader );
			VertexShader=0;
		}
		if( FragmentShader != 0 ) {
			OpenGL.GL.DeleteShader( FragmentShader );
			FragmentShader=0;
		}
	}
}

/// <summary>
/// Carries the compiler info log as its message; makeShader throws it after deleting the failed
/// shader.
/// </summary>
public class ShaderCompilationException : Exception {
	public ShaderCompilationException(string message) : base(message) { }
	protected ShaderCompilationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
}

/// <summary>
/// Holds a GL texture name and its size in pixels.
/// </summary>
public class Texture {
	public uint TextureId;
	public int width, height;

	private bool WouldLeak { get { return TextureId != 0; } }

	/// <summary>
	/// Same pattern as the Shader finalizer: deletion is queued through RequestPreFrameExecution,
	/// and the name is reported as a leak only when that request is refused.
	/// </summary>
	~Texture() {
		if(WouldLeak && !Environment.HasShutdownStarted && !Syvidor.Daltavia.Stubble.DemoPlayer.Instance.RequestPreFrameExecution(discard)) {
			Syvidor.Daltavia.Stubble.DemoPlayer.Instance.Log?.Error(string.Format("Detected leaks while collecting instance of type {0}:", GetType()));
			OpenGL.GL.ReportAsLeakIfAvailable(OpenGL.ObjectType.Texture, TextureId);
		}
	}
	
	/// <summary>
	/// Uploads ww by hh pixels from img, then builds mipmaps so that the LinearMipmapLinear min
	/// filter has every level it samples. Returns the new name, which the caller stores in
	/// TextureId.
	/// </summary>
	private uint makeTexture( int ww, int hh, IntPtr img ) { // Allocate texture in GL store, with associated data
		var texs = new uint[1];
		OpenGL.GL.GenTextures( 1, texs );
		var tex = texs[0];
		
		OpenGL.GL.BindTexture( OpenGL.TextureTarget.Texture2D, tex );
	
		OpenGL.GL.TexParameteri( OpenGL.TextureTarget.Texture2D, OpenGL.TextureParameterName.TextureMinFilter, (int)OpenGL.TextureMinFilter.LinearMipmapLinear );
		OpenGL.GL.TexParameteri( OpenGL.TextureTarget.Texture2D, OpenGL.TextureParameterName.TextureMagFilter, (int)OpenGL.TextureMagFilter.Linear );
		OpenGL.GL.TexParameteri( OpenGL.TextureTarget.Texture2D, OpenGL.TextureParameterName.TextureWrapS, (int)OpenGL.TextureWrapMode.Repeat );
		OpenGL.GL.TexParameteri( OpenGL.TextureTarget.Texture2D, OpenGL.TextureParameterName.TextureWrapT, (int)OpenGL.TextureWrapMode.Repeat );
				
		// Format32bppArgb bitmaps store each pixel in memory as B, G, R, A bytes, so Bgra is the
		// matching source format for LockBits data.
		OpenGL.GL.TexImage2D( OpenGL.TextureTarget.Texture2D, 0, OpenGL.PixelInternalFormat.Rgba, ww, hh, 0, OpenGL.PixelFormat.Bgra, OpenGL.PixelType.UnsignedByte, img );
		OpenGL.GL.GenerateMipmap( OpenGL.GenerateMipmapTarget.Texture2D );
		OpenGL.GL.BindTexture( OpenGL.TextureTarget.Texture2D, 0 );
		return tex;
	}

	/// <summary>
	/// Created by the static initializer the first time Texture is used, so that first use needs a
	/// current GL context. It is a 2 by 2 texture whose contents were never uploaded.
	/// </summary>
	private static Texture defaultTexture = make(2, 2);
	public static Texture getDefault() { return defaultTexture; }

	/// <summary>
	/// The values are the OpenGL enum constants, so casting one to int gives a direct argument for
	/// setInterpolation or setWrap.
	/// </summary>
	public enum InterpolationMode { Nearest = 0x2600, Linear = 0x2601, Mipmap = 0x2703 }
	public enum WrapMode { Clamp = 0x812F, Repeat = 0x2901, MirroredRepeat = 0x8370 }

	/// <summary>
	/// Sizes below 1 are clamped, so (0, -5) becomes 1 by 1. It allocates RGBA8 storage with no
	/// data, linear filtering, clamp-to-edge wrapping and a single level.
	/// </summary>
	public static Texture make( int ww, int hh ) {
		if( ww < 1 ) ww = 1;
		if( hh < 1 ) hh = 1;
		
		var ret = new Texture(){width=ww,height=hh};
		var texs = new uint[1];
		OpenGL.GL.GenTextures( 1, texs );
		var tex = texs[0];
		OpenGL.GL.BindTexture( OpenGL.TextureTarget.Texture2D, tex );
		OpenGL.GL.TexParameteri( OpenGL.TextureTarget.Texture2D, OpenGL.TextureParameterName.TextureMinFilter, (int)OpenGL.TextureMagFilter.Linear );
		OpenGL.GL.TexParameteri( OpenGL.TextureTarget.Texture2D, OpenGL.TextureParameterName.TextureMagFilter, (int)OpenGL.TextureMagFilter.Linear );
		OpenGL.GL.TexParameteri( OpenGL.TextureTarget.Texture2D, OpenGL.TextureParameterName.TextureWrapS, (int)OpenGL.TextureWrapMode.ClampToEdge );
		OpenGL.GL.TexParameteri( OpenGL.TextureTarget.Texture2D, OpenGL.TextureParameterName.TextureWrapT, (int)OpenGL.TextureWrapMode.ClampToEdge );
		OpenGL.GL.TexImage2D( OpenGL.TextureTarget.Texture2D, 0, OpenGL.PixelInternalFormat.Rgba8, ww, hh, 0, OpenGL.PixelFormat.Rgba, OpenGL.PixelType.UnsignedByte, IntPtr.Zero );
		OpenGL.GL.BindTexture( OpenGL.TextureTarget.Texture2D, 0 );
		ret.TextureId = tex;
		
		return ret;
	}

	/// <summary>
	/// Allocates 24-bit depth storage with nearest filtering and clamp-to-edge wrapping. With null
	/// data, the Float type only describes a source that is never read.
	/// </summary>
	public static Texture makeDepth( int ww, int hh ) {
		if( ww < 1 ) ww = 1;
		if( hh < 1 ) hh = 1;
		
		var ret = new Texture(){width=ww,height=hh};
		var texs = new uint[1];
		OpenGL.GL.GenTextures( 1, texs );
		var tex = texs[0];
		OpenGL.GL.BindTexture( OpenGL.TextureTarget.Texture2D, tex );
		OpenGL.GL.TexParameteri( OpenGL.TextureTarget.Texture2D, OpenGL.TextureParameterName.TextureMagFilter, (int)OpenGL.TextureMagFilter.Nearest );
		OpenGL.GL.TexParameteri( OpenGL.TextureTarget.Texture2D, OpenGL.TextureParameterName.TextureMinFilter, (int)OpenGL.TextureMinFilter.Nearest );
		OpenGL.GL.TexParameteri( OpenGL.TextureTarget.Texture2D, OpenGL.TextureParameterName.TextureWrapS, (int)OpenGL.TextureWrapMode.ClampToEdge );
		OpenGL.GL.TexParameteri( OpenGL.TextureTarget.Texture2D, OpenGL.TextureParameterName.TextureWrapT, (int)OpenGL.TextureWrapMode.ClampToEdge );
		OpenGL.GL.TexImage2D( OpenGL.TextureTarget.Texture2D, 0, OpenGL.PixelInternalFormat.DepthComponent24, ww, hh, 0, OpenGL.PixelFormat.DepthComponent, OpenGL.PixelType.Float, IntPtr.Zero );
		OpenGL.GL.BindTexture( OpenGL.TextureTarget.Texture2D, 0 );
		ret.TextureId = tex;
		
		return ret;
	}
	
	/// <summary>
	/// Opens the stream from the player and disposes it after decoding. Any exception, including a
	/// missing file, is logged, and null is returned, so callers must handle null.
	/// </summary>
	public static Texture makeFromFile( string filepath ) {
		try {
			using (var stream = Syvidor.Daltavia.Stubble.DemoPlayer.Instance.GetStream(filepath)) {
				return makeFromFile(stream);
			}
		} catch( Exception e ) { Syvidor.Daltavia.Stubble.DemoPlayer.Instance.Log.Error($"Error: Could not load texture from file {filepath} : {e.Message}"); }
		return null;
	}

	/// <summary>
	/// Decodes with System.Drawing and locks the pixels as 32bpp ARGB whatever the file format, so
	/// GDI+ converts them before the upload. Errors are logged with the FileStream name when there
	/// is one.
	/// </summary>
	private static Texture makeFromFile( Stream stream ) {
		try {
			var ret = new Texture();

			using (var bitmap = new Bitmap(stream)) {
				var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
				var bits = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				ret.TextureId = ret.makeTexture(bitmap.Width, bitmap.Height, bits.Scan0);
				bitmap.UnlockBits(bits);
				// The size is taken from the decoded bitmap, since the Texture was created without
				// one.
				ret.width = bitmap.Width;
				ret.height = bitmap.Height;
			}

			return ret;
		} catch( Exception e ) {
			var fsname = (stream as FileStream)?.Name ?? "<unknown file>";
			Syvidor.Daltavia.Stubble.DemoPlayer.Instance.Log.Error($"Error: Could not load texture from file {fsname} : {e.Message}");
		}
		return null;
	}
	
	/// <summary>
	/// Binds, sets and unbinds to 0; an earlier Texture2D binding is not restored. Arguments are
	/// raw GL values such as (int)WrapMode.Clamp.
	/// </summary>
	public void setWrap(int wrap_s, int wrap_t) {
		OpenGL.GL.BindTexture( OpenGL.TextureTarget.Texture2D, TextureId );
		OpenGL.GL.TexParameteri( OpenGL.TextureTarget.Texture2D, OpenGL.TextureParameterName.TextureWrapS, wrap_s );
		OpenGL.GL.TexParameteri( OpenGL.TextureTarget.Texture2D, OpenGL.TextureParameterName.TextureWrapT, wrap_t );
		OpenGL.GL.BindTexture( OpenGL.TextureTarget.Texture2D, 0 );
	}

	/// <summary>
	/// Same bind, set and unbind sequence as setWrap. A mipmapped min filter such as
	/// (int)InterpolationMode.Mipmap samples mip levels, which generateMipmaps builds.
	/// </summary>
	public void setInterpolation(int min_filter, int mag_filter) {
		OpenGL.GL.BindTexture( OpenGL.TextureTarget.Texture2D, TextureId );
		OpenGL.GL.TexParameteri( OpenGL.TextureTarget.Texture2D, OpenGL.TextureParameterName.TextureMinFilter, min_filter );
		OpenGL.GL.TexParameteri( OpenGL.TextureTarget.Texture2D, OpenGL.TextureParameterName.TextureMagFilter, mag_filter );
		OpenGL.GL.BindTexture( OpenGL.TextureTarget.Texture2D, 0 );
	}

	/// <summary>
	/// Switches to trilinear minification and linear magnification, then rebuilds every level from
	/// level 0, replacing filters set earlier through setInterpolation.
	/// </summary>
	public void generateMipmaps() {
		OpenGL.GL.BindTexture( OpenGL.TextureTarget.Texture2D, TextureId );
		OpenGL.GL.TexParameteri( OpenGL.TextureTarget.Texture2D, OpenGL.TextureParameterName.TextureMinFilter, (int)OpenGL.TextureMinFilter.LinearMipmapLinear );
		OpenGL.GL.TexParameteri( OpenGL.TextureTarget.Texture2D, OpenGL.TextureParameterName.TextureMagFilter, (int)OpenGL.TextureMagFilter.Linear );
		OpenGL.GL.GenerateMipmap( OpenGL.GenerateMipmapTarget.Texture2D );
		OpenGL.GL.BindTexture( OpenGL.TextureTarget.Texture2D, 0 );
	}

	/// <summary>
	/// Deletes the name once and zeroes it; later calls and the finalizer then do nothing.
	/// </summary>
	public void discard() {
		if( TextureId != 0 ) {
			OpenGL.GL.DeleteTextures( 1, new uint[] { TextureId } );
			TextureId = 0;
		}
	}
}

#region "vec" structs
public struct vec2 {
	public float x, y;
	
	public vec2( float x, float y ) { this.x=x; this.y=y;}

	public static vec2 zero() { vec2 ret; ret.x=0; ret.y=0; return ret; }
	public static vec2 make( float ax, float ay ) { vec2 ret; ret.x=ax; ret.y=ay; return ret; }

	public vec2 copy() { vec2 ret; ret.x=x; ret.y=y; return ret; }
	
	public float dot( vec2 v ) { return this.x*v.x + this.y*v.y; }
	public static vec2 operator + ( vec2 a, vec2 b ) { return make( a.x+b.x, a.y+b.y ); }
	public static vec2 operator - ( vec2 a, vec2 b ) { return make( a.x-b.x, a.y-b.y ); }
	public static vec2 operator * (vec2 a, float b) { return make( a.x*b, a.y*b ); }
	public static vec2 operator * (float a, vec2 b) { return make( a*b.x, a*b.y ); }
	
	/// <summary>
	/// The length comes from the dot product with itself; a zero vector is returned unchanged
	/// rather than divided by 0. Example: (3,4) has length 5 and becomes (0.6,0.8).
	/// </summary>
	public vec2 normalize2() {
		float len = (float)Math.Sqrt(dot(this));
		if( len > 0 ) return this * ( 1 / len );
		return this;
	}

	public string tostring() {
		return string.Format("({0},{1})", x,y);
	}
}

/// <summary>
/// Operator meanings: vec3 * vec3 is the dot product, ~v is the length, !v is the unit vector (the
/// zero vector for a zero input) and % is the cross product.
/// </summary>
public struct vec3 {
	public float x, y, z;
	
	public static vec3 zero() { return new vec3(0f); }
	
	public vec3( float av ) { x=av; y=av; z=av; }
	public vec3( float ax, float ay, float az ) { x=ax; y=ay; z=az; }
	public static vec3 make( float av ) { return new vec3(av); }
	public static vec3 make( float ax, float ay, float az ) { return new vec3(ax,ay,az); }
	
	public static vec3 lerp( vec3 value1, vec3 value2, float amount ) {
		return new vec3
		( MathHelper.Lerp( value1.x, value2.x, amount ),
		  MathHelper.Lerp( value1.y, value2.y, amount ),
		  MathHelper.Lerp( value1.z, value2.z, amount ) );
	}

	/// <summary>
	/// Compares with == on exact floats; isAboutEqual gives a tolerance instead.
	/// </summary>
	public override bool Equals(object obj) {
		if(obj is vec3) {
			return (vec3)obj == this;
		}
		return false;
	}
	public override int GetHashCode() { return base.GetHashCode(); }


	public static bool operator == ( vec3 av, vec3 bv ) { return av.x==bv.x && av.y==bv.y && av.z==bv.z; }
	public static bool operator != ( vec3 av, vec3 bv ) { return !(av==bv); }
	
	public static vec3 operator + ( vec3 av, vec3 bv ) { return new vec3( av.x+bv.x, av.y+bv.y, av.z+bv.z ); }
	public static vec3 operator - ( vec3 av, vec3 bv ) { return new vec3( av.x-bv.x, av.y-bv.y, av.z-bv.z ); }
	public static float operator * ( vec3 av, vec3 bv ) { return av.x*bv.x + av.y*bv.y + av.z*bv.z; }
	public static vec3 operator * ( vec3 av, float vv ) { return new vec3( av.x*vv, av.y*vv, av.z*vv ); }
	public static vec3 operator * ( float vv, vec3 av ) { return new vec3( av.x*vv, av.y*vv, av.z*vv ); }
	public static vec3 operator / ( vec3 av, float vv ) { return new vec3( av.x/vv, av.y/vv, av.z/vv ); }
	/// <summary>
	/// Example: (1,2,2)*(1,2,2) = 9, so the length is 3.
	/// </summary>
	public static float operator ~ ( vec3 av ) { return (float)Math.Sqrt(av*av); }
	public static vec3 operator ! ( vec3 av ) {
		float len = ~av;
		if( len==0f ) return zero(); else return av/len;
	}
	/// <summary>
	/// Example: (1,0,0) % (0,1,0) = (0,0,1).
	/// </summary>
	public static vec3 operator % ( vec3 av, vec3 bv ) {  // wedge (aka cross product)
		return new vec3(
				av.y*bv.z - av.z*bv.y,
				av.z*bv.x - av.x*bv.z,
				av.x*bv.y - av.y*bv.x );
	}

	/// <summary>
	/// Each component must differ by strictly less than epsilon: with epsilon 0.01, a difference of
	/// exactly 0.01 fails.
	/// </summary>
	public bool isAboutEqual(vec3 av, float epsilon) {
		return Math.Abs(x-av.x)<epsilon && Math.Abs(y-av.y)<epsilon && Math.Abs(z-av.z)<epsilon;
	}
	public string tostring() {
		return string.Format("({0},{1},{2})", x,y,z);
	}
}

/// <summary>
/// The arithmetic operators work on x, y and z only and carry w from the vector operand (the left
/// one for + and -); dot uses all four components, dot3 only three.
/// </summary>
public struct vec4 {
	public float x, y, z, w;

	public vec4( float av ) { x=av; y=av; z=av; w=av; }
	public vec4( float ax, float ay, float az, float aw ) { x=ax; y=ay; z=az; w=aw; }

	public static vec4 zero() { vec4 ret; ret.x=0; ret.y=0; ret.z=0; ret.w=0; return ret; }
	public static vec4 make( float ax, float ay, float az, float aw ) { vec4 ret; ret.x=ax; ret.y=ay; ret.z=az; ret.w=aw; return ret; }

	public vec4 copy() { vec4 ret; ret.x=x; ret.y=y; ret.z=z; ret.w=w; return ret; }
	
	public float dot( vec4 v ) { return this.x*v.x + this.y*v.y + this.z*v.z + this.w*v.w; }
	public float dot3( vec4 v ) { return this.x*v.x + this.y*v.y + this.z*v.z; }
	/// <summary>
	/// Cross product of the xyz parts, with w taken from this.
	/// </summary>
	public vec4 cross3( vec4 v ) { return make( this.y*v.z - this.z*v.y, this.z*v.x - this.x*v.z, this.x*v.y - this.y*v.x, this.w ); }
	public static vec4 operator + ( vec4 a, vec4 b ) { return make( a.x+b.x, a.y+b.y, a.z+b.z, a.w ); }
	public static vec4 operator - ( vec4 a, vec4 b ) { return make( a.x-b.x, a.y-b.y, a.z-b.z, a.w ); }
	public static vec4 operator * (vec4 a, float b) { return make( a.x*b, a.y*b, a.z*b, a.w ); }
	public static vec4 operator * (float a, vec4 b) { return make( a*b.x, a*b.y, a*b.z, b.w ); }
	
	/// <summary>
	/// Scales by the xyz length while * keeps w: (3,0,4,1) has length 5 and becomes (0.6,0,0.8,1).
	/// </summary>
	public vec4 normalize3() {
		float len = (float)Math.Sqrt(dot3(this));
		if( len > 0 ) return this * ( 1 / len );
		return this;
	}
	
	public string tostring() {
		return string.Format("({0},{1},{2},{3})", x,y,z,w);
	}
}
#endregion

}
