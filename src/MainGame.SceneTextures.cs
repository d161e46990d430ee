/*
 * Builds the whole scene at startup in one fixed sequence. InitializeScene starts workers and
 * fills the gamma table, then prepares tile data, meshes, render targets and vertex buffers. After
 * that it loads effects, turns image files into textures through the WPF imaging classes, and
 * loads sprites, fonts, sounds and songs before handing over to Initialize2. FillRatioA is raised
 * between the stages and reaches 1.0 only at the very end. ApplyGammaCurve interpolates in the
 * static table that FillGammaTable fills. LookupBlockValue and BuildChunkMesh together turn a tile
 * type and side into flat-lit, textured triangles placed at a base cell.
 */
using System;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

public sealed partial class MainGame : Game
{
    /// <summary>
    /// Runs once per scene setup and does every stage in sequence on the calling thread. Calling it
    /// a second time would subscribe OnMediaStateChanged again and append four more songs to the
    /// playlist, because neither step checks for earlier entries.
    /// </summary>
    private void InitializeScene()
    {
        // The stored counter is compared with LoadTestSize, and the cache files are removed when
        // it is lower. The same constant is written back by SaveCounter only after every stage has
        // finished, so a run that throws part way through leaves the stored value unchanged.
        const int LoadTestSize = 312; if (LoadCounter() < LoadTestSize) ClearAllCacheFiles();
        // FillRatioA is written after each stage as a progress fraction that only rises, running
        // from 0.01 here to 1.0 at the end of the method.
        FillRatioA = 0.01f;
        StartWorkers();
        // This must run before any call to ApplyGammaCurve, since that method reads the
        // stepTimings array this fills.
        FillGammaTable();
        FillRatioA = 0.03f;
        TileTable.InitializeTiles();
        FillRatioA = 0.06f;
        BuildFaceMasks();
        FillRatioA = 0.08f;
        LoadLevelEntries();
        LoadSceneAssets();
        UpdateRotationCache();
        FillRatioA = 0.09f;
        // Every slot of TileTable.Meshes gets a new empty CellList, so later code finds no null
        // entries and no lists left over from an earlier load.
        for (int index = 0; index < TileTable.Meshes.Length; index++) TileTable.Meshes[index] = new CellList();
        FillRatioA = 0.1f;
        BuildRingMeshes();
        FillRatioA = 0.15f;
        // Both render targets are 1024 by 1024 with a 24-bit depth buffer and no mipmaps. This one
        // stores packed colour, while finalTarget below stores a single 32-bit float channel per
        // pixel.
        sceneTarget = new RenderTarget2D(GraphicsDevice, 1024, 1024, false, SurfaceFormat.Color, DepthFormat.Depth24);
        FillRatioA = 0.17f;
        finalTarget = new RenderTarget2D(GraphicsDevice, 1024, 1024, false, SurfaceFormat.Single, DepthFormat.Depth24);
        FillRatioA = 0.19f;
        // The buffer has room for TileCount * TileCount * 6 vertices, but only the first six are
        // written here.
        gridBuffer2 = new VertexBuffer(graphics.GraphicsDevice, TileTable.ColorVertexLayout, 
            TileCount * TileCount * 6, BufferUsage.WriteOnly);
        // The six vertices form two triangles on the Y = 0 plane, (0,0,0)-(0,0,32)-(32,0,32) and
        // (0,0,0)-(32,0,32)-(32,0,0). Together they cover a 32 by 32 square whose corner sits at
        // the origin.
        particleChunks = new CellData[6];
        particleChunks[0] = new CellData(0, 0, 0);
        particleChunks[1] = new CellData(0, 0, 32);
        particleChunks[2] = new CellData(32, 0, 32);
        particleChunks[3] = new CellData(0, 0, 0);
        particleChunks[4] = new CellData(32, 0, 32);
        particleChunks[5] = new CellData(32, 0, 0);
        // This writes particleChunks[0..5] at byte offset 0 of gridBuffer2.
        gridBuffer2.SetData(0, particleChunks, 0, 6, 0);
        // Like gridBuffer2, this buffer is sized for TileCount * TileCount * 6 vertices and
        // receives only six.
        particleBuffer = new VertexBuffer(graphics.GraphicsDevice, TileTable.PositionVertexLayout, 
            TileCount * TileCount * 6, BufferUsage.WriteOnly);
        // The two triangles span X and Z from -512 to 512 at Y = 0, making a 1024-unit square
        // centred on the origin and split along its (-512,512)-(512,-512) diagonal.
        lightChunks = new FloatTriple[6];
        lightChunks[0] = new FloatTriple(-512.0f, 0, 512.0f);
        lightChunks[1] = new FloatTriple(-512.0f, 0, -512.0f);
        lightChunks[2] = new FloatTriple(512.0f, 0, -512.0f);
        lightChunks[3] = new FloatTriple(-512.0f, 0, 512.0f);
        lightChunks[4] = new FloatTriple(512.0f, 0, -512.0f);
        lightChunks[5] = new FloatTriple(512.0f, 0, 512.0f);
        particleBuffer.SetData(0, lightChunks, 0, 6, 0);
        // These builders and the mesh loaders below run before any effect or texture is loaded, so
        // none of them can use the effects or textures assigned later in this method.
        CreateGridBuffer();
        CreateQuadBuffer();
        CreatePanelBuffer();
        CreateBadgeBuffer();
        CreateAxisBuffer();
        CreateShellBuffer();
        CreateBodyBuffer();
        CreateCapBuffer();
        CreateTipBuffer();
        CreateKnobBuffer();
        BuildModelInstances();
        BuildTerrainBuffer();
        LoadMeshGroups();
        // Asset names come from StringTable by numeric key. Any failed load leaves this block
        // through the catch and ends InitializeScene before FillRatioA reaches 0.20.
        try
        {
            BaseEffect = Content.Load<Effect>(StringTable.Get(328272236));
            HighlightEffect = Content.Load<Effect>(StringTable.Get(328272226));
            meshEffect = Content.Load<Effect>(StringTable.Get(328272141));
            dustEffect = Content.Load<Effect>(StringTable.Get(328272156));
            Shader = Content.Load<Effect>(StringTable.Get(328272145));
            grainEffect = Content.Load<Effect>(StringTable.Get(328272162));
            vignetteEffect = Content.Load<Effect>(StringTable.Get(328272176));
            blockEffect = Content.Load<Effect>(StringTable.Get(328272095));
            blockEffectAlt = Content.Load<Effect>(StringTable.Get(328272103));
            fogEffect = Content.Load<Effect>(StringTable.Get(328272001));
            skyEffect = Content.Load<Effect>(StringTable.Get(328272032));
            cloudEffect = Content.Load<Effect>(StringTable.Get(328271941));
            particleEffect = Content.Load<Effect>(StringTable.Get(328271972));
            tintEffect = Content.Load<Effect>(StringTable.Get(328271881));
            distortEffect = Content.Load<Effect>(StringTable.Get(328271911));
            bloomEffect = Content.Load<Effect>(StringTable.Get(328275904));
            fadeEffect = Content.Load<Effect>(StringTable.Get(328275965));
            additiveEffect = Content.Load<Effect>(StringTable.Get(328275843));
            lightEffect = Content.Load<Effect>(StringTable.Get(328273803));
            overlayEffect = Content.Load<Effect>(StringTable.Get(328275857));
            ObjectEffect = Content.Load<Effect>(StringTable.Get(328275897));
            TerrainEffect = Content.Load<Effect>(StringTable.Get(328275777));
            sceneEffect = Content.Load<Effect>(StringTable.Get(328275794));
            WaterEffect = Content.Load<Effect>(StringTable.Get(328275832));
            PropEffect = Content.Load<Effect>(StringTable.Get(328275723));
            ShadowEffect = Content.Load<Effect>(StringTable.Get(328275739));
            OverlayEffect = Content.Load<Effect>(StringTable.Get(328275746));
            FogEffect = Content.Load<Effect>(StringTable.Get(328275657));
            SkyDomeEffect = Content.Load<Effect>(StringTable.Get(328275693));
            detailEffect = Content.Load<Effect>(StringTable.Get(328275598));
            OverlayEffect2 = Content.Load<Effect>(StringTable.Get(328275587));
        }
        catch (Exception e) { throw e;}

        // Each of the image blocks that follow repeats one pattern. A relative URI is resolved
        // through a WPF BitmapImage, wrapped in a WriteableBitmap, copied into an int array,
        // passed through FlipRows and then handed to a texture builder.
        FillRatioA = 0.20f;
        Uri LoadUriFirst = new Uri(StringTable.Get(328275601), UriKind.Relative);
        System.Windows.Media.Imaging.BitmapImage LoadBitmapFirst = new System.Windows.Media.Imaging.BitmapImage(LoadUriFirst);
        System.Windows.Media.Imaging.WriteableBitmap ConvertedLoadBitmapFirst =
            new System.Windows.Media.Imaging.WriteableBitmap(LoadBitmapFirst);
        // The buffer holds PixelWidth * PixelWidth entries, so the image is treated as square. The
        // stride of PixelWidth * 4 bytes copies 32 bits per pixel into each int.
        int[] DirtBaseIntArray = new int[ConvertedLoadBitmapFirst.PixelWidth * ConvertedLoadBitmapFirst.PixelWidth];
        ConvertedLoadBitmapFirst.CopyPixels(DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth * 4, 0);
        FlipRows(DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth);
        FillRatioA = 0.25f;
        // This is one of six calls to CreateMipmapTexture in this method that pass false, false as
        // the last two arguments. The glow, light and grass textures further down pass true as the
        // last argument instead.
        tileTexture = CreateMipmapTexture(StringTable.Get(328272346), DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth, false, false);
      
        LoadUriFirst = new Uri(StringTable.Get(328275618), UriKind.Relative);
        LoadBitmapFirst = new System.Windows.Media.Imaging.BitmapImage(LoadUriFirst);
        ConvertedLoadBitmapFirst = new System.Windows.Media.Imaging.WriteableBitmap(LoadBitmapFirst);
        DirtBaseIntArray = new int[ConvertedLoadBitmapFirst.PixelWidth * ConvertedLoadBitmapFirst.PixelWidth];
        ConvertedLoadBitmapFirst.CopyPixels(DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth * 4, 0);
        FlipRows(DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth);
        // FillRatioA is set to 0.25 a second time here, so the progress value stays level across
        // the grid texture load.
        FillRatioA = 0.25f;
        gridTexture = CreateMipmapTexture(StringTable.Get(328272279), DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth, false, false);

        FillRatioA = 0.30f;
        LoadUriFirst = new Uri(StringTable.Get(328275532), UriKind.Relative);
        LoadBitmapFirst = new System.Windows.Media.Imaging.BitmapImage(LoadUriFirst);
        ConvertedLoadBitmapFirst = new System.Windows.Media.Imaging.WriteableBitmap(LoadBitmapFirst);
        DirtBaseIntArray = new int[ConvertedLoadBitmapFirst.PixelWidth * ConvertedLoadBitmapFirst.PixelWidth];
        ConvertedLoadBitmapFirst.CopyPixels(DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth * 4, 0);
        FlipRows(DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth);
        // Only the sky image goes through this byte swap, because it is written straight into a
        // TextureCube rather than through CreateMipmapTexture.
        for (int i = 0; i < DirtBaseIntArray.Length; i++)
        {
            int p = DirtBaseIntArray[i];
            // Bits 8-15 and 24-31 are kept, and the bytes at bits 0-7 and 16-23 trade places. For
            // example, 0x11223344 becomes 0x11443322. The arithmetic shift in p >> 16 cannot leak
            // sign bits, because the result is masked with 0xFF.
            DirtBaseIntArray[i] = (p & unchecked((int)0xFF00FF00)) | ((p >> 16) & 0xFF) | ((p & 0xFF) << 16);
        }
        // The cube is 512 on a side with no mipmaps, while the pixel array is sized from the
        // loaded image width.
        skyboxTexture = new TextureCube(GraphicsDevice, 512, false, SurfaceFormat.Color);
        // The same array is written to all six faces, so every face of the cube shows an identical
        // image.
        skyboxTexture.SetData(CubeMapFace.NegativeX, DirtBaseIntArray);
        skyboxTexture.SetData(CubeMapFace.NegativeY, DirtBaseIntArray);
        skyboxTexture.SetData(CubeMapFace.NegativeZ, DirtBaseIntArray);
        skyboxTexture.SetData(CubeMapFace.PositiveX, DirtBaseIntArray);
        skyboxTexture.SetData(CubeMapFace.PositiveY, DirtBaseIntArray);
        skyboxTexture.SetData(CubeMapFace.PositiveZ, DirtBaseIntArray);

        LoadUriFirst = new Uri(StringTable.Get(328275540), UriKind.Relative);
        LoadBitmapFirst = new System.Windows.Media.Imaging.BitmapImage(LoadUriFirst);
        ConvertedLoadBitmapFirst = new System.Windows.Media.Imaging.WriteableBitmap(LoadBitmapFirst);
        DirtBaseIntArray = new int[ConvertedLoadBitmapFirst.PixelWidth * ConvertedLoadBitmapFirst.PixelWidth];
        ConvertedLoadBitmapFirst.CopyPixels(DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth * 4, 0);
        FlipRows(DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth);
        FillRatioA = 0.35f;
        cloudTexture = CreateMipmapTexture(StringTable.Get(328272365), DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth, false, false);
        FillRatioA = 0.36f;

        LoadUriFirst = new Uri(StringTable.Get(328275559), UriKind.Relative);
        LoadBitmapFirst = new System.Windows.Media.Imaging.BitmapImage(LoadUriFirst);
        ConvertedLoadBitmapFirst = new System.Windows.Media.Imaging.WriteableBitmap(LoadBitmapFirst);
        DirtBaseIntArray = new int[ConvertedLoadBitmapFirst.PixelWidth * ConvertedLoadBitmapFirst.PixelWidth];
        ConvertedLoadBitmapFirst.CopyPixels(DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth * 4, 0);
        FlipRows(DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth);
        FillRatioA = 0.37f;
        roofTexture = CreateMipmapTexture(StringTable.Get(328272359), DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth, false, false);
        FillRatioA = 0.38f;

        LoadUriFirst = new Uri(StringTable.Get(328275468), UriKind.Relative);
        LoadBitmapFirst = new System.Windows.Media.Imaging.BitmapImage(LoadUriFirst);
        ConvertedLoadBitmapFirst = new System.Windows.Media.Imaging.WriteableBitmap(LoadBitmapFirst);
        DirtBaseIntArray = new int[ConvertedLoadBitmapFirst.PixelWidth * ConvertedLoadBitmapFirst.PixelWidth];
        ConvertedLoadBitmapFirst.CopyPixels(DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth * 4, 0);
        FlipRows(DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth);
        FillRatioA = 0.39f;
        doorTexture = CreateMipmapTexture(StringTable.Get(328275481), DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth, false, false);
        FillRatioA = 0.40f;

        LoadUriFirst = new Uri(StringTable.Get(328275498), UriKind.Relative);
        LoadBitmapFirst = new System.Windows.Media.Imaging.BitmapImage(LoadUriFirst);
        ConvertedLoadBitmapFirst = new System.Windows.Media.Imaging.WriteableBitmap(LoadBitmapFirst);
        DirtBaseIntArray = new int[ConvertedLoadBitmapFirst.PixelWidth * ConvertedLoadBitmapFirst.PixelWidth];
        ConvertedLoadBitmapFirst.CopyPixels(DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth * 4, 0);
        FlipRows(DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth);
        FillRatioA = 0.41f;
        OverlayTexture = CreateMipmapTexture(StringTable.Get(328272325), DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth, false, false);
        FillRatioA = 0.42f;

        LoadUriFirst = new Uri(StringTable.Get(328275515), UriKind.Relative);
        LoadBitmapFirst = new System.Windows.Media.Imaging.BitmapImage(LoadUriFirst);
        ConvertedLoadBitmapFirst = new System.Windows.Media.Imaging.WriteableBitmap(LoadBitmapFirst);
        DirtBaseIntArray = new int[ConvertedLoadBitmapFirst.PixelWidth * ConvertedLoadBitmapFirst.PixelWidth];
        ConvertedLoadBitmapFirst.CopyPixels(DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth * 4, 0);
        FlipRows(DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth);
        FillRatioA = 0.43f;
        // Glow, light and grass are the three image textures built with true as the final
        // argument.
        glowTexture = CreateMipmapTexture(StringTable.Get(328272368), DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth, false, true);
        FillRatioA = 0.44f;

        LoadUriFirst = new Uri(StringTable.Get(328275396), UriKind.Relative);
        LoadBitmapFirst = new System.Windows.Media.Imaging.BitmapImage(LoadUriFirst);
        ConvertedLoadBitmapFirst = new System.Windows.Media.Imaging.WriteableBitmap(LoadBitmapFirst);
        DirtBaseIntArray = new int[ConvertedLoadBitmapFirst.PixelWidth * ConvertedLoadBitmapFirst.PixelWidth];
        ConvertedLoadBitmapFirst.CopyPixels(DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth * 4, 0);
        FlipRows(DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth);
        FillRatioA = 0.45f;
        lightTexture = CreateMipmapTexture(StringTable.Get(328272293), DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth, false, true);
        FillRatioA = 0.46f;

        LoadUriFirst = new Uri(StringTable.Get(328275408), UriKind.Relative);
        LoadBitmapFirst = new System.Windows.Media.Imaging.BitmapImage(LoadUriFirst);
        ConvertedLoadBitmapFirst = new System.Windows.Media.Imaging.WriteableBitmap(LoadBitmapFirst);
        DirtBaseIntArray = new int[ConvertedLoadBitmapFirst.PixelWidth * ConvertedLoadBitmapFirst.PixelWidth];
        ConvertedLoadBitmapFirst.CopyPixels(DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth * 4, 0);
        FlipRows(DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth);
        FillRatioA = 0.47f;
        grassTexture = CreateMipmapTexture(StringTable.Get(328272261), DirtBaseIntArray, ConvertedLoadBitmapFirst.PixelWidth, false, true);
        
        FillRatioA = 0.50f;
        // Unlike the textures above, lavaTexture is produced by CreateNormalMap without loading an
        // image file here.
        lavaTexture = CreateNormalMap();
        FillRatioA = 0.60f;
        // From this point on, assets come only through the content pipeline rather than through
        // WPF image decoding.
        SpriteSheet = Content.Load<Texture2D>(StringTable.Get(328272668));
        barTexture = Content.Load<Texture2D>(StringTable.Get(328275454));
        titleFont = Content.Load<SpriteFont>(StringTable.Get(328275339));
        font = Content.Load<SpriteFont>(StringTable.Get(328275359));
        FillRatioA = 0.70f;
        LoadNoiseTextures();
        FillRatioA = 0.80f;
        // Only slots 2 to 5 of sfxTable are filled here, and they are assigned out of index order.
        // Slots 0 and 1 are not set by this method.
        sfxTable[5] = Content.Load<SoundEffect>(StringTable.Get(328275374));
        sfxTable[2] = Content.Load<SoundEffect>(StringTable.Get(328275390));
        sfxTable[3] = Content.Load<SoundEffect>(StringTable.Get(328275277));
        sfxTable[4] = Content.Load<SoundEffect>(StringTable.Get(328275293));
        clickSound = Content.Load<SoundEffect>(StringTable.Get(328275310));
        hitSound = Content.Load<SoundEffect>(StringTable.Get(328275298));
        jumpSound = Content.Load<SoundEffect>(StringTable.Get(328275314));
        footstepSound = Content.Load<SoundEffect>(StringTable.Get(328275200));
        pickupSound = Content.Load<SoundEffect>(StringTable.Get(328275227));
        explosionSound = Content.Load<SoundEffect>(StringTable.Get(328275246));
        doorSound = Content.Load<SoundEffect>(StringTable.Get(328275233));
        landSound = Content.Load<SoundEffect>(StringTable.Get(328275149));
        alertSound = Content.Load<SoundEffect>(StringTable.Get(328275158));
        chimeSound = Content.Load<SoundEffect>(StringTable.Get(328275172));
        ambientSound = Content.Load<SoundEffect>(StringTable.Get(328275189));
        windSound = Content.Load<SoundEffect>(StringTable.Get(328275100));
        engineSound = Content.Load<SoundEffect>(StringTable.Get(328275116));
        titleSong = Content.Load<Song>(StringTable.Get(328275131));
        battleSong = Content.Load<Song>(StringTable.Get(328275023));
        calmSong = Content.Load<Song>(StringTable.Get(328275011));

        // The playlist gets four entries in the order title, calm, battle, calm, so calmSong
        // appears twice.
        playlist.Add(titleSong); playlist.Add(calmSong);
        playlist.Add(battleSong); playlist.Add(calmSong);
        // The handler keeps mediaState in step with MediaPlayer.State on every state change, so
        // other code can read a stored copy instead of querying the player.
        MediaPlayer.MediaStateChanged += this.OnMediaStateChanged;
        FillRatioA = 0.9f;
        // Initialize2 runs after every asset above is loaded and before the counter is saved, so
        // anything it does can rely on those fields being set.
        Initialize2();
        SaveCounter(LoadTestSize);
        FillRatioA = 1.0f;
    }
    private void OnMediaStateChanged(object sender, System.EventArgs e)
    {
        mediaState = MediaPlayer.State;
    }

    /// <summary>
    /// Maps an input in 0..1 through stepTimings by linear interpolation between neighbouring
    /// entries. FillGammaTable must already have run, because this method reads that array
    /// directly.
    /// </summary>
    private static float ApplyGammaCurve(float x)
    {
        // Clamping keeps baseIndex within 0..255, so the baseIndex + 1 lookup below never goes
        // past entry 256.
        if (x > 1.0f) x = 1.0f;
        if (x < 0.0f) x = 0.0f;
        // The input is scaled to the 0..255 range. For x = 0.5, index_dub is 127.5, giving
        // baseIndex 127 and remainder 0.5.
        float index_dub = x * 255.0f;
        int baseIndex = (int)index_dub;
        float remainder = index_dub - baseIndex;
        // For x = 0.5 this is 0.4941416 + 0.5 * (0.5038565 - 0.4941416), which is about 0.4990.
        // For x = 1 the index is 255 with remainder 0, so the result is stepTimings[255], which
        // equals 1.
        return stepTimings[baseIndex] + remainder * (stepTimings[baseIndex + 1] - stepTimings[baseIndex]);
    }

    /// <summary>
    /// Fills the static table that ApplyGammaCurve reads. The values rise monotonically from about
    /// 0.0000039 at entry 0 to exactly 1.0 from entry 253 onward.
    /// </summary>
    private void FillGammaTable()
    {
        // The table has 257 entries rather than 256, so interpolation at baseIndex 255 still has a
        // next entry to read.
        stepTimings = new float[257];
        stepTimings[0] = 0.00000387f;
        stepTimings[1] = 0.00000572f;
        stepTimings[2] = 0.00000775f;
        stepTimings[3] = 0.00000924f;
        stepTimings[4] = 0.00000978f;
        stepTimings[5] = 0.00001144f;
        stepTimings[6] = 0.00001580f;
        stepTimings[7] = 0.00002295f;
        stepTimings[8] = 0.00003320f;
        stepTimings[9] = 0.00003976f;
        stepTimings[10] = 0.00005174f;
        stepTimings[11] = 0.00006461f;
        stepTimings[12] = 0.00008011f;
        stepTimings[13] = 0.00009745f;
        stepTimings[14] = 0.00011867f;
        stepTimings[15] = 0.00014973f;
        stepTimings[16] = 0.00017935f;
        stepTimings[17] = 0.00022048f;
        stepTimings[18] = 0.00025576f;
        stepTimings[19] = 0.00030315f;
        stepTimings[20] = 0.00035757f;
        stepTimings[21] = 0.00041449f;
        stepTimings[22] = 0.00049758f;
        stepTimings[23] = 0.00057995f;
        stepTimings[24] = 0.00067282f;
        stepTimings[25] = 0.00077015f;
        stepTimings[26] = 0.00090760f;
        stepTimings[27] = 0.00108075f;
        stepTimings[28] = 0.00126028f;
        stepTimings[29] = 0.00144559f;
        stepTimings[30] = 0.00166345f;
        stepTimings[31] = 0.00190651f;
        stepTimings[32] = 0.00217271f;
        stepTimings[33] = 0.00250644f;
        stepTimings[34] = 0.00285214f;
        stepTimings[35] = 0.00322801f;
        stepTimings[36] = 0.00366092f;
        stepTimings[37] = 0.00409377f;
        stepTimings[38] = 0.00459629f;
        stepTimings[39] = 0.00515282f;
        stepTimings[40] = 0.00574666f;
        stepTimings[41] = 0.00641495f;
        stepTimings[42] = 0.00713980f;
        stepTimings[43] = 0.00790989f;
        stepTimings[44] = 0.00875408f;
        stepTimings[45] = 0.00967586f;
        stepTimings[46] = 0.01067609f;
        stepTimings[47] = 0.01173890f;
        stepTimings[48] = 0.01285958f;
        stepTimings[49] = 0.01405901f;
        stepTimings[50] = 0.01535064f;
        stepTimings[51] = 0.01674873f;
        stepTimings[52] = 0.01818186f;
        stepTimings[53] = 0.01973110f;
        stepTimings[54] = 0.02141744f;
        stepTimings[55] = 0.02317685f;
        stepTimings[56] = 0.02509910f;
        stepTimings[57] = 0.02711660f;
        stepTimings[58] = 0.02919835f;
        stepTimings[59] = 0.03145206f;
        stepTimings[60] = 0.03378731f;
        stepTimings[61] = 0.03623992f;
        stepTimings[62] = 0.03876936f;
        stepTimings[63] = 0.04147506f;
        stepTimings[64] = 0.04433823f;
        stepTimings[65] = 0.04733866f;
        stepTimings[66] = 0.05042678f;
        stepTimings[67] = 0.05370510f;
        stepTimings[68] = 0.05712736f;
        stepTimings[69] = 0.06053317f;
        stepTimings[70] = 0.06412113f;
        stepTimings[71] = 0.06784040f;
        stepTimings[72] = 0.07174700f;
        stepTimings[73] = 0.07588404f;
        stepTimings[74] = 0.08015203f;
        stepTimings[75] = 0.08454460f;
        stepTimings[76] = 0.08911633f;
        stepTimings[77] = 0.09384626f;
        stepTimings[78] = 0.09873915f;
        stepTimings[79] = 0.10377600f;
        stepTimings[80] = 0.10894570f;
        stepTimings[81] = 0.11436500f;
        stepTimings[82] = 0.11999110f;
        stepTimings[83] = 0.12563890f;
        stepTimings[84] = 0.13140700f;
        stepTimings[85] = 0.13743180f;
        stepTimings[86] = 0.14372830f;
        stepTimings[87] = 0.15009050f;
        stepTimings[88] = 0.15656290f;
        stepTimings[89] = 0.16320370f;
        stepTimings[90] = 0.16991760f;
        stepTimings[91] = 0.17682700f;
        stepTimings[92] = 0.18379900f;
        stepTimings[93] = 0.19110240f;
        stepTimings[94] = 0.19841440f;
        stepTimings[95] = 0.20591430f;
        stepTimings[96] = 0.21360750f;
        stepTimings[97] = 0.22139030f;
        stepTimings[98] = 0.22930350f;
        stepTimings[99] = 0.23725870f;
        stepTimings[100] = 0.24541640f;
        stepTimings[101] = 0.25355540f;
        stepTimings[102] = 0.26190150f;
        stepTimings[103] = 0.27037940f;
        stepTimings[104] = 0.27893600f;
        stepTimings[105] = 0.28745460f;
        stepTimings[106] = 0.29626910f;
        stepTimings[107] = 0.30508380f;
        stepTimings[108] = 0.31394510f;
        stepTimings[109] = 0.32286100f;
        stepTimings[110] = 0.33199260f;
        stepTimings[111] = 0.34117660f;
        stepTimings[112] = 0.35043700f;
        stepTimings[113] = 0.35965040f;
        stepTimings[114] = 0.36897870f;
        stepTimings[115] = 0.37847400f;
        stepTimings[116] = 0.38788190f;
        stepTimings[117] = 0.39738760f;
        stepTimings[118] = 0.40682200f;
        stepTimings[119] = 0.41659240f;
        stepTimings[120] = 0.42627710f;
        stepTimings[121] = 0.43593500f;
        stepTimings[122] = 0.44554590f;
        stepTimings[123] = 0.45523080f;
        stepTimings[124] = 0.46492260f;
        stepTimings[125] = 0.47468070f;
        stepTimings[126] = 0.48438640f;
        stepTimings[127] = 0.49414160f;
        stepTimings[128] = 0.50385650f;
        stepTimings[129] = 0.51368080f;
        stepTimings[130] = 0.52361550f;
        stepTimings[131] = 0.53342850f;
        stepTimings[132] = 0.54331390f;
        stepTimings[133] = 0.55318240f;
        stepTimings[134] = 0.56305590f;
        stepTimings[135] = 0.57284300f;
        stepTimings[136] = 0.58251910f;
        stepTimings[137] = 0.59229280f;
        stepTimings[138] = 0.60188600f;
        stepTimings[139] = 0.61135200f;
        stepTimings[140] = 0.62085190f;
        stepTimings[141] = 0.63030360f;
        stepTimings[142] = 0.63966930f;
        stepTimings[143] = 0.64906110f;
        stepTimings[144] = 0.65833250f;
        stepTimings[145] = 0.66744850f;
        stepTimings[146] = 0.67649940f;
        stepTimings[147] = 0.68556290f;
        stepTimings[148] = 0.69460850f;
        stepTimings[149] = 0.70349560f;
        stepTimings[150] = 0.71243460f;
        stepTimings[151] = 0.72123430f;
        stepTimings[152] = 0.72997430f;
        stepTimings[153] = 0.73855720f;
        stepTimings[154] = 0.74693380f;
        stepTimings[155] = 0.75542880f;
        stepTimings[156] = 0.76369790f;
        stepTimings[157] = 0.77178340f;
        stepTimings[158] = 0.77967260f;
        stepTimings[159] = 0.78745080f;
        stepTimings[160] = 0.79515620f;
        stepTimings[161] = 0.80271570f;
        stepTimings[162] = 0.81018160f;
        stepTimings[163] = 0.81747110f;
        stepTimings[164] = 0.82470130f;
        stepTimings[165] = 0.83182390f;
        stepTimings[166] = 0.83865650f;
        stepTimings[167] = 0.84535620f;
        stepTimings[168] = 0.85189270f;
        stepTimings[169] = 0.85837670f;
        stepTimings[170] = 0.86472650f;
        stepTimings[171] = 0.87086540f;
        stepTimings[172] = 0.87680860f;
        stepTimings[173] = 0.88275010f;
        stepTimings[174] = 0.88833660f;
        stepTimings[175] = 0.89380500f;
        stepTimings[176] = 0.89915030f;
        stepTimings[177] = 0.90423870f;
        stepTimings[178] = 0.90922250f;
        stepTimings[179] = 0.91409810f;
        stepTimings[180] = 0.91862950f;
        stepTimings[181] = 0.92308120f;
        stepTimings[182] = 0.92734580f;
        stepTimings[183] = 0.93146820f;
        stepTimings[184] = 0.93540720f;
        stepTimings[185] = 0.93917140f;
        stepTimings[186] = 0.94285580f;
        stepTimings[187] = 0.94638970f;
        stepTimings[188] = 0.94972780f;
        stepTimings[189] = 0.95287670f;
        stepTimings[190] = 0.95594330f;
        stepTimings[191] = 0.95892320f;
        stepTimings[192] = 0.96183550f;
        stepTimings[193] = 0.96455240f;
        stepTimings[194] = 0.96713880f;
        stepTimings[195] = 0.96957860f;
        stepTimings[196] = 0.97181500f;
        stepTimings[197] = 0.97391370f;
        stepTimings[198] = 0.97590340f;
        stepTimings[199] = 0.97783440f;
        stepTimings[200] = 0.97964590f;
        stepTimings[201] = 0.98135310f;
        stepTimings[202] = 0.98291190f;
        stepTimings[203] = 0.98438730f;
        stepTimings[204] = 0.98580380f;
        stepTimings[205] = 0.98715390f;
        stepTimings[206] = 0.98839720f;
        stepTimings[207] = 0.98953690f;
        stepTimings[208] = 0.99055900f;
        stepTimings[209] = 0.99147850f;
        stepTimings[210] = 0.99231540f;
        stepTimings[211] = 0.99309500f;
        stepTimings[212] = 0.99380710f;
        stepTimings[213] = 0.99447740f;
        stepTimings[214] = 0.99505980f;
        stepTimings[215] = 0.99562130f;
        stepTimings[216] = 0.99614480f;
        stepTimings[217] = 0.99657080f;
        stepTimings[218] = 0.99695940f;
        stepTimings[219] = 0.99732040f;
        stepTimings[220] = 0.99763580f;
        stepTimings[221] = 0.99792500f;
        stepTimings[222] = 0.99819770f;
        stepTimings[223] = 0.99842800f;
        stepTimings[224] = 0.99864180f;
        stepTimings[225] = 0.99884590f;
        stepTimings[226] = 0.99901840f;
        stepTimings[227] = 0.99914630f;
        stepTimings[228] = 0.99925390f;
        stepTimings[229] = 0.99934970f;
        stepTimings[230] = 0.99944510f;
        stepTimings[231] = 0.99952800f;
        stepTimings[232] = 0.99959800f;
        stepTimings[233] = 0.99966540f;
        stepTimings[234] = 0.99972470f;
        stepTimings[235] = 0.99977610f;
        stepTimings[236] = 0.99982150f;
        stepTimings[237] = 0.99985990f;
        stepTimings[238] = 0.99988440f;
        stepTimings[239] = 0.99991350f;
        stepTimings[240] = 0.99993090f;
        stepTimings[241] = 0.99994530f;
        stepTimings[242] = 0.99995550f;
        stepTimings[243] = 0.99996590f;
        stepTimings[244] = 0.99997540f;
        stepTimings[245] = 0.99997950f;
        stepTimings[246] = 0.99998500f;
        stepTimings[247] = 0.99998940f;
        stepTimings[248] = 0.99999440f;
        stepTimings[249] = 0.99999800f;
        stepTimings[250] = 0.99999900f;
        stepTimings[251] = 0.99999900f;
        stepTimings[252] = 0.99999990f;
        stepTimings[253] = 1.00000000f;
        stepTimings[254] = 1.00000000f;
        stepTimings[255] = 1.00000000f;
        stepTimings[256] = 1.00000000f;
    }
    /// <summary>
    /// Returns the number that BuildChunkMesh passes to MeshCache.GetTriangles. The result is 0
    /// when the tile entry is null, when its FirstByte is neither 1 nor 3, or when the BlockTypes
    /// entry for the side is null.
    /// </summary>
    private int LookupBlockValue(byte TypeID, byte Side)
    {
        int returner = 0;
        // TypeID is a byte, so it reaches entries 0 through 255 of TileTable.Tiles.
        Chunk ReferenceBlock = TileTable.Tiles[TypeID];
        
        if (ReferenceBlock != null)
        {
            switch (ReferenceBlock.FirstByte)
            {
                // For a tile with FirstByte 1, the tile's own Index is returned and Side is
                // ignored.
                case 1:
                    {
                        returner = ReferenceBlock.Index;                           
                        break;
                    }
                // For a tile with FirstByte 3, the result depends on the side. It is the
                // VertexCount of BlockTypes[Side].
                case 3:
                    {
                        ChunkMesh ReferenceFormat =
                            BlockTypes[Side];
                        if (ReferenceFormat != null)
                        {
                            returner = ReferenceFormat.VertexCount;
                        }
                        break;
                    }
            }
        }
        return returner;
    }
    
    /// <summary>
    /// Produces three TintedVertex entries per triangle from MeshCache. It places them at Base plus
    /// the tile's oriented corner offsets in sixteenths of a unit, and gives each triangle one
    /// colour computed from its normal. With no triangles the result is an empty array.
    /// </summary>
    private TintedVertex[] BuildChunkMesh(SByteVector Base, byte TypeID, byte Side)
    {
        // TileTable.Tiles[TypeID] must be non-null here, since its fields are read for every
        // triangle below.
        Chunk ReferenceBlock = TileTable.Tiles[TypeID];
        int TextureID = this.LookupBlockValue(TypeID, Side);
        SingleVector3 up = SingleVector3.Up;
        // The sun direction (-1, 1, 1) is normalised once. Only the sign of the dot product with
        // it is used below.
        SingleVector3 sun = new SingleVector3(-1f, 1f, 1f);
        sun.Normalize();
        IntVector3[] Now = new IntVector3[3];
        CellFace[] Faces = MeshCache.GetTriangles(TextureID);
        
        // The loop writes exactly one vertex per triangle corner, so counter ends at Faces.Length
        // * 3 and every slot is filled.
        TintedVertex[] Return = new TintedVertex[Faces.Length * 3];
        int counter = 0;
        for (int i = 0; i < Faces.Length; i++)
        {
            // The cached normal is turned by the tile's three position rows for lighting. The
            // untransformed Faces[i].Normal is still passed to ComputeFaceTexture alongside it.
            SingleVector3 AbstractedNormal = Faces[i].Normal;
            AbstractedNormal.TransformByIntRows(ReferenceBlock.PositionC, ReferenceBlock.PositionA, ReferenceBlock.PositionB);
            SingleVector3 light = SingleVector3.Zero;
            // Light starts at zero and only gains terms. A face that points neither upward nor
            // toward the sun keeps a black colour.
            float upFacing = AbstractedNormal.Dot(up);
            if (upFacing > 0f)
            {
                light += new SingleVector3(Palette.OutlineWidth, Palette.OutlineSoftness, Palette.OutlineFade);
            }
            float sunFacing = AbstractedNormal.Dot(sun);
            if (sunFacing > 0f)
            {
                // The sun-facing term is added on top of any upward term, with its palette values
                // divided by 0.82.
                light += new SingleVector3(Palette.Level70, Palette.Level60, Palette.Level30) / 0.82f;
            }
            // The XNA float Color constructor clamps each channel to 0..1, so summed light above 1
            // saturates at 255. All three vertices of the triangle share this colour.
            Color KindaNormal = new Color(light.X, light.Y, light.Z);
            Now[0] = Faces[i].CornerA;
            Now[1] = Faces[i].CornerB;
            Now[2] = Faces[i].CornerC;
            for (int j = 0; j < 3; j++)
            {
                IntVector3 post = Now[j];
                // Shifting by 8 before applying the tile's rows turns the corner around the point
                // (8,8,8), and adding 8 afterwards moves it back.
                post -= 8;
                IntVector3 RealVert = new IntVector3();
                // PositionC, PositionA and PositionB act as the images of the X, Y and Z axes. If
                // they were (1,0,0), (0,1,0) and (0,0,1), corner (16,0,8) would go to (8,-8,0),
                // stay (8,-8,0), and return to (16,0,8).
                RealVert.X = ReferenceBlock.PositionC.X * post.X + ReferenceBlock.PositionA.X * post.Y + ReferenceBlock.PositionB.X * post.Z;
                RealVert.Y = ReferenceBlock.PositionC.Y * post.X + ReferenceBlock.PositionA.Y * post.Y + ReferenceBlock.PositionB.Y * post.Z;
                RealVert.Z = ReferenceBlock.PositionC.Z * post.X + ReferenceBlock.PositionA.Z * post.Y + ReferenceBlock.PositionB.Z * post.Z;
                RealVert += 8;
                // Corner units are sixteenths of a cell, so (16,0,8) becomes Base plus (1, 0,
                // 0.5).
                Return[counter].X = Base.X + RealVert.X / 16.0f;
                Return[counter].Y = Base.Y + RealVert.Y / 16.0f;
                Return[counter].Z = Base.Z + RealVert.Z / 16.0f;
                byte TextureXNow = 0;
                byte TextureYNow = 0;
                byte Animation = 0;
                byte Frame = 0;
                // ComputeFaceTexture fills the texture cell, Animation and Frame through ref. The
                // final argument is passed as 0.
                this.ComputeFaceTexture(Base, Now[j], RealVert, Faces[i].Normal, AbstractedNormal, TypeID, Side, ref TextureXNow, ref TextureYNow, ref Animation, ref Frame, 0);
                Return[counter].Red = KindaNormal.R;
                Return[counter].Green = KindaNormal.G;
                Return[counter].Blue = KindaNormal.B;
                // Tiles with FirstByte 3 use a 128-step grid, so TextureXNow = 64 gives a
                // coordinate of 0.5.
                if (ReferenceBlock.FirstByte == 3)
                {
                    Return[counter].Value4 = TextureXNow / 128.0f;
                    Return[counter].Value5 = TextureYNow / 128.0f;
                }
                else
                {
                    // Other tiles use a 64-step grid, and Animation/128 adds a fraction of one
                    // cell. For TextureXNow = 10 and Animation = 64 the result is 10/64 + 0.5/64 =
                    // 0.1640625.
                    Return[counter].Value4 = TextureXNow / 64.0f + (Animation / 128.0f) / 64.0f;
                    Return[counter].Value5 = TextureYNow / 64.0f + (Frame / 128.0f) / 64.0f;
                }
                counter += 1;
            }
        }
        return Return;
    }
}
