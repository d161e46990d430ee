/*
 * Runs a chunked block world with numbered save files and optional TCP multiplayer. The
 * constructor sizes the chunk grid from the preload radius, registers the four room sections and
 * item tables under shared kind keys, and loads static data. GameLoopThread then repeatedly takes
 * stateLock and acts on GameState: it restarts, loads a save, or updates the world and saves on
 * request. The restart and load steps first tear down network objects, chunks and room slots, then
 * settle the camera by stepping UpdateWorld until the surrounding chunks exist and are empty.
 * Teardown under updateLock returns chunk resources before the lists are cleared, and wakes the
 * mesh workers at shutdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

public sealed partial class MainGame : Microsoft.Xna.Framework.Game
{
	private int screenWidth;
	private int screenHeight;
	private KeyboardHook sceneController;
	private MediaState mediaState;
	private byte SkipIndex;
	private int MainSlotIndex;
	private static float[] stepTimings;
	private Chunk2[] workers;
	private int pendingJobs;
	private ChunkData[] Heroes;
	private ModelFile[] SceneAssets;
	private int lastTickSecond;
	private long bytesSent;
	private bool isConnected;
	private int buildStamp;
	private object Selection;
	private bool invertVertical;
	private uint passStamp;
	private bool isLoading;
	private bool isPaused;
	private double elapsedSeconds;
	private long FrameTicks;
	private TcpServer clientTable;
	private ClientConnection CurrentSettings;
	/// <summary>
	/// Hides Game.IsActive with new. It is set from the constructor's server argument and decides
	/// whether the restart and load steps start a network session.
	/// </summary>
	public new bool IsActive;
	/// <summary>
	/// Set from the constructor's isHost argument. When true, StartNetworkSession listens for
	/// peers; when false, it connects to clientAddress.
	/// </summary>
	public bool IsClosing;
	/// <summary>
	/// GameLoopThread reads this under stateLock: 2 updates the world, 3 runs the restart step, 5
	/// runs the load step and 4 ends the loop. Any other value makes the loop spin without doing
	/// work.
	/// </summary>
	public int GameState;
	/// <summary>
	/// Checked and cleared only in state 2, inside stateLock, so each request leads to one
	/// SaveProgress call before that pass's UpdateWorld.
	/// </summary>
	public bool exportRequested;
	/// <summary>
	/// Selects the rebuild path: 1 calls RebuildSlots and RebuildAllRoomSlots, 0 calls
	/// AddNamedSlots. In RunRestartStep any other value skips both reset steps.
	/// </summary>
	public int mode;
	public double timeScale;
	public float StateStartTime;
	private ChunkSection TopLeftLayout;
	private ChunkSection TopRightLayout;
	private ChunkSection BottomLeftLayout;
	private ChunkSection BottomRightLayout;
	private float FillRatioA;
	/// <summary>
	/// Progress of the restart step, from 0 to 1. While it is below 1, RunRestartStep does a full
	/// reset on its next call; RunResetStepOne and RunResetStepTwo set it to 1 when they finish.
	/// </summary>
	private float FillRatioB;
	/// <summary>
	/// Progress of the load step, following the same rule as FillRatioB. RunLoadStep only does work
	/// while this is below 1.
	/// </summary>
	private float FillRatioC;
	private Color[] colorPalette;
	private int paletteIndex;
	private float shakeAmount;
	private int scrollOffset;
	private bool isShaking;
	private int flashTicks;
	private int ScrollOffset;
	private Effect BaseEffect;
	private Effect HighlightEffect;
	private Effect meshEffect;
	private Effect blockEffect;
	private Effect blockEffectAlt;
	private Effect fogEffect;
	private Effect skyEffect;
	private Effect cloudEffect;
	private Effect particleEffect;
	private Effect distortEffect;
	private Effect bloomEffect;
	private Effect tintEffect;
	private Effect fadeEffect;
	private Effect additiveEffect;
	private Effect lightEffect;
	private Effect overlayEffect;
	private Effect grainEffect;
	private Effect vignetteEffect;
	private Effect TerrainEffect;
	private Effect WaterEffect;
	private Effect ShadowEffect;
	private Effect PropEffect;
	private Effect OverlayEffect;
	private Effect FogEffect;
	private Effect SkyDomeEffect;
	private Effect dustEffect;
	private Effect Shader;
	private Effect sceneEffect;
	private Effect ObjectEffect;
	private Effect detailEffect;
	private Effect OverlayEffect2;
	private SoundEffect clickSound;
	private SoundEffect hitSound;
	private SoundEffect jumpSound;
	private SoundEffectInstance AlarmSound;
	private SoundEffect footstepSound;
	private SoundEffect pickupSound;
	private SoundEffect explosionSound;
	private SoundEffect alertSound;
	private SoundEffect doorSound;
	private SoundEffect landSound;
	private SoundEffect chimeSound;
	private Song titleSong;
	private Song battleSong;
	private Song calmSong;
	private SoundEffect ambientSound;
	private SoundEffectInstance ambientSoundInstance;
	private SoundEffect windSound;
	private SoundEffectInstance windSoundInstance;
	private SoundEffect engineSound;
	private SoundEffectInstance engineSoundInstance;
	private bool IsStopping;
	private SpriteFont titleFont;
	private SpriteFont font;
	private string statusText;
	private string errorText;
	private RenderTarget2D sceneTarget;
	private RenderTarget2D bloomTarget;
	private RenderTarget2D blurTarget;
	private RenderTarget2D finalTarget;
	private bool ShowFps;
	private bool showDebug;
	private bool ShowDebug;
	private GridCell3 FocusedCell;
	private Actor DraggedItem;
	private MouseState LastMouseState;
	private ObjectState[] Cells;
	private int CellCount;
	private int selectedIndex;
	private bool isDirty;
	public int GridSize;
	public int HalfExtent;
	public ChunkCoord CenterChunk;
	private ChunkColumn[] chunks3;
	private IntVector3 WorldDimensions;
	public ChunkCoord ActiveOrigin;
	public int ChunkCountPerAxis;
	public int VerticalViewRange;
	public int cullRadius;
	private CellData2[] cells;
	private ObjectState[] decals;
	private ChunkContext[] cells2;
	private static NoiseTable heightNoise;
	private static NoiseTable heightNoise2;
	private static NoiseTable detailNoise;
	private static NoiseTable WaterBlock;
	private static NoiseTable forestNoise;
	private static NoiseTable foliageVariantNoise;
	private static NoiseTable humidityNoise;
	private static NoiseTable humidityNoise2;
	private static NoiseTable humidityNoise3;
	private static NoiseTable SandBlock;
	private static NoiseTable foliageHash;
	private static NoiseTable caveNoise;
	private static NoiseTable caveNoise2;
	private static NoiseTable riverNoise;
	private static NoiseTable plantTiltNoise;
	private static NoiseTable temperatureNoise;
	private static NoiseTable continentNoise;
	private static NoiseTable plantShapeNoise;
	private static NoiseTable plantOffsetNoise;
	private static NoiseTable rainfallNoise;
	private static NoiseTable depthPatchNoise;
	private static NoiseTable depthVariantNoise;
	private static NoiseTable coverChanceNoise;
	private static NoiseTable densityNoise;
	private CacheEntry[] cellGrid2;
	private int cellCount;
	private BlockPosition PlayerData;
	private ChunkCoord SelectedTarget;
	private SByteVector CameraCell;
	private IntVector3 cursorPosition;
	private float cursorX;
	private float LightLevel;
	private int faceCount;
	private DoubleVector3 lastViewPosition;
	private DoubleVector3 targetPosition;
	private Vector4 baseColor;
	private DoubleVector3 forward;
	private Vector4 ambientColor;
	private Vector4 skyColor;
	private Vector4 fogColor;
	private Vector4 tintColor;
	private Vector4 highlightColor;
	private Vector4 shadowColor;
	private Vector4 rimColor;
	private Vector4 outlineColor;
	private Vector4 glowColor;
	private Vector4 accentColor;
	private float yaw;
	private float pitch;
	private float yawSin;
	private float yawCos;
	private float contrast;
	private float contrastScale;
	private float pitchSin;
	private float pitchCos;
	private float blurStrength;
	private float bloomStrength;
	private int maxFps;
	private MouseState PreviousMouse;
	private SingleVector3 camera2;
	private KeyboardState PreviousKeyboard;
	private ChunkColumn selectedTile;
	private int[] noisePixelsA;
	private int[] highScoreTable;
	private int[] levelTable;
	private Texture2D HudTexture;
	private Texture2D CursorTexture;
	private Texture2D BorderTexture;
	private Texture2D IconTexture;
	private Texture2D PanelTexture;
	private Texture2D ButtonTexture;
	private Texture2D BarTexture;
	private Texture2D SpriteSheet;
	private Texture2D barTexture;
	private Texture2D tileTexture;
	private Texture2D FontTexture;
	private Texture2D gridTexture;
	private Texture2D roofTexture;
	private Texture2D doorTexture;
	private Texture2D OverlayTexture;
	private Texture2D glowTexture;
	private Texture2D lightTexture;
	private Texture2D grassTexture;
	private Texture2D cloudTexture;
	private Texture2D cloudTextureA;
	private Texture2D cloudTextureB;
	private Texture2D lavaTexture;
	private TextureCube skyboxTexture;
	private VertexBuffer gridBuffer;
	private FloatQuintet[] QuadVertices;
	private VertexBuffer OutlineBuffer;
	private TintedVertex[] OutlineVertices;
	private VertexBuffer decalBuffer;
	private FloatQuintet[] decalChunks;
	private VertexBuffer capVertexBuffer;
	private FloatQuintet[] capVertices;
	private VertexBuffer gridBuffer2;
	private CellData[] particleChunks;
	private VertexBuffer particleBuffer;
	private FloatTriple[] lightChunks;
	private VertexBuffer quadBuffer;
	private TintedVertex[] quadVertices;
	private VertexBuffer actorBuffer;
	private TintedVertex[] panelVertices;
	private VertexBuffer QuadVertices2;
	private TintedVertex[] Triangles;
	private VertexBuffer axisBuffer;
	private TintedVertex[] axisVertices;
	private VertexBuffer doorBuffer;
	private TintedVertex[] knobVertices;
	private VertexBuffer shellBuffer;
	private TintedVertex[] rockMeshes;
	private VertexBuffer bodyBuffer;
	private TintedVertex[] bodyVertices;
	private VertexBuffer capBuffer;
	private TintedVertex[] capVertices2;
	private VertexBuffer fenceBuffer;
	private TintedVertex[] frameVertices;
	private VertexBuffer QuadVertexBuffer;
	private FloatOctet[] QuadVertices3;
	private int CurrentMode;
	private GraphicsDeviceManager graphics;
	private SpriteBatch spriteBatch;
	private static Func< FileSystemInfo, DateTime > sortByCreated;
	private static Func< FileSystemInfo, DateTime > ByModifiedTime;
	private static Func< FileSystemInfo, DateTime > ByCreatedTime;
	private ViewState inputQueueA = new ViewState( );
	private ViewState bottomPanel = new ViewState( );
	private ViewState debugMenu = new ViewState( );
	private ViewState levelPanel = new ViewState( true );
	private ViewState frontPanel = new ViewState( true );
	private ViewState backPanel = new ViewState( );
	private ViewState eventQueueB = new ViewState( );
	private ViewState eventQueueC = new ViewState( );
	public object LogLock = new object( );
	public Layer[] ChunkHandles = new Layer[256];
	private string lastErrorText = string.Empty;
	private int PendingState = -2;
	public List< Song > playlist = new List< Song >( );
	public System.Diagnostics.Stopwatch frameTimer = new System.Diagnostics.Stopwatch( );
	private LightCell2[] lightCells = new LightCell2[39304];
	private LightCell[] lightGrid = new LightCell[39304];
	private int frameId = 1;
	private CellSlot[] cellGrid = new CellSlot[39304];
	private List< NamedIndex > commandHandlers = new List< NamedIndex >( );
	private PerformanceTimer frameClock = new PerformanceTimer( );
	private PerformanceTimer sectionClock = new PerformanceTimer( );
	private PerformanceTimer frameTimer2 = new PerformanceTimer( );
	private PerformanceTimer stepTimer = new PerformanceTimer( );
	private PerformanceTimer Simulation = new PerformanceTimer( );
	private System.Diagnostics.Stopwatch frameTimer3 = new System.Diagnostics.Stopwatch( );
	private System.Diagnostics.Stopwatch frameTimer4 = new System.Diagnostics.Stopwatch( );
	private LinkedList< GridEntry > circuitNodes = new LinkedList< GridEntry >( );
	private NeighborMask[] faceMasks = new NeighborMask[8192];
	private MeshSlot[] meshCache = new MeshSlot[32768];
	private Skeleton[] MeshGroups = new Skeleton[256];
	private LinkedList< LightSource > QueuedEffects = new LinkedList< LightSource >( );
	private float BlendSpeed = 10f;
	private string serverAddress = string.Empty;
	private string clientAddress = string.Empty;
	private System.Diagnostics.Stopwatch clock = new System.Diagnostics.Stopwatch( );
	private SettingsStore randomSource = new SettingsStore( );
	private Dictionary< Tuple< int, int, int >, Slot > chunkCache = new Dictionary< Tuple< int, int, int >, Slot >( );
	private byte[] cornerU = new byte[4];
	private byte[] cornerV = new byte[4];
	public int maxPlayers = 4;
	public object playersLock = new object( );
	/// <summary>
	/// Reset to 45 by every restart, together with timeScale being reset to 0.
	/// </summary>
	public double ElapsedSeconds = 45d;
	public ChunkColumn[] NeighborChunks = new ChunkColumn[27];
	/// <summary>
	/// Holds the points that BuildCornerPoints fills around the eye position. CanPlaceViewPoints
	/// and TryPlaceViewPoints test every entry.
	/// </summary>
	private DoubleVector3[] boundsCorners = new DoubleVector3[32];
	public double dayLength = 3600d;
	private Actor[] Panels = new Actor[6];
	private Actor[] GridCells = new Actor[48];
	/// <summary>
	/// Keys 1, 2, 3 and 5 are added in the constructor, the same keys ItemsByKind gets.
	/// RebuildRoomSlots looks up both dictionaries with one kind, so any other kind throws
	/// KeyNotFoundException.
	/// </summary>
	private Dictionary< int, ChunkSection > banksByChannel = new Dictionary< int, ChunkSection >( );
	private int nextRoomId = 1;
	private string mapName = string.Empty;
	private SoundEffect[] sfxTable = new SoundEffect[7];
	/// <summary>
	/// The loop thread holds this for one whole state dispatch. Code holding it can therefore
	/// change GameState or exportRequested without a step running at the same time.
	/// </summary>
	private object stateLock = new object( );
	private bool snapToGrid = true;
	private bool ShowTiming = true;
	private bool ShowSpriteStats = true;
	private bool ShowOverlay = true;
	private bool flagFour = true;
	private bool flagFive = true;
	private bool autoSave = true;
	private bool flagSeven = true;
	private bool flagEight = true;
	/// <summary>
	/// How far below cameraPosition the view-point corners are centred. With the default 7 and a
	/// camera at Y=16, the corners are built around Y=9.
	/// </summary>
	private float eyeOffset = 7f;
	private object lockObject = new object( );
	private object EntriesLock = new object( );
	private LinkedList< ItemSlot > TimedMessages = new LinkedList< ItemSlot >( );
	private string StatusText = string.Empty;
	private object logLock = new object( );
	private LinkedList< string > logLines = new LinkedList< string >( );
	private LinkedList< BindingPair > commandQueue = new LinkedList< BindingPair >( );
	private Dictionary< int, int > idMap = new Dictionary< int, int >( );
	private Dictionary< int, ChunkColumn > dirtyChunks = new Dictionary< int, ChunkColumn >( );
	private LinkedList< Slot > actionQueue = new LinkedList< Slot >( );
	private List< ChunkColumn > chunks = new List< ChunkColumn >( );
	private List< CellGrid > chunks2 = new List< CellGrid >( );
	private LinkedList< ChunkColumn > activeItems = new LinkedList< ChunkColumn >( );
	private LinkedList< ChunkColumn > pendingColumns = new LinkedList< ChunkColumn >( );
	public bool[] coveredCells = new bool[1089];
	private int Brightness = 4;
	private byte[] cornerTypes = new byte[8];
	private byte[] cornerBits = new byte[8];
	private Plane frustumNear = new Plane( );
	private Plane frustumFar = new Plane( );
	private Plane frustumLeft = new Plane( );
	private Plane frustumRight = new Plane( );
	private Dictionary< int, TileInfo > tileInfoMap = new Dictionary< int, TileInfo >( );
	private object cacheLock = new object( );
	private Dictionary< int, Dictionary< int, Dictionary< int, ChunkColumn > > > chunkCache2 = new Dictionary< int, Dictionary< int, Dictionary< int, ChunkColumn > > >( );
	private Dictionary< int, Dictionary< int, CellGrid > > lightSources = new Dictionary< int, Dictionary< int, CellGrid > >( );
	private LinkedList< string > logLines2 = new LinkedList< string >( );
	public int ChunkSpan = 17;
	private int BaseBlockId = 87;
	private EntityRecord[] entitySlots = new EntityRecord[2048];
	private DoubleVector3 originPoint = new DoubleVector3( 0d, 0d, 0d );
	private DoubleVector3 spawnPoint = new DoubleVector3( 0d, 0d, 0d );
	private SingleVector3 cameraOffset = new SingleVector3( -1f, 1f, 1f );
	/// <summary>
	/// Default spawn position. Both reset steps put the camera back here before SettleViewPoint
	/// raises it.
	/// </summary>
	private DoubleVector3 cameraPosition = new DoubleVector3( 430d, 16d, 175d );
	private double health = 1d;
	private double scaleY = 1d;
	private double scaleZ = 1d;
	private double maxValue = 1d;
	private double rotationY = 1d;
	private double rotationZ = 1d;
	private int targetFps = 60;
	private DateTime startTime = DateTime.Now;
	private SingleVector3 camera = new SingleVector3( 1f, 1f, 1f );
	public Dictionary< int, ItemDefinition[] > ItemsByKind = new Dictionary< int, ItemDefinition[] >( );
	public BlockType[] blockTypes = new BlockType[256];
	public TintedItem[] BlockTextures = new TintedItem[256];
	public ChunkMesh[] BlockTypes = new ChunkMesh[256];
	public TaggedRecord[] cornerTypes2 = new TaggedRecord[256];
	private object renderLock = new object( );
	/// <summary>
	/// Guards the chunk lists during teardown in ClearWorldState.
	/// </summary>
	private object updateLock = new object( );
	public int TileCount = 2;
	
	/// <summary>
	/// Derives the view sizes from preloadRadius. For example, 12 gives ChunkSpan 12, GridSize and
	/// ChunkCountPerAxis 18, HalfExtent 18*32=576, VerticalViewRange capped from 12 to 9, and
	/// cullRadius 15. It then creates the graphics manager, room sections, actors and static
	/// tables, and sets up the back buffer. Note that username is stored in serverAddress and
	/// serverip in clientAddress.
	/// </summary>
	public MainGame( int w, int h, bool useFullScreen, string username, bool server, bool isHost, string serverip, int preloadRadius, bool invertVertical ) : base( )
	{
		this.serverAddress = username;
		this.clientAddress = serverip;
		this.IsActive = server;
		this.IsClosing = isHost;
		this.invertVertical = invertVertical;
		this.ChunkSpan = preloadRadius;
		// The grid is six chunks wider than the preload span.
		this.ChunkCountPerAxis = this.ChunkSpan + 6;
		this.GridSize = this.ChunkSpan + 6;
		this.HalfExtent = this.GridSize * 32;
		this.VerticalViewRange = this.ChunkSpan;
		// Vertical range follows the preload span but never exceeds 9, so a large radius only
		// widens the horizontal grid.
		if ( this.VerticalViewRange > 9 )
		{
			this.VerticalViewRange = 9;
		}
		this.cullRadius = this.VerticalViewRange + 6;
		this.EnsureAppDataFolder( );
		
		this.graphics = new GraphicsDeviceManager( this );
		this.graphics.PreparingDeviceSettings += this.PreferReferenceAdapter;
		base.Content.RootDirectory = "Content";
		this.TopLeftLayout = new ChunkSection( 1 );
		this.TopRightLayout = new ChunkSection( 2 );
		this.BottomLeftLayout = new ChunkSection( 3 );
		this.BottomRightLayout = new ChunkSection( 5 );
		// Each section is keyed by the number it was built with. RebuildRoomSlots depends on these
		// keys matching those in ItemsByKind below.
		this.banksByChannel.Add( 1, this.TopLeftLayout );
		this.banksByChannel.Add( 2, this.TopRightLayout );
		this.banksByChannel.Add( 3, this.BottomLeftLayout );
		this.banksByChannel.Add( 5, this.BottomRightLayout );
		int i;
		for ( i = 0; i < 6; i++ )
		{
			this.Panels[ i ] = new Actor( );
		}
		int j;
		for ( j = 0; j < this.GridCells.Length; j++ )
		{
			this.GridCells[ j ] = new Actor( );
		}
		// This cache is allocated here, separately from the cellGrid slots set up in the field
		// initialiser.
		this.cellGrid2 = new CacheEntry[ 35937 ];
		this.LoadLocalizedStrings( );
		this.LoadBanners( );
		this.LoadTileTypes( );
		this.LoadUnitTypes( );
		this.LoadTerrainTypes( );
		this.LoadResourceTypes( );
		// Kind 4 is not registered, so RebuildAllRoomSlots visits only kinds 1, 2, 3 and 5.
		this.ItemsByKind.Add( 1, this.blockTypes );
		this.ItemsByKind.Add( 2, this.BlockTextures );
		this.ItemsByKind.Add( 3, this.BlockTypes );
		this.ItemsByKind.Add( 5, this.cornerTypes2 );
		this.RegisterMenuItems( );
		
		this.graphics.PreferredBackBufferWidth = w;
		this.graphics.PreferredBackBufferHeight = h;
		this.graphics.PreferMultiSampling = true;
		// VSync is off and IsFixedTimeStep is false, so Update and Draw run as often as the
		// machine allows rather than at a fixed 60 Hz.
		this.graphics.SynchronizeWithVerticalRetrace = false;
		base.IsFixedTimeStep = false;
		this.ApplyViewport( );
		if ( useFullScreen )
		{
			this.graphics.IsFullScreen = true;
		}
		else
		{
			this.graphics.IsFullScreen = false;
		}
		// Built last, after the window handle exists through base.Window.
		this.sceneController = new KeyboardHook( base.Window.Handle );
	}
	
	public static bool IsDebugMode = true;
	public static bool profilingEnabled = false;
	private static int spawnCount = 0;
	private static int killCount = 0;
	private static int scoreValue = 0;
	private static bool isReloading = false;
	private static Job[] glyphTable = new Job[343];
	public static int CurrentLevel = 2;
	private static int frameDebt = 0;
	private static NoiseTable[] SlabVariants = new NoiseTable[3];
	private static NoiseTable[] treeNoise = new NoiseTable[3];
	private static NoiseTable[] StoneVariants = new NoiseTable[3];
	private static NoiseTable[] StairVariants = new NoiseTable[3];
	
	private int GetTargetFps( )
	{
		return this.targetFps;
	}
	
	private void SetTargetFps( int value )
	{
		this.targetFps = value;
	}
	
	public void Noop( )
	{
	}
	
	/// <summary>
	/// Hands every surface and overlay buffer of one object back to the shared pool. Both arrays
	/// are passed by ref, so the pool can clear each slot as it takes the buffer back.
	/// </summary>
	private void ReleaseMeshBuffers( ObjectState state )
	{
		for ( int i = 0; i < state.Surfaces.Length; i++ )
		{
			GameServices.BufferPool.Release( ref state.Surfaces[ i ] );
		}
		for ( int j = 0; j < state.Overlays.Length; j++ )
		{
			GameServices.BufferPool.Release( ref state.Overlays[ j ] );
		}
	}
	
	/// <summary>
	/// Visits all 32 chunk slots of a column and skips empty ones. Cell data is disposed before the
	/// chunk goes back to Registry.Resolvers, so the resolver never gets a chunk whose cells are
	/// still live.
	/// </summary>
	private void ReleaseSlotResources( ChunkColumn column )
	{
		for ( int i = 0; i < 32; i++ )
		{
			if ( column.Chunks[ i ] != null )
			{
				column.Chunks[ i ].DisposeCells( );
				Registry.Resolvers.Return( ref column.Chunks[ i ] );
			}
		}
	}
	
	/// <summary>
	/// Shutdown path, run after the loop thread leaves its loop. World state is cleared first, then
	/// two vertex buffers are disposed and set to null so a second call skips them. The static
	/// isReloading flag is raised before each worker's MeshReady is signalled, so workers that wake
	/// up see the flag already set. The workers array must be assigned before this runs.
	/// </summary>
	private void ResetGraphicsResources( )
	{
		this.ClearWorldState( );
		if ( this.gridBuffer2 != null )
		{
			this.gridBuffer2.Dispose( );
			this.gridBuffer2 = null;
		}
		if ( this.shellBuffer != null )
		{
			this.shellBuffer.Dispose( );
			this.shellBuffer = null;
		}
		isReloading = true;
		for ( int i = 0; i < this.workers.Length; i++ )
		{
			this.workers[ i ].MeshReady.Set( );
		}
	}
	
	/// <summary>
	/// Holding updateLock, this unregisters every light grid, then releases each column's chunk
	/// slots before RemoveChunk, and only then empties the lists. Clearing the lists first would
	/// lose the columns whose resources still need returning.
	/// </summary>
	private void ClearWorldState( )
	{
		lock ( this.updateLock )
		{
			foreach ( CellGrid grid in this.chunks2 )
			{
				this.UnregisterLight( grid );
			}
			this.chunks2.Clear( );
			foreach ( ChunkColumn column in this.chunks )
			{
				this.ReleaseSlotResources( column );
				this.RemoveChunk( column );
			}
			this.chunks.Clear( );
			this.pendingColumns.Clear( );
			this.activeItems.Clear( );
			for ( int i = 0; i < this.cells2.Length; i++ )
			{
				// Only the Column reference of each context is cleared; the context objects stay
				// in place for reuse.
				this.cells2[ i ].Column = null;
			}
			// The active origin is parked at (9000, 9000, 9000) instead of keeping the last real
			// origin.
			this.ActiveOrigin = new ChunkCoord( 9000, 9000, 9000 );
		}
	}
	
	/// <summary>
	/// Empties the item stacks of all four room sections in the same key order used elsewhere.
	/// </summary>
	private void ClearRoomData( )
	{
		this.ClearRoomSlots( this.TopLeftLayout );
		this.ClearRoomSlots( this.TopRightLayout );
		this.ClearRoomSlots( this.BottomLeftLayout );
		this.ClearRoomSlots( this.BottomRightLayout );
	}
	
	/// <summary>
	/// Sets Stack to null in every face and cell slot. The slot objects remain, so FindFreeSlot can
	/// fill them again.
	/// </summary>
	private void ClearRoomSlots( ChunkSection section )
	{
		for ( int i = 0; i < section.Faces.Length; i++ )
		{
			section.Faces[ i ].Stack = null;
		}
		for ( int j = 0; j < section.Cells.Length; j++ )
		{
			section.Cells[ j ].Stack = null;
		}
	}
	
	/// <summary>
	/// For each item index from 1 up (index 0 is skipped), if the item exists and IsCellReady
	/// allows it, puts a single-count stack of that kind into a free slot. An index whose slot from
	/// BuildSlotArray already holds a stack with count above 0 is left alone, so running this twice
	/// does not duplicate items. The cast to byte fits because the registered tables have 256
	/// entries.
	/// </summary>
	private void RebuildRoomSlots( int kind )
	{
		ChunkSection section = this.banksByChannel[ kind ];
		ItemDefinition[] items = this.ItemsByKind[ kind ];
		GridCell3[] slots = this.BuildSlotArray( section, items.Length );
		for ( int i = 0; i < items.Length; i++ )
		{
			if ( i != 0 )
			{
				ItemDefinition item = items[ i ];
				if ( item != null && this.IsCellReady( kind, i ) )
				{
					bool add = true;
					if ( slots[ i ] != null && slots[ i ].Stack != null && slots[ i ].Stack.Count > 0 )
					{
						add = false;
					}
					if ( add )
					{
						GridCell3 cell = this.FindFreeSlot( section );
						cell.Stack = new Occupancy( );
						cell.Stack.Kind = ( byte )i;
						cell.Stack.Count = 1;
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Rebuilds both save menus from the save folder under ApplicationData, newest creation time
	/// first. Each matching file becomes a code 101 entry in levelPanel and a code 100 entry in
	/// frontPanel. frontPanel also starts with one extra entry for the next unused number.
	/// </summary>
	private void LoadSaveSlots( )
	{
		this.levelPanel.Entries.Clear( );
		this.frontPanel.Entries.Clear( );
		LinkedList< Entry > entries = new LinkedList< Entry >( );
		int nextNumber = 1;
		string folder = Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData );
		folder += StringTable.Decode( 328279390 );
		DirectoryInfo directory = new DirectoryInfo( folder );
		FileSystemInfo[] infos = directory.GetFileSystemInfos( );
		// The sort delegate is created on first use and kept in a static field.
		if ( sortByCreated == null )
		{
			sortByCreated = GetItemCreationTime;
		}
		IOrderedEnumerable< FileSystemInfo > ordered = infos.OrderByDescending( sortByCreated );
		foreach ( FileSystemInfo info in ordered )
		{
			if ( info.Name.EndsWith( StringTable.Decode( 328271655 ) ) )
			{
				string name = info.Name;
				// Drops the last 11 characters, then reads the number from index 8 onward.
				// Convert.ToInt32 throws FormatException if that part is not digits.
				name = name.Substring( 0, name.Length - 11 );
				int number = Convert.ToInt32( name.Substring( 8 ) );
				// Tracks the highest number seen plus one. With saves numbered 3 and 7, nextNumber
				// ends at 8. With no saves it stays 1.
				if ( number >= nextNumber )
				{
					nextNumber = number + 1;
				}
				using ( FileStream stream = new FileStream( info.FullName, FileMode.Open ) )
				{
					string title = this.ReadSaveName( stream );
					// TrimEnd with an empty array removes trailing whitespace from the title.
					title = title.TrimEnd( new char[0] );
					this.levelPanel.Entries.Add( new Entry( 101, title, info.FullName, name ) );
					entries.AddLast( new Entry( 100, title, info.FullName, name ) );
				}
			}
		}
		string fileName = StringTable.Decode( 328271665 ) + nextNumber.ToString( ) + StringTable.Decode( 328271655 );
		this.frontPanel.Entries.Add( new Entry( 100, StringTable.Decode( 328271552 ) + nextNumber.ToString( ), StringTable.Decode( 328271575 ), folder + StringTable.Decode( 328271595 ) + fileName, fileName ) );
		// The existing saves are appended after the new-slot entry, so the new slot always appears
		// first in frontPanel.
		foreach ( Entry entry in entries )
		{
			this.frontPanel.Entries.Add( entry );
		}
	}
	
	/// <summary>
	/// Opens the file in FileMode.Open, which throws if it does not exist. LoadGame reads from the
	/// stream, and the stream is closed when it returns.
	/// </summary>
	private void LoadFileData( string path )
	{
		using ( FileStream stream = new FileStream( path, FileMode.Open ) )
		{
			this.LoadGame( stream );
		}
	}
	
	/// <summary>
	/// Returns true only when every corner point around the eye lies in a loaded chunk. World
	/// coordinates become chunk coordinates with floor division by 32, so X=-5.5 maps to chunk -1,
	/// not 0.
	/// </summary>
	private bool CanPlaceViewPoints( )
	{
		DoubleVector3 eye = this.cameraPosition + DoubleVector3.Down * ( double )this.eyeOffset;
		this.BuildCornerPoints( eye, this.boundsCorners );
		for ( int i = 0; i < this.boundsCorners.Length; i++ )
		{
			ChunkCoord coord;
			coord.X = ( int )Math.Floor( this.boundsCorners[ i ].X / 32d );
			coord.Y = ( int )Math.Floor( this.boundsCorners[ i ].Y / 32d );
			coord.Z = ( int )Math.Floor( this.boundsCorners[ i ].Z / 32d );
			ChunkColumn column = this.GetChunkAt( coord );
			if ( column == null )
			{
				return false;
			}
		}
		return true;
	}
	
	/// <summary>
	/// Returns false as soon as a loaded chunk has a non-air block at any corner point. Corners in
	/// unloaded chunks are skipped, so call CanPlaceViewPoints first to make sure every corner was
	/// actually tested.
	/// </summary>
	private bool TryPlaceViewPoints( )
	{
		DoubleVector3 eye = this.cameraPosition + DoubleVector3.Down * ( double )this.eyeOffset;
		this.BuildCornerPoints( eye, this.boundsCorners );
		for ( int i = 0; i < this.boundsCorners.Length; i++ )
		{
			ChunkCoord coord;
			coord.X = ( int )Math.Floor( this.boundsCorners[ i ].X / 32d );
			coord.Y = ( int )Math.Floor( this.boundsCorners[ i ].Y / 32d );
			coord.Z = ( int )Math.Floor( this.boundsCorners[ i ].Z / 32d );
			ChunkColumn column = this.GetChunkAt( coord );
			if ( column != null )
			{
				SByteVector local;
				// Local offset inside the chunk, from 0 to 31. For X=-5.5 in chunk -1 this gives
				// -5.5+32=26.5, which truncates to 26.
				local.X = ( sbyte )( this.boundsCorners[ i ].X - coord.X * 32 );
				local.Y = ( sbyte )( this.boundsCorners[ i ].Y - coord.Y * 32 );
				local.Z = ( sbyte )( this.boundsCorners[ i ].Z - coord.Z * 32 );
				if ( !column.IsBlockAir( local ) )
				{
					return false;
				}
			}
		}
		return true;
	}
	
	/// <summary>
	/// Loops until all corners are loaded and empty, calling UpdateWorld on every pass so missing
	/// chunks can load. Each blocked attempt raises the camera by 32, one chunk height. The loop
	/// has no iteration limit and returns only once both checks pass.
	/// </summary>
	private void SettleViewPoint( )
	{
		bool settled = false;
		while ( !settled )
		{
			if ( this.CanPlaceViewPoints( ) )
			{
				if ( this.TryPlaceViewPoints( ) )
				{
					settled = true;
				}
				else
				{
					this.cameraPosition += DoubleVector3.Up * 32d;
				}
			}
			this.UpdateWorld( );
		}
	}
	
	private void ClearRoomCaches( )
	{
		for ( int i = 0; i < this.GridCells.Length; i++ )
		{
			this.GridCells[ i ].Tool = null;
		}
		for ( int j = 0; j < this.Panels.Length; j++ )
		{
			this.Panels[ j ].Tool = null;
		}
	}
	
	/// <summary>
	/// Full teardown, done in this order: network session, chunk world, room stacks, then tool
	/// references on actors.
	/// </summary>
	private void ResetWorldAndRooms( )
	{
		this.DisposeSessionObjects( );
		this.ClearWorldState( );
		this.ClearRoomData( );
		this.ClearRoomCaches( );
	}
	
	/// <summary>
	/// Runs once while FillRatioC is below 1. It resets everything, loads mapName, rebuilds slots
	/// according to mode, optionally starts networking, and settles the camera. It then runs 256
	/// warm-up updates, moving FillRatioC from 0 to 255/256, and finally sets it to 1.
	/// </summary>
	private void RunLoadStep( )
	{
		if ( this.FillRatioC < 1f )
		{
			this.ResetWorldAndRooms( );
			this.LoadFileData( this.mapName );
			if ( this.mode == 1 )
			{
				this.RebuildSlots( );
				this.RebuildAllRoomSlots( );
			}
			else
			{
				this.AddNamedSlots( );
			}
			if ( this.IsActive )
			{
				this.StartNetworkSession( );
			}
			// Reset here before AssignBlockTypes and the camera settle.
			TileTable.HalfUnit = 0.5f;
			this.AssignBlockTypes( );
			this.SettleViewPoint( );
			for ( int i = 0; i < 256; i++ )
			{
				this.UpdateWorld( );
				this.FillRatioC = i / 256f;
			}
			this.FillRatioC = 1f;
		}
	}
	
	private void RebuildAllRoomSlots( )
	{
		this.RebuildRoomSlots( 1 );
		this.RebuildRoomSlots( 2 );
		this.RebuildRoomSlots( 3 );
		this.RebuildRoomSlots( 5 );
	}
	
	/// <summary>
	/// Reset path for mode 1: rebuilds the slots and all four room sections, restores the default
	/// camera, settles it, then runs 256 warm-up updates while FillRatioB climbs.
	/// </summary>
	private void RunResetStepOne( )
	{
		this.RebuildSlots( );
		this.RebuildAllRoomSlots( );
		TileTable.HalfUnit = 0.5f;
		this.cameraPosition = new DoubleVector3( 430d, 16d, 175d );
		this.SettleViewPoint( );
		for ( int i = 0; i < 256; i++ )
		{
			this.UpdateWorld( );
			this.FillRatioB = i / 256f;
		}
		this.FillRatioB = 1f;
	}
	
	/// <summary>
	/// Reset path for mode 0: same as RunResetStepOne, but calls AddNamedSlots instead of
	/// rebuilding the room sections.
	/// </summary>
	private void RunResetStepTwo( )
	{
		this.AddNamedSlots( );
		TileTable.HalfUnit = 0.5f;
		this.cameraPosition = new DoubleVector3( 430d, 16d, 175d );
		this.SettleViewPoint( );
		for ( int i = 0; i < 256; i++ )
		{
			this.UpdateWorld( );
			this.FillRatioB = i / 256f;
		}
		this.FillRatioB = 1f;
	}
	
	/// <summary>
	/// Shuts down the listener side and disconnects the client side. Setting both to null makes a
	/// repeated call do nothing.
	/// </summary>
	private void DisposeSessionObjects( )
	{
		if ( this.clientTable != null )
		{
			this.clientTable.Shutdown( );
			this.clientTable = null;
		}
		if ( this.CurrentSettings != null )
		{
			this.CurrentSettings.Disconnect( );
			this.CurrentSettings = null;
		}
	}
	
	/// <summary>
	/// Sets SkipIndex to 0 and, if networking is on, restarts clock and FrameTicks. It then hosts
	/// on port 3232 or connects to it, depending on IsClosing. Any exception is caught:
	/// lastErrorText is set, the exception is logged, and the method returns false.
	/// </summary>
	private bool StartNetworkSession( )
	{
		this.SkipIndex = 0;
		if ( this.IsActive )
		{
			this.clock.Start( );
			this.FrameTicks = 0L;
			if ( this.IsClosing )
			{
				try
				{
					this.clientTable = new TcpServer( );
					// This TcpListener constructor takes only a port number, so it listens on all
					// local addresses.
					this.clientTable.Listener = new TcpListener( 3232 );
					this.clientTable.Listener.Start( );
					this.SetSlotLabel( 0, this.serverAddress );
				}
				catch ( Exception ex )
				{
					this.lastErrorText = StringTable.Decode( 328271587 );
					AppLog.AppendLine( ex.ToString( ) );
					return false;
				}
			}
			else
			{
				try
				{
					TcpClient client = new TcpClient( );
					// Builds the address from dotted-decimal text. Fewer than four parts throws
					// IndexOutOfRangeException, and parts outside 0-255 make Convert.ToByte throw.
					// Both are caught below.
					string[] parts = this.clientAddress.Split( '.' );
					byte[] bytes = new byte[4];
					bytes[ 0 ] = Convert.ToByte( parts[ 0 ] );
					bytes[ 1 ] = Convert.ToByte( parts[ 1 ] );
					bytes[ 2 ] = Convert.ToByte( parts[ 2 ] );
					bytes[ 3 ] = Convert.ToByte( parts[ 3 ] );
					IPAddress address = new IPAddress( bytes );
					client.Connect( address, 3232 );
					this.CurrentSettings = new ClientConnection( client, 0 );
					// After connecting, the client announces its name, then reads the synced
					// phase, then reads the session header. The reads depend on this order.
					this.BroadcastNotice( 0, this.serverAddress );
					this.ReadSyncedPhase( this.CurrentSettings );
					this.ReadSessionHeader( this.CurrentSettings );
				}
				catch ( Exception ex )
				{
					this.lastErrorText = StringTable.Decode( 328271488 );
					AppLog.AppendLine( ex.ToString( ) );
					return false;
				}
			}
		}
		return true;
	}
	
	/// <summary>
	/// Runs once while FillRatioB is below 1. It tears everything down, optionally starts
	/// networking, reassigns block types, resets timeScale to 0 and ElapsedSeconds to 45, then runs
	/// the reset path for the current mode.
	/// </summary>
	private void RunRestartStep( )
	{
		if ( this.FillRatioB < 1f )
		{
			this.ResetWorldAndRooms( );
			if ( this.IsActive )
			{
				this.StartNetworkSession( );
			}
			this.AssignBlockTypes( );
			this.timeScale = 0d;
			this.ElapsedSeconds = 45d;
			switch ( this.mode )
			{
				case 0:
					this.RunResetStepTwo( );
					break;
				case 1:
					this.RunResetStepOne( );
					break;
			}
			this.FillRatioB = 1f;
		}
	}
	
	/// <summary>
	/// Entry point for the world thread. The argument must be a MainGame. It initialises the scene
	/// once, then handles GameState until the state is 4. After that it releases graphics resources
	/// and wakes the workers. An exception is written to AppLog and SharedState and then thrown
	/// again.
	/// </summary>
	private void GameLoopThread( object state )
	{
		try
		{
			MainGame game = ( MainGame )state;
			game.InitializeScene( );
			bool done = false;
			while ( !done )
			{
				lock ( this.stateLock )
				{
					switch ( this.GameState )
					{
						case 3:
							game.RunRestartStep( );
							break;
						case 5:
							game.RunLoadStep( );
							break;
						case 4:
							done = true;
							break;
						case 2:
							if ( this.exportRequested )
							{
								game.SaveProgress( );
								this.exportRequested = false;
							}
							game.UpdateWorld( );
							break;
					}
				}
			}
			this.ResetGraphicsResources( );
		}
		catch ( Exception ex )
		{
			AppLog.AppendLine( StringTable.Decode( 328271528 ) + ex.ToString( ) );
			SharedState.SetLabel( StringTable.Decode( 328271528 ) + ex.ToString( ) );
			throw ex;
		}
	}
	
	/// <summary>
	/// Returns false if any chunk in the checked neighbourhood is missing or has a Generation below
	/// the requested one. X and z run from one below to one above the coordinate; y runs from
	/// coord.Y to coord.Y+1.
	/// </summary>
	public bool CanOccupyArea( ChunkCoord coord, int generation )
	{
		for ( int x = coord.X - 1; x < coord.X + 2; x++ )
		{
			for ( int y = coord.Y; y < coord.Y + 2; y++ )
			{
				for ( int z = coord.Z - 1; z < coord.Z + 2; z++ )
				{
					if ( x != 0 && y != 0 && z != 0 )
					{
						ChunkCoord neighbor;
						neighbor.X = x;
						neighbor.Y = y;
						neighbor.Z = z;
						ChunkColumn column = this.GetChunkAt( neighbor );
						if ( column == null )
						{
							return false;
						}
						if ( column.Generation < generation )
						{
							return false;
						}
					}
				}
			}
		}
		return true;
	}
	
	/// <summary>
	/// Fills slots in x-major, then y, then z order over the 3x3x3 block around coord. Each entry
	/// is the result of GetChunkAt, so a position with no loaded chunk gets null. The array must
	/// have room for every position the loop writes.
	/// </summary>
	public void FillNeighborSlots( ChunkCoord coord, ChunkColumn[] slots )
	{
		int index = 0;
		for ( int x = coord.X - 1; x < coord.X + 2; x++ )
		{
			for ( int y = coord.Y - 1; y < coord.Y + 2; y++ )
			{
				for ( int z = coord.Z - 1; z < coord.Z + 2; z++ )
				{
					if ( x != 0 && y != 0 && z != 0 )
					{
						ChunkCoord neighbor;
						neighbor.X = x;
						neighbor.Y = y;
						neighbor.Z = z;
						slots[ index ] = this.GetChunkAt( neighbor );
						index++;
					}
				}
			}
		}
	}
	
	public void OnSlotReleased( ChunkColumn column )
	{
	}
}
