// Stand-in for XNA 4.0: graphics device, states, buffers, textures, effects and sprites. Nothing is drawn; data given is kept.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Graphics
{
    public enum SurfaceFormat { Color, Bgr565, Bgra5551, Bgra4444, Dxt1, Dxt3, Dxt5, NormalizedByte2, NormalizedByte4, Rgba1010102, Rg32, Rgba64, Alpha8, Single, Vector2, Vector4, HalfSingle, HalfVector2, HalfVector4, HdrBlendable }
    public enum DepthFormat { None, Depth16, Depth24, Depth24Stencil8 }
    public enum BufferUsage { None, WriteOnly }
    public enum PrimitiveType { TriangleList, TriangleStrip, LineList, LineStrip }
    [Flags] public enum ClearOptions { Target = 1, DepthBuffer = 2, Stencil = 4 }
    public enum CullMode { None, CullClockwiseFace, CullCounterClockwiseFace }
    public enum FillMode { Solid, WireFrame }
    public enum Blend { One, Zero, SourceColor, InverseSourceColor, SourceAlpha, InverseSourceAlpha, DestinationColor, InverseDestinationColor, DestinationAlpha, InverseDestinationAlpha, BlendFactor, InverseBlendFactor, SourceAlphaSaturation }
    public enum BlendFunction { Add, Subtract, ReverseSubtract, Min, Max }
    [Flags] public enum ColorWriteChannels { None = 0, Red = 1, Green = 2, Blue = 4, Alpha = 8, All = 15 }
    public enum CompareFunction { Always, Never, Less, LessEqual, Equal, GreaterEqual, Greater, NotEqual }
    public enum TextureFilter { Linear, Point, Anisotropic, LinearMipPoint, PointMipLinear, MinLinearMagPointMipLinear, MinLinearMagPointMipPoint, MinPointMagLinearMipLinear, MinPointMagLinearMipPoint }
    public enum TextureAddressMode { Wrap, Clamp, Mirror }
    public enum SpriteSortMode { Deferred, Immediate, Texture, BackToFront, FrontToBack }
    [Flags] public enum SpriteEffects { None = 0, FlipHorizontally = 1, FlipVertically = 2 }
    public enum CubeMapFace { PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }
    public enum VertexElementFormat { Single, Vector2, Vector3, Vector4, Color, Byte4, Short2, Short4, NormalizedShort2, NormalizedShort4, HalfVector2, HalfVector4 }
    public enum VertexElementUsage { Position, Color, TextureCoordinate, Normal, Binormal, Tangent, BlendIndices, BlendWeight, Depth, Fog, PointSize, Sample, TessellateFactor }
    public enum IndexElementSize { SixteenBits, ThirtyTwoBits }
    public enum GraphicsProfile { Reach, HiDef }
    public enum RenderTargetUsage { DiscardContents, PreserveContents, PlatformContents }

    public abstract class GraphicsResource : IDisposable
    {
        public GraphicsDevice GraphicsDevice { get; internal set; }
        public string Name { get; set; }
        public object Tag { get; set; }
        public bool IsDisposed { get; private set; }
        public void Dispose() { IsDisposed = true; }
    }

    public class BlendState : GraphicsResource
    {
        public static readonly BlendState Additive = new BlendState { ColorSourceBlend = Blend.SourceAlpha, AlphaSourceBlend = Blend.SourceAlpha, ColorDestinationBlend = Blend.One, AlphaDestinationBlend = Blend.One };
        public static readonly BlendState AlphaBlend = new BlendState { ColorSourceBlend = Blend.One, AlphaSourceBlend = Blend.One, ColorDestinationBlend = Blend.InverseSourceAlpha, AlphaDestinationBlend = Blend.InverseSourceAlpha };
        public static readonly BlendState NonPremultiplied = new BlendState { ColorSourceBlend = Blend.SourceAlpha, AlphaSourceBlend = Blend.SourceAlpha, ColorDestinationBlend = Blend.InverseSourceAlpha, AlphaDestinationBlend = Blend.InverseSourceAlpha };
        public static readonly BlendState Opaque = new BlendState();

        public Blend ColorSourceBlend { get; set; } = Blend.One;
        public Blend AlphaSourceBlend { get; set; } = Blend.One;
        public Blend ColorDestinationBlend { get; set; } = Blend.Zero;
        public Blend AlphaDestinationBlend { get; set; } = Blend.Zero;
        public BlendFunction ColorBlendFunction { get; set; }
        public BlendFunction AlphaBlendFunction { get; set; }
        public ColorWriteChannels ColorWriteChannels { get; set; } = ColorWriteChannels.All;
    }

    public class RasterizerState : GraphicsResource
    {
        public static readonly RasterizerState CullNone = new RasterizerState { CullMode = CullMode.None };
        public static readonly RasterizerState CullClockwise = new RasterizerState { CullMode = CullMode.CullClockwiseFace };
        public static readonly RasterizerState CullCounterClockwise = new RasterizerState();

        public CullMode CullMode { get; set; } = CullMode.CullCounterClockwiseFace;
        public FillMode FillMode { get; set; }
        public bool MultiSampleAntiAlias { get; set; } = true;
        public bool ScissorTestEnable { get; set; }
        public float DepthBias { get; set; }
        public float SlopeScaleDepthBias { get; set; }
    }

    public class DepthStencilState : GraphicsResource
    {
        public static readonly DepthStencilState Default = new DepthStencilState();
        public static readonly DepthStencilState DepthRead = new DepthStencilState { DepthBufferWriteEnable = false };
        public static readonly DepthStencilState None = new DepthStencilState { DepthBufferEnable = false, DepthBufferWriteEnable = false };

        public bool DepthBufferEnable { get; set; } = true;
        public bool DepthBufferWriteEnable { get; set; } = true;
        public CompareFunction DepthBufferFunction { get; set; } = CompareFunction.LessEqual;
        public bool StencilEnable { get; set; }
    }

    public class SamplerState : GraphicsResource
    {
        public static readonly SamplerState AnisotropicClamp = new SamplerState { Filter = TextureFilter.Anisotropic, AddressU = TextureAddressMode.Clamp, AddressV = TextureAddressMode.Clamp, AddressW = TextureAddressMode.Clamp };
        public static readonly SamplerState AnisotropicWrap = new SamplerState { Filter = TextureFilter.Anisotropic };
        public static readonly SamplerState LinearClamp = new SamplerState { AddressU = TextureAddressMode.Clamp, AddressV = TextureAddressMode.Clamp, AddressW = TextureAddressMode.Clamp };
        public static readonly SamplerState LinearWrap = new SamplerState();
        public static readonly SamplerState PointClamp = new SamplerState { Filter = TextureFilter.Point, AddressU = TextureAddressMode.Clamp, AddressV = TextureAddressMode.Clamp, AddressW = TextureAddressMode.Clamp };
        public static readonly SamplerState PointWrap = new SamplerState { Filter = TextureFilter.Point };

        public TextureFilter Filter { get; set; }
        public TextureAddressMode AddressU { get; set; }
        public TextureAddressMode AddressV { get; set; }
        public TextureAddressMode AddressW { get; set; }
        public int MaxAnisotropy { get; set; } = 4;
        public int MaxMipLevel { get; set; }
        public float MipMapLevelOfDetailBias { get; set; }
    }

    public sealed class SamplerStateCollection
    {
        private readonly SamplerState[] states = new SamplerState[16];
        internal SamplerStateCollection() { for (int i = 0; i < states.Length; i++) states[i] = SamplerState.LinearWrap; }
        public SamplerState this[int index] { get { return states[index]; } set { states[index] = value; } }
    }

    public sealed class TextureCollection
    {
        private readonly Texture[] textures = new Texture[16];
        internal TextureCollection() { }
        public Texture this[int index] { get { return textures[index]; } set { textures[index] = value; } }
    }

    [Serializable]
    public struct Viewport
    {
        public Viewport(int x, int y, int width, int height) : this() { X = x; Y = y; Width = width; Height = height; MinDepth = 0f; MaxDepth = 1f; }
        public Viewport(Rectangle bounds) : this(bounds.X, bounds.Y, bounds.Width, bounds.Height) { }

        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public float MinDepth { get; set; }
        public float MaxDepth { get; set; }
        public float AspectRatio { get { return Height == 0 ? 0f : (float)Width / Height; } }
        public Rectangle Bounds { get { return new Rectangle(X, Y, Width, Height); } set { X = value.X; Y = value.Y; Width = value.Width; Height = value.Height; } }
        public Rectangle TitleSafeArea { get { return Bounds; } }
    }

    public class PresentationParameters
    {
        public int BackBufferWidth { get; set; } = 800;
        public int BackBufferHeight { get; set; } = 600;
        public SurfaceFormat BackBufferFormat { get; set; }
        public DepthFormat DepthStencilFormat { get; set; } = DepthFormat.Depth24;
        public int MultiSampleCount { get; set; }
        public bool IsFullScreen { get; set; }
        public IntPtr DeviceWindowHandle { get; set; }
        public RenderTargetUsage RenderTargetUsage { get; set; }
        public Rectangle Bounds { get { return new Rectangle(0, 0, BackBufferWidth, BackBufferHeight); } }
        public PresentationParameters Clone() { return (PresentationParameters)MemberwiseClone(); }
    }

    public sealed class DisplayMode
    {
        internal DisplayMode(int width, int height) { Width = width; Height = height; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public SurfaceFormat Format { get { return SurfaceFormat.Color; } }
        public float AspectRatio { get { return (float)Width / Height; } }
        public Rectangle TitleSafeArea { get { return new Rectangle(0, 0, Width, Height); } }
    }

    public sealed class GraphicsAdapter
    {
        private static readonly GraphicsAdapter defaultAdapter = new GraphicsAdapter();
        private static readonly System.Collections.ObjectModel.ReadOnlyCollection<GraphicsAdapter> adapters =
            new System.Collections.ObjectModel.ReadOnlyCollection<GraphicsAdapter>(new[] { defaultAdapter });

        private GraphicsAdapter() { }

        public static GraphicsAdapter DefaultAdapter { get { return defaultAdapter; } }
        public static System.Collections.ObjectModel.ReadOnlyCollection<GraphicsAdapter> Adapters { get { return adapters; } }
        public static bool UseReferenceDevice { get; set; }
        public string Description { get { return "Stand-in display adapter"; } }
        public string DeviceName { get { return "\\\\.\\DISPLAY1"; } }
        public int DeviceId { get { return 0; } }
        public int VendorId { get { return 0; } }
        public bool IsDefaultAdapter { get { return this == defaultAdapter; } }
        public DisplayMode CurrentDisplayMode
        {
            get
            {
                System.Drawing.Rectangle s = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                return new DisplayMode(s.Width, s.Height);
            }
        }
    }

    public class GraphicsDevice : IDisposable
    {
        private VertexBuffer vertexBuffer;
        private Viewport viewport;

        public GraphicsDevice(GraphicsAdapter adapter, GraphicsProfile graphicsProfile, PresentationParameters presentationParameters)
        {
            Adapter = adapter;
            GraphicsProfile = graphicsProfile;
            PresentationParameters = presentationParameters;
            viewport = new Viewport(0, 0, presentationParameters.BackBufferWidth, presentationParameters.BackBufferHeight);
            ScissorRectangle = viewport.Bounds;
        }

        public GraphicsAdapter Adapter { get; private set; }
        public GraphicsProfile GraphicsProfile { get; private set; }
        public PresentationParameters PresentationParameters { get; private set; }
        public DisplayMode DisplayMode { get { return Adapter.CurrentDisplayMode; } }
        public BlendState BlendState { get; set; } = BlendState.Opaque;
        public DepthStencilState DepthStencilState { get; set; } = DepthStencilState.Default;
        public RasterizerState RasterizerState { get; set; } = RasterizerState.CullCounterClockwise;
        public SamplerStateCollection SamplerStates { get; } = new SamplerStateCollection();
        public TextureCollection Textures { get; } = new TextureCollection();
        public Rectangle ScissorRectangle { get; set; }
        public Viewport Viewport { get { return viewport; } set { viewport = value; } }
        public IndexBuffer Indices { get; set; }
        public Color BlendFactor { get; set; } = Color.White;
        public bool IsDisposed { get; private set; }
        internal RenderTarget2D RenderTarget { get; private set; }

        public void Clear(Color color) { }
        public void Clear(ClearOptions options, Color color, float depth, int stencil) { }
        public void Clear(ClearOptions options, Vector4 color, float depth, int stencil) { }
        public void SetVertexBuffer(VertexBuffer vertexBuffer) { this.vertexBuffer = vertexBuffer; }
        public void SetRenderTarget(RenderTarget2D renderTarget)
        {
            RenderTarget = renderTarget;
            viewport = renderTarget == null
                ? new Viewport(0, 0, PresentationParameters.BackBufferWidth, PresentationParameters.BackBufferHeight)
                : new Viewport(0, 0, renderTarget.Width, renderTarget.Height);
        }
        public void SetRenderTarget(RenderTargetCube renderTarget, CubeMapFace cubeMapFace) { }
        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount) { }
        public void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primitiveCount) { }
        public void DrawUserPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int primitiveCount) where T : struct { }
        public void Present() { }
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

        public VertexDeclaration(params VertexElement[] elements) : this(Stride(elements), elements) { }
        public VertexDeclaration(int vertexStride, params VertexElement[] elements) { VertexStride = vertexStride; this.elements = (VertexElement[])elements.Clone(); }

        public int VertexStride { get; private set; }
        public VertexElement[] GetVertexElements() { return (VertexElement[])elements.Clone(); }

        private static int Stride(VertexElement[] elements)
        {
            int stride = 0;
            foreach (VertexElement e in elements) stride = Math.Max(stride, e.Offset + Size(e.VertexElementFormat));
            return stride;
        }

        private static int Size(VertexElementFormat format)
        {
            switch (format)
            {
                case VertexElementFormat.Vector2: case VertexElementFormat.Short4: case VertexElementFormat.NormalizedShort4: case VertexElementFormat.HalfVector4: return 8;
                case VertexElementFormat.Vector3: return 12;
                case VertexElementFormat.Vector4: return 16;
                default: return 4;
            }
        }
    }

    public interface IVertexType
    {
        VertexDeclaration VertexDeclaration { get; }
    }

    public class VertexBuffer : GraphicsResource
    {
        private Array data;

        public VertexBuffer(GraphicsDevice graphicsDevice, VertexDeclaration vertexDeclaration, int vertexCount, BufferUsage usage)
        {
            GraphicsDevice = graphicsDevice; VertexDeclaration = vertexDeclaration; VertexCount = vertexCount; BufferUsage = usage;
        }
        public VertexBuffer(GraphicsDevice graphicsDevice, Type vertexType, int vertexCount, BufferUsage usage)
            : this(graphicsDevice, ((IVertexType)Activator.CreateInstance(vertexType)).VertexDeclaration, vertexCount, usage) { }

        public VertexDeclaration VertexDeclaration { get; private set; }
        public int VertexCount { get; private set; }
        public BufferUsage BufferUsage { get; private set; }

        public void SetData<T>(T[] data) where T : struct { SetData(data, 0, data.Length); }
        public void SetData<T>(T[] data, int startIndex, int elementCount) where T : struct
        {
            lock (this)
            {
                T[] store = this.data as T[];
                if (store == null) { store = new T[VertexCount]; this.data = store; }
                Array.Copy(data, startIndex, store, 0, elementCount);
            }
        }
        public void SetData<T>(int offsetInBytes, T[] data, int startIndex, int elementCount, int vertexStride) where T : struct
        {
            lock (this)
            {
                T[] store = this.data as T[];
                if (store == null) { store = new T[VertexCount]; this.data = store; }
                Array.Copy(data, startIndex, store, offsetInBytes / (vertexStride == 0 ? VertexDeclaration.VertexStride : vertexStride), elementCount);
            }
        }
        public void GetData<T>(T[] data) where T : struct { GetData(data, 0, data.Length); }
        public void GetData<T>(T[] data, int startIndex, int elementCount) where T : struct
        {
            lock (this)
            {
                T[] store = this.data as T[];
                if (store != null) Array.Copy(store, 0, data, startIndex, elementCount);
            }
        }
    }

    public class DynamicVertexBuffer : VertexBuffer
    {
        public DynamicVertexBuffer(GraphicsDevice graphicsDevice, VertexDeclaration vertexDeclaration, int vertexCount, BufferUsage usage)
            : base(graphicsDevice, vertexDeclaration, vertexCount, usage) { }
        public bool IsContentLost { get { return false; } }
    }

    public class IndexBuffer : GraphicsResource
    {
        private Array data;

        public IndexBuffer(GraphicsDevice graphicsDevice, IndexElementSize indexElementSize, int indexCount, BufferUsage usage)
        {
            GraphicsDevice = graphicsDevice; IndexElementSize = indexElementSize; IndexCount = indexCount; BufferUsage = usage;
        }
        public IndexBuffer(GraphicsDevice graphicsDevice, Type indexType, int indexCount, BufferUsage usage)
            : this(graphicsDevice, indexType == typeof(int) ? IndexElementSize.ThirtyTwoBits : IndexElementSize.SixteenBits, indexCount, usage) { }

        public IndexElementSize IndexElementSize { get; private set; }
        public int IndexCount { get; private set; }
        public BufferUsage BufferUsage { get; private set; }

        public void SetData<T>(T[] data) where T : struct { SetData(data, 0, data.Length); }
        public void SetData<T>(T[] data, int startIndex, int elementCount) where T : struct
        {
            lock (this)
            {
                T[] store = this.data as T[];
                if (store == null) { store = new T[IndexCount]; this.data = store; }
                Array.Copy(data, startIndex, store, 0, elementCount);
            }
        }
        public void GetData<T>(T[] data) where T : struct { GetData(data, 0, data.Length); }
        public void GetData<T>(T[] data, int startIndex, int elementCount) where T : struct
        {
            lock (this)
            {
                T[] store = this.data as T[];
                if (store != null) Array.Copy(store, 0, data, startIndex, elementCount);
            }
        }
    }

    public abstract class Texture : GraphicsResource
    {
        public SurfaceFormat Format { get; protected set; }
        public int LevelCount { get; protected set; } = 1;
    }

    public class Texture2D : Texture
    {
        private readonly Array[] levels;

        public Texture2D(GraphicsDevice graphicsDevice, int width, int height) : this(graphicsDevice, width, height, false, SurfaceFormat.Color) { }
        public Texture2D(GraphicsDevice graphicsDevice, int width, int height, bool mipMap, SurfaceFormat format)
        {
            GraphicsDevice = graphicsDevice; Width = width; Height = height; Format = format;
            int count = 1;
            if (mipMap) for (int s = Math.Max(width, height); s > 1; s /= 2) count++;
            LevelCount = count;
            levels = new Array[count];
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public Rectangle Bounds { get { return new Rectangle(0, 0, Width, Height); } }

        private int Texels(int level) { return Math.Max(1, Width >> level) * Math.Max(1, Height >> level); }

        public void SetData<T>(T[] data) where T : struct { SetData(0, null, data, 0, data.Length); }
        public void SetData<T>(T[] data, int startIndex, int elementCount) where T : struct { SetData(0, null, data, startIndex, elementCount); }
        public void SetData<T>(int level, Rectangle? rect, T[] data, int startIndex, int elementCount) where T : struct
        {
            lock (this)
            {
                T[] store = levels[level] as T[];
                if (store == null) { store = new T[Texels(level)]; levels[level] = store; }
                if (rect == null) { Array.Copy(data, startIndex, store, 0, elementCount); return; }
                int w = Math.Max(1, Width >> level), r = rect.Value.Width;
                for (int i = 0; i < elementCount; i++) store[(rect.Value.Y + i / r) * w + rect.Value.X + i % r] = data[startIndex + i];
            }
        }
        public void GetData<T>(T[] data) where T : struct { GetData(0, null, data, 0, data.Length); }
        public void GetData<T>(T[] data, int startIndex, int elementCount) where T : struct { GetData(0, null, data, startIndex, elementCount); }
        public void GetData<T>(int level, Rectangle? rect, T[] data, int startIndex, int elementCount) where T : struct
        {
            lock (this)
            {
                T[] store = levels[level] as T[];
                if (store == null) return;
                if (rect == null) { Array.Copy(store, 0, data, startIndex, elementCount); return; }
                int w = Math.Max(1, Width >> level), r = rect.Value.Width;
                for (int i = 0; i < elementCount; i++) data[startIndex + i] = store[(rect.Value.Y + i / r) * w + rect.Value.X + i % r];
            }
        }
    }

    public class RenderTarget2D : Texture2D
    {
        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height) : base(graphicsDevice, width, height) { }
        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, bool mipMap, SurfaceFormat preferredFormat, DepthFormat preferredDepthFormat)
            : base(graphicsDevice, width, height, mipMap, preferredFormat) { DepthStencilFormat = preferredDepthFormat; }

        public DepthFormat DepthStencilFormat { get; private set; }
        public RenderTargetUsage RenderTargetUsage { get; private set; }
        public bool IsContentLost { get { return false; } }
    }

    public class TextureCube : Texture
    {
        private readonly Array[] faces = new Array[6];

        public TextureCube(GraphicsDevice graphicsDevice, int size, bool mipMap, SurfaceFormat format)
        {
            GraphicsDevice = graphicsDevice; Size = size; Format = format;
        }

        public int Size { get; private set; }

        public void SetData<T>(CubeMapFace cubeMapFace, T[] data) where T : struct
        {
            lock (this) faces[(int)cubeMapFace] = (T[])data.Clone();
        }
        public void GetData<T>(CubeMapFace cubeMapFace, T[] data) where T : struct
        {
            lock (this) { T[] store = faces[(int)cubeMapFace] as T[]; if (store != null) Array.Copy(store, data, Math.Min(store.Length, data.Length)); }
        }
    }

    public class RenderTargetCube : TextureCube
    {
        public RenderTargetCube(GraphicsDevice graphicsDevice, int size, bool mipMap, SurfaceFormat preferredFormat, DepthFormat preferredDepthFormat)
            : base(graphicsDevice, size, mipMap, preferredFormat) { }
    }

    public sealed class EffectParameter
    {
        internal EffectParameter(string name) { Name = name; }

        public string Name { get; private set; }
        public object Value { get; private set; }

        public void SetValue(bool value) { Value = value; }
        public void SetValue(int value) { Value = value; }
        public void SetValue(float value) { Value = value; }
        public void SetValue(float[] value) { Value = value; }
        public void SetValue(Vector2 value) { Value = value; }
        public void SetValue(Vector3 value) { Value = value; }
        public void SetValue(Vector4 value) { Value = value; }
        public void SetValue(Vector4[] value) { Value = value; }
        public void SetValue(Matrix value) { Value = value; }
        public void SetValue(Matrix[] value) { Value = value; }
        public void SetValue(Quaternion value) { Value = value; }
        public void SetValue(Texture value) { Value = value; }
        public void SetValue(string value) { Value = value; }

        public bool GetValueBoolean() { return Value is bool ? (bool)Value : false; }
        public int GetValueInt32() { return Value is int ? (int)Value : 0; }
        public float GetValueSingle() { return Value is float ? (float)Value : 0f; }
        public Vector2 GetValueVector2() { return Value is Vector2 ? (Vector2)Value : new Vector2(); }
        public Vector3 GetValueVector3() { return Value is Vector3 ? (Vector3)Value : new Vector3(); }
        public Vector4 GetValueVector4() { return Value is Vector4 ? (Vector4)Value : new Vector4(); }
        public Matrix GetValueMatrix() { return Value is Matrix ? (Matrix)Value : new Matrix(); }
        public Texture2D GetValueTexture2D() { return Value as Texture2D; }
    }

    public sealed class EffectParameterCollection : IEnumerable<EffectParameter>
    {
        private readonly List<EffectParameter> parameters = new List<EffectParameter>();

        internal EffectParameterCollection(int count) { for (int i = 0; i < count; i++) parameters.Add(new EffectParameter("Parameter" + i)); }

        public int Count { get { return parameters.Count; } }
        public EffectParameter this[int index] { get { return parameters[index]; } }
        public EffectParameter this[string name]
        {
            get
            {
                lock (parameters)
                {
                    EffectParameter p = parameters.Find(x => x.Name == name);
                    if (p == null) { p = new EffectParameter(name); parameters.Add(p); }
                    return p;
                }
            }
        }
        public IEnumerator<EffectParameter> GetEnumerator() { return parameters.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return parameters.GetEnumerator(); }
    }

    public sealed class EffectPass
    {
        internal EffectPass(string name) { Name = name; }
        public string Name { get; private set; }
        public void Apply() { }
    }

    public sealed class EffectPassCollection : IEnumerable<EffectPass>
    {
        private readonly List<EffectPass> passes = new List<EffectPass> { new EffectPass("P0") };
        internal EffectPassCollection() { }
        public int Count { get { return passes.Count; } }
        public EffectPass this[int index] { get { return passes[index]; } }
        public EffectPass this[string name] { get { return passes.Find(p => p.Name == name); } }
        public List<EffectPass>.Enumerator GetEnumerator() { return passes.GetEnumerator(); }
        IEnumerator<EffectPass> IEnumerable<EffectPass>.GetEnumerator() { return passes.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return passes.GetEnumerator(); }
    }

    public sealed class EffectTechnique
    {
        internal EffectTechnique(string name) { Name = name; Passes = new EffectPassCollection(); }
        public string Name { get; private set; }
        public EffectPassCollection Passes { get; private set; }
    }

    public sealed class EffectTechniqueCollection : IEnumerable<EffectTechnique>
    {
        private readonly List<EffectTechnique> techniques = new List<EffectTechnique> { new EffectTechnique("Technique0") };
        internal EffectTechniqueCollection() { }

        public int Count { get { return techniques.Count; } }
        public EffectTechnique this[int index] { get { return techniques[index]; } }
        public EffectTechnique this[string name]
        {
            get
            {
                lock (techniques)
                {
                    EffectTechnique t = techniques.Find(x => x.Name == name);
                    if (t == null) { t = new EffectTechnique(name); techniques.Add(t); }
                    return t;
                }
            }
        }
        public IEnumerator<EffectTechnique> GetEnumerator() { return techniques.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return techniques.GetEnumerator(); }
    }

    public class Effect : GraphicsResource
    {
        internal const int BlankParameterCount = 32;

        public Effect(GraphicsDevice graphicsDevice, byte[] effectCode)
        {
            GraphicsDevice = graphicsDevice;
            Parameters = new EffectParameterCollection(BlankParameterCount);
            Techniques = new EffectTechniqueCollection();
            CurrentTechnique = Techniques[0];
        }
        protected Effect(Effect cloneSource) : this(cloneSource.GraphicsDevice, null) { }

        public EffectParameterCollection Parameters { get; private set; }
        public EffectTechniqueCollection Techniques { get; private set; }
        public EffectTechnique CurrentTechnique { get; set; }
        public virtual Effect Clone() { return new Effect(this); }
    }

    public class SpriteFont
    {
        internal SpriteFont() { }
        public int LineSpacing { get; set; } = 16;
        public float Spacing { get; set; }
        public char? DefaultCharacter { get; set; }
        public Vector2 MeasureString(string text) { return new Vector2(text.Length * 8f, LineSpacing); }
    }

    public class SpriteBatch : GraphicsResource
    {
        public SpriteBatch(GraphicsDevice graphicsDevice) { GraphicsDevice = graphicsDevice; }

        public void Begin() { }
        public void Begin(SpriteSortMode sortMode, BlendState blendState) { }
        public void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState) { }
        public void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState, Effect effect) { }
        public void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState, Effect effect, Matrix transformMatrix) { }
        public void End() { }
        public void Draw(Texture2D texture, Rectangle destinationRectangle, Color color) { }
        public void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color) { }
        public void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, SpriteEffects effects, float layerDepth) { }
        public void Draw(Texture2D texture, Vector2 position, Color color) { }
        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color) { }
        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth) { }
        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth) { }
        public void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color) { }
        public void DrawString(SpriteFont spriteFont, System.Text.StringBuilder text, Vector2 position, Color color) { }
        public void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth) { }
    }
}
