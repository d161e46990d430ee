// Stand-in for XNA 4.0: graphics device, states, buffers, textures, effects and sprites. Nothing is drawn; data given is kept.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework.Graphics
{
    public enum SurfaceFormat { Color, Single }
    public enum DepthFormat { None, Depth24 }
    public enum BufferUsage { None, WriteOnly }
    public enum PrimitiveType { TriangleList }
    [Flags] public enum ClearOptions { Target = 1, DepthBuffer = 2 }
    public enum CullMode { None, CullClockwiseFace, CullCounterClockwiseFace }
    public enum FillMode { Solid, WireFrame }
    public enum Blend { One, Zero, SourceAlpha, InverseSourceAlpha }
    [Flags] public enum ColorWriteChannels { None = 0, All = 15 }
    public enum TextureFilter { Linear, Point, Anisotropic }
    public enum TextureAddressMode { Wrap, Clamp }
    public enum SpriteSortMode { Deferred, Immediate }
    public enum CubeMapFace { PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }
    public enum VertexElementFormat { Single, Vector2, Vector3, Vector4, Color, Byte4 }
    public enum VertexElementUsage { Position, Color, TextureCoordinate }

    public abstract class GraphicsResource : IDisposable
    {
        public GraphicsDevice GraphicsDevice { get; internal set; }
        public bool IsDisposed { get; private set; }
        public void Dispose() { IsDisposed = true; }
    }

    public class BlendState : GraphicsResource
    {
        public static readonly BlendState Additive = new BlendState { ColorSourceBlend = Blend.SourceAlpha, AlphaSourceBlend = Blend.SourceAlpha, ColorDestinationBlend = Blend.One, AlphaDestinationBlend = Blend.One };
        public static readonly BlendState AlphaBlend = new BlendState { ColorSourceBlend = Blend.One, AlphaSourceBlend = Blend.One, ColorDestinationBlend = Blend.InverseSourceAlpha, AlphaDestinationBlend = Blend.InverseSourceAlpha };
        public static readonly BlendState Opaque = new BlendState();

        public Blend ColorSourceBlend { get; set; } = Blend.One;
        public Blend AlphaSourceBlend { get; set; } = Blend.One;
        public Blend ColorDestinationBlend { get; set; } = Blend.Zero;
        public Blend AlphaDestinationBlend { get; set; } = Blend.Zero;
        public ColorWriteChannels ColorWriteChannels { get; set; } = ColorWriteChannels.All;
    }

    public class RasterizerState : GraphicsResource
    {
        internal static readonly RasterizerState CullCounterClockwise = new RasterizerState();

        public CullMode CullMode { get; set; } = CullMode.CullCounterClockwiseFace;
        public FillMode FillMode { get; set; }
        public bool MultiSampleAntiAlias { get; set; } = true;
        public bool ScissorTestEnable { get; set; }
    }

    public class DepthStencilState : GraphicsResource
    {
        public static readonly DepthStencilState Default = new DepthStencilState();
        public static readonly DepthStencilState DepthRead = new DepthStencilState { DepthBufferWriteEnable = false };
        public static readonly DepthStencilState None = new DepthStencilState { DepthBufferEnable = false, DepthBufferWriteEnable = false };

        public bool DepthBufferEnable { get; set; } = true;
        public bool DepthBufferWriteEnable { get; set; } = true;
    }

    public class SamplerState : GraphicsResource
    {
        public static readonly SamplerState AnisotropicWrap = new SamplerState { Filter = TextureFilter.Anisotropic };
        public static readonly SamplerState LinearWrap = new SamplerState();
        public static readonly SamplerState PointClamp = new SamplerState { Filter = TextureFilter.Point, AddressU = TextureAddressMode.Clamp, AddressV = TextureAddressMode.Clamp };
        public static readonly SamplerState PointWrap = new SamplerState { Filter = TextureFilter.Point };

        public TextureFilter Filter { get; set; }
        public TextureAddressMode AddressU { get; set; }
        public TextureAddressMode AddressV { get; set; }
    }

    public sealed class SamplerStateCollection
    {
        private readonly SamplerState[] states = { SamplerState.LinearWrap, SamplerState.LinearWrap, SamplerState.LinearWrap, SamplerState.LinearWrap,
            SamplerState.LinearWrap, SamplerState.LinearWrap, SamplerState.LinearWrap, SamplerState.LinearWrap,
            SamplerState.LinearWrap, SamplerState.LinearWrap, SamplerState.LinearWrap, SamplerState.LinearWrap,
            SamplerState.LinearWrap, SamplerState.LinearWrap, SamplerState.LinearWrap, SamplerState.LinearWrap };
        internal SamplerStateCollection() { }
        public SamplerState this[int index] { get { return states[index]; } set { states[index] = value; } }
    }

    public sealed class TextureCollection
    {
        private readonly Texture[] textures = new Texture[16];
        internal TextureCollection() { }
        public Texture this[int index] { get { return textures[index]; } set { textures[index] = value; } }
    }

    public struct Viewport
    {
        public Viewport(int x, int y, int width, int height) : this() { X = x; Y = y; Width = width; Height = height; }

        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class PresentationParameters
    {
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public int MultiSampleCount { get; set; }
        public bool IsFullScreen { get; set; }
        public IntPtr DeviceWindowHandle { get; set; }
    }

    public sealed class GraphicsAdapter
    {
        internal static readonly GraphicsAdapter DefaultAdapter = new GraphicsAdapter();
        private GraphicsAdapter() { }

        public static ReadOnlyCollection<GraphicsAdapter> Adapters { get; } = new ReadOnlyCollection<GraphicsAdapter>(new[] { DefaultAdapter });
        public static bool UseReferenceDevice { get; set; }
        /// <summary>
        /// A fixed text in this stub; XNA gives the description of the real display adapter.
        /// </summary>
        public string Description { get { return "Stand-in display adapter"; } }
    }

    public class GraphicsDevice : IDisposable
    {
        internal GraphicsDevice(GraphicsAdapter adapter, PresentationParameters presentationParameters)
        {
            PresentationParameters = presentationParameters;
            SetRenderTarget(null);
            ScissorRectangle = new Rectangle(0, 0, presentationParameters.BackBufferWidth, presentationParameters.BackBufferHeight);
        }

        public PresentationParameters PresentationParameters { get; private set; }
        public BlendState BlendState { get; set; } = BlendState.Opaque;
        public DepthStencilState DepthStencilState { get; set; } = DepthStencilState.Default;
        public RasterizerState RasterizerState { get; set; } = RasterizerState.CullCounterClockwise;
        public SamplerStateCollection SamplerStates { get; } = new SamplerStateCollection();
        public TextureCollection Textures { get; } = new TextureCollection();
        public Rectangle ScissorRectangle { get; set; }
        public Viewport Viewport { get; set; }
        public bool IsDisposed { get; private set; }
        internal VertexBuffer VertexBuffer { get; private set; }

        public void Clear(ClearOptions options, Color color, float depth, int stencil) { }
        public void SetVertexBuffer(VertexBuffer vertexBuffer) { VertexBuffer = vertexBuffer; }
        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount) { }

        /// <summary>As in XNA, the viewport becomes the whole target (the back buffer for null).</summary>
        public void SetRenderTarget(RenderTarget2D renderTarget)
        {
            Viewport = renderTarget == null
                ? new Viewport(0, 0, PresentationParameters.BackBufferWidth, PresentationParameters.BackBufferHeight)
                : new Viewport(0, 0, renderTarget.Width, renderTarget.Height);
        }

        public void Dispose() { IsDisposed = true; }
    }

    public struct VertexElement
    {
        public VertexElement(int offset, VertexElementFormat elementFormat, VertexElementUsage elementUsage, int usageIndex) : this()
        {
            Offset = offset; VertexElementFormat = elementFormat; VertexElementUsage = elementUsage; UsageIndex = usageIndex;
        }

        public int Offset { get; set; }
        public VertexElementFormat VertexElementFormat { get; set; }
        public VertexElementUsage VertexElementUsage { get; set; }
        public int UsageIndex { get; set; }
    }

    public class VertexDeclaration : GraphicsResource
    {
        private readonly VertexElement[] elements;

        public VertexDeclaration(params VertexElement[] elements)
        {
            this.elements = (VertexElement[])elements.Clone();
            foreach (VertexElement e in elements)
            {
                VertexElementFormat f = e.VertexElementFormat;
                VertexStride = Math.Max(VertexStride, e.Offset + (f == VertexElementFormat.Vector2 ? 8 : f == VertexElementFormat.Vector3 ? 12 : f == VertexElementFormat.Vector4 ? 16 : 4));
            }
        }

        public int VertexStride { get; private set; }
        public VertexElement[] GetVertexElements() { return (VertexElement[])elements.Clone(); }
    }

    public class VertexBuffer : GraphicsResource
    {
        private Array data;

        public VertexBuffer(GraphicsDevice graphicsDevice, VertexDeclaration vertexDeclaration, int vertexCount, BufferUsage usage)
        {
            GraphicsDevice = graphicsDevice; VertexDeclaration = vertexDeclaration; VertexCount = vertexCount;
        }

        public VertexDeclaration VertexDeclaration { get; private set; }
        public int VertexCount { get; private set; }

        /// <summary>Keeps the vertices (a vertexStride of 0 means the declaration's stride).</summary>
        public void SetData<T>(int offsetInBytes, T[] data, int startIndex, int elementCount, int vertexStride) where T : struct
        {
            lock (this)
            {
                // Vertices are kept as one T[], so a call with another element type finds no store
                // and, in SetData, drops what was kept; XNA keeps bytes that any vertex type can
                // read.
                T[] store = this.data as T[];
                if (store == null) this.data = store = new T[VertexCount];
                Array.Copy(data, startIndex, store, offsetInBytes / (vertexStride == 0 ? VertexDeclaration.VertexStride : vertexStride), elementCount);
            }
        }

        public void GetData<T>(T[] data) where T : struct
        {
            lock (this)
            {
                T[] store = this.data as T[];
                if (store != null) Array.Copy(store, data, Math.Min(store.Length, data.Length));
            }
        }
    }

    public abstract class Texture : GraphicsResource
    {
    }

    public class Texture2D : Texture
    {
        private readonly Array[] levels;

        public Texture2D(GraphicsDevice graphicsDevice, int width, int height, bool mipMap, SurfaceFormat format)
        {
            GraphicsDevice = graphicsDevice; Width = width; Height = height;
            int count = 1;
            if (mipMap) for (int size = Math.Max(width, height); size > 1; size /= 2) count++;
            levels = new Array[count];
        }

        public int Width { get; private set; }
        public int Height { get; private set; }

        public void SetData<T>(int level, Rectangle? rect, T[] data, int startIndex, int elementCount) where T : struct
        {
            lock (this)
            {
                int w = Math.Max(1, Width >> level);
                Rectangle r = rect ?? new Rectangle(0, 0, w, Math.Max(1, Height >> level));
                T[] store = levels[level] as T[];
                if (store == null) levels[level] = store = new T[w * Math.Max(1, Height >> level)];
                for (int i = 0; i < elementCount; i++) store[(r.Y + i / r.Width) * w + r.X + i % r.Width] = data[startIndex + i];
            }
        }

        public void GetData<T>(int level, Rectangle? rect, T[] data, int startIndex, int elementCount) where T : struct
        {
            lock (this)
            {
                int w = Math.Max(1, Width >> level);
                Rectangle r = rect ?? new Rectangle(0, 0, w, Math.Max(1, Height >> level));
                T[] store = levels[level] as T[];
                if (store != null) for (int i = 0; i < elementCount; i++) data[startIndex + i] = store[(r.Y + i / r.Width) * w + r.X + i % r.Width];
            }
        }
    }

    public class RenderTarget2D : Texture2D
    {
        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, bool mipMap, SurfaceFormat preferredFormat, DepthFormat preferredDepthFormat)
            : base(graphicsDevice, width, height, mipMap, preferredFormat) { }
    }

    public class TextureCube : Texture
    {
        private readonly Array[] faces = new Array[6];

        public TextureCube(GraphicsDevice graphicsDevice, int size, bool mipMap, SurfaceFormat format) { GraphicsDevice = graphicsDevice; Size = size; }

        public int Size { get; private set; }

        public void SetData<T>(CubeMapFace cubeMapFace, T[] data) where T : struct { lock (this) faces[(int)cubeMapFace] = (T[])data.Clone(); }

        public void GetData<T>(CubeMapFace cubeMapFace, T[] data) where T : struct
        {
            lock (this)
            {
                T[] store = faces[(int)cubeMapFace] as T[];
                if (store != null) Array.Copy(store, data, Math.Min(store.Length, data.Length));
            }
        }
    }

    public sealed class EffectParameter
    {
        internal EffectParameter() { }

        private object value;

        public void SetValue(Vector4 value) { this.value = value; }
        public void SetValue(Matrix value) { this.value = value; }
        /// <summary>
        /// A value of the other type gives a zero value in this stub, unlike XNA, which throws
        /// InvalidCastException.
        /// </summary>
        public Vector4 GetValueVector4() { return value is Vector4 ? (Vector4)value : new Vector4(); }
        public Matrix GetValueMatrix() { return value is Matrix ? (Matrix)value : new Matrix(); }
    }

    public sealed class EffectParameterCollection
    {
        private readonly EffectParameter[] parameters;

        internal EffectParameterCollection(int count)
        {
            parameters = new EffectParameter[count];
            for (int i = 0; i < count; i++) parameters[i] = new EffectParameter();
        }

        public EffectParameter this[int index] { get { return parameters[index]; } }
    }

    public sealed class EffectPass
    {
        internal EffectPass() { }
        public void Apply() { }
    }

    public sealed class EffectPassCollection
    {
        private readonly EffectPass[] passes = { new EffectPass() };
        internal EffectPassCollection() { }
        public EffectPass this[int index] { get { return passes[index]; } }
    }

    public sealed class EffectTechnique
    {
        internal EffectTechnique(string name) { Name = name; Passes = new EffectPassCollection(); }
        public string Name { get; private set; }
        public EffectPassCollection Passes { get; private set; }
    }

    /// <summary>The blank effects have no compiled techniques: a technique asked for by name is made on first use and kept.</summary>
    public sealed class EffectTechniqueCollection
    {
        private readonly List<EffectTechnique> techniques = new List<EffectTechnique>();
        internal EffectTechniqueCollection() { }

        public EffectTechnique this[string name]
        {
            get
            {
                lock (techniques)
                {
                    EffectTechnique technique = techniques.Find(t => t.Name == name);
                    // XNA gives null for a name the effect lacks.
                    if (technique == null) techniques.Add(technique = new EffectTechnique(name));
                    return technique;
                }
            }
        }
    }

    /// <summary>A blank effect: 32 parameters reachable by index, techniques by name.</summary>
    public class Effect : GraphicsResource
    {
        public Effect(GraphicsDevice graphicsDevice, byte[] effectCode)
        {
            // effectCode is never read in this stub; XNA builds the parameters and techniques from
            // it.
            GraphicsDevice = graphicsDevice;
            Parameters = new EffectParameterCollection(32);
            Techniques = new EffectTechniqueCollection();
            CurrentTechnique = Techniques[""];
        }

        public EffectParameterCollection Parameters { get; private set; }
        public EffectTechniqueCollection Techniques { get; private set; }
        public EffectTechnique CurrentTechnique { get; set; }
    }

    public class SpriteFont
    {
        internal SpriteFont() { }
    }

    public class SpriteBatch : GraphicsResource
    {
        public SpriteBatch(GraphicsDevice graphicsDevice) { GraphicsDevice = graphicsDevice; }

        /// <summary>
        /// No Begin and End pairing is checked in this stub, unlike XNA, which throws
        /// InvalidOperationException on a second Begin, or on a Draw or End without Begin.
        /// </summary>
        public void Begin() { }
        public void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState) { }
        public void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color) { }
        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color) { }
        public void End() { }
    }
}
