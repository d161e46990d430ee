/*
 * Builds a fixed catalogue of block shapes for a unit-cube grid, plus the vertex declarations used
 * to draw them. InitializeTiles fills Tiles by kind number with Chunk objects. Each Chunk's Parts
 * array holds per-face BlendLayout records from BuildFaceConfig, and Shape codes cut or slope
 * those faces. GenerateFaceTriangles then turns each layout into corners, triangles, outline
 * edges, a normal frame and centre points. After that, ProcessTileFaces matches those edges across
 * the 26 neighbouring cells to record which faces of known kinds touch each edge. Everything lives
 * in static fields, so InitializeTiles must finish before anything reads Tiles, EmptyTile or the
 * geometry on their parts.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

public sealed class TileTable {
    /// <summary>
    /// These declarations are built once in the static constructor. XNA reads a vertex buffer only
    /// through such offsets and formats, so each one must match the byte layout of the vertex data
    /// drawn with it.
    /// </summary>
    public static readonly Microsoft.Xna.Framework.Graphics.VertexDeclaration FullVertexLayout;
    public static readonly Microsoft.Xna.Framework.Graphics.VertexDeclaration ColorVertexLayout;
    public static readonly Microsoft.Xna.Framework.Graphics.VertexDeclaration PositionVertexLayout;
    public static readonly Microsoft.Xna.Framework.Graphics.VertexDeclaration PositionNormalVertexLayout;
    public static readonly Microsoft.Xna.Framework.Graphics.VertexDeclaration PositionTextureVertexLayout;
    public static readonly Microsoft.Xna.Framework.Graphics.VertexDeclaration PositionNormalTextureVertexLayout;
    public static readonly Microsoft.Xna.Framework.Graphics.VertexDeclaration PositionNormalColorVertexLayout;
    public static readonly Microsoft.Xna.Framework.Graphics.VertexDeclaration PositionTextureColorVertexLayout;
    /// <summary>
    /// Writable statics that the static constructor sets to 0.5 and 16; any code can reassign them
    /// afterwards.
    /// </summary>
    public static float HalfUnit;
    public static float TextureScale;
    /// <summary>
    /// The static constructor creates this array with eight slots, all null.
    /// </summary>
    public static CellList[] Meshes;
    /// <summary>
    /// Indexed by tile kind. InitializeTiles allocates 59 slots and leaves 0 and 1 null, and other
    /// slots could be null too, so readers check for null. The loops below hard-code 59 tiles and 8
    /// parts, so the array size and those counts must change together.
    /// </summary>
    public static Chunk[] Tiles;
    /// <summary>
    /// A kind-0 tile with shape 0 whose only part is the top face, code 1. It is kept outside
    /// Tiles.
    /// </summary>
    public static Chunk EmptyTile;
    static TileTable() {
        // The offsets add up to a 48-byte vertex: a 12-byte position, four 4-byte colours at 12,
        // 16, 20 and 24, two 8-byte coordinate pairs at 28 and 36, and a 4-byte float at 44.
        FullVertexLayout = new VertexDeclaration(new VertexElement[8]
        {
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0), 
            new VertexElement(12, VertexElementFormat.Color, VertexElementUsage.Color, 0), 
            new VertexElement(16, VertexElementFormat.Color, VertexElementUsage.Color, 1), 
            new VertexElement(20, VertexElementFormat.Color, VertexElementUsage.Color, 2), 
            new VertexElement(24, VertexElementFormat.Color, VertexElementUsage.Color, 3), 
            new VertexElement(28, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0), 
            new VertexElement(36, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 1), 
            new VertexElement(44, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 2)
        });
        // Eight packed Byte4 elements of 4 bytes each make a 32-byte vertex, and even the position
        // is four bytes.
        ColorVertexLayout = new VertexDeclaration(new VertexElement[8]
        {
            new VertexElement(0, VertexElementFormat.Byte4, VertexElementUsage.Position, 0), 
            new VertexElement(4, VertexElementFormat.Byte4, VertexElementUsage.TextureCoordinate, 0), 
            new VertexElement(8, VertexElementFormat.Byte4, VertexElementUsage.TextureCoordinate, 1), 
            new VertexElement(12, VertexElementFormat.Byte4, VertexElementUsage.TextureCoordinate, 2), 
            new VertexElement(16, VertexElementFormat.Byte4, VertexElementUsage.TextureCoordinate, 3), 
            new VertexElement(20, VertexElementFormat.Byte4, VertexElementUsage.TextureCoordinate, 4), 
            new VertexElement(24, VertexElementFormat.Byte4, VertexElementUsage.TextureCoordinate, 5), 
            new VertexElement(28, VertexElementFormat.Byte4, VertexElementUsage.TextureCoordinate, 6)
        });
        PositionVertexLayout = new VertexDeclaration(new VertexElement[1]
        {
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0)
        });
        // Position plus a two-float value in texture slot 0 gives 20 bytes per vertex. The next
        // declaration uses a three-float value instead and takes 24 bytes.
        PositionNormalVertexLayout = new VertexDeclaration(new VertexElement[2]
        {
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0), 
            new VertexElement(12, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0)
        });
        PositionTextureVertexLayout = new VertexDeclaration(new VertexElement[2]
        {
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0), 
            new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.TextureCoordinate, 0)
        });
        // The three declarations below total 28, 24 and 32 bytes: a 12-byte position, then a 12-
        // or 8-byte coordinate, then a 4-byte Byte4 or a 12-byte Vector3.
        PositionNormalTextureVertexLayout = new VertexDeclaration(new VertexElement[3]
        {
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0), 
            new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.TextureCoordinate, 0), 
            new VertexElement(24, VertexElementFormat.Byte4, VertexElementUsage.TextureCoordinate, 1)
        });
        PositionNormalColorVertexLayout = new VertexDeclaration(new VertexElement[3]
        {
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0), 
            new VertexElement(12, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0), 
            new VertexElement(20, VertexElementFormat.Byte4, VertexElementUsage.TextureCoordinate, 1)
        });
        PositionTextureColorVertexLayout = new VertexDeclaration(new VertexElement[3]
        {
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0), 
            new VertexElement(12, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0), 
            new VertexElement(20, VertexElementFormat.Vector3, VertexElementUsage.TextureCoordinate, 1)
        });
        HalfUnit = 0.5f;
        TextureScale = 16f;
        Meshes = new CellList[8];
    }
    /// <summary>
    /// Returns the layout for one cube face, numbered 0 to 5. SlopeAxis is the face's outward axis, and
    /// GetDirectionCode(SlopeAxis) gives back the face number. OppositeFace is the opposite face. NorthFace, SouthFace, EastFace
    /// and WestFace are the face codes of North, AxisU, AxisV and West. Origin is the corner where the face's quad
    /// starts. Any other number leaves the defaults from the BlendLayout constructor.
    /// </summary>
    public static BlendLayout BuildFaceConfig(int face) {
        // The switch below fills only direction data and face codes. It never sets Shape, so each
        // caller writes Shape on the returned layout itself.
        BlendLayout layout = new BlendLayout(face);
        switch (face) {
            // Lies on the plane X=0, with corners Origin, +AxisV, +AxisV+AxisU and +AxisU at
            // (0,0,1), (0,1,1), (0,1,0) and (0,0,0). In all six cases North equals −AxisU and West
            // equals −AxisV. Each of NorthFace, SouthFace, EastFace and WestFace equals
            // GetDirectionCode of its vector, and OppositeFace pairs 0 with 2, 1 with 3 and 4 with
            // 5.
            case 0:
                layout.OppositeFace = 2;
                layout.North = new IntVector3(0, 0, 1);
                layout.NorthFace = 5;
                layout.AxisU = new IntVector3(0, 0, -1);
                layout.SouthFace = 4;
                layout.AxisV = new IntVector3(0, 1, 0);
                layout.EastFace = 1;
                layout.West = new IntVector3(0, -1, 0);
                layout.WestFace = 3;
                layout.SlopeAxis = new IntVector3(-1, 0, 0);
                layout.Origin = new IntVector3(0, 0, 1);
                break;
            // Lies on the plane Y=1, with corners (0,1,0), (0,1,1), (1,1,1) and (1,1,0).
            case 1:
                layout.OppositeFace = 3;
                layout.North = new IntVector3(-1, 0, 0);
                layout.NorthFace = 0;
                layout.AxisU = new IntVector3(1, 0, 0);
                layout.SouthFace = 2;
                layout.AxisV = new IntVector3(0, 0, 1);
                layout.EastFace = 5;
                layout.West = new IntVector3(0, 0, -1);
                layout.WestFace = 4;
                layout.SlopeAxis = new IntVector3(0, 1, 0);
                layout.Origin = new IntVector3(0, 1, 0);
                break;
            // Lies on the plane X=1, with corners (1,0,0), (1,1,0), (1,1,1) and (1,0,1).
            case 2:
                layout.OppositeFace = 0;
                layout.North = new IntVector3(0, 0, -1);
                layout.NorthFace = 4;
                layout.AxisU = new IntVector3(0, 0, 1);
                layout.SouthFace = 5;
                layout.AxisV = new IntVector3(0, 1, 0);
                layout.EastFace = 1;
                layout.West = new IntVector3(0, -1, 0);
                layout.WestFace = 3;
                layout.SlopeAxis = new IntVector3(1, 0, 0);
                layout.Origin = new IntVector3(1, 0, 0);
                break;
            // Lies on the plane Y=0, with corners (1,0,0), (1,0,1), (0,0,1) and (0,0,0).
            case 3:
                layout.OppositeFace = 1;
                layout.North = new IntVector3(1, 0, 0);
                layout.NorthFace = 2;
                layout.AxisU = new IntVector3(-1, 0, 0);
                layout.SouthFace = 0;
                layout.AxisV = new IntVector3(0, 0, 1);
                layout.EastFace = 5;
                layout.West = new IntVector3(0, 0, -1);
                layout.WestFace = 4;
                layout.SlopeAxis = new IntVector3(0, -1, 0);
                layout.Origin = new IntVector3(1, 0, 0);
                break;
            // Lies on the plane Z=0, with corners (0,0,0), (0,1,0), (1,1,0) and (1,0,0).
            case 4:
                layout.OppositeFace = 5;
                layout.North = new IntVector3(-1, 0, 0);
                layout.NorthFace = 0;
                layout.AxisU = new IntVector3(1, 0, 0);
                layout.SouthFace = 2;
                layout.AxisV = new IntVector3(0, 1, 0);
                layout.EastFace = 1;
                layout.West = new IntVector3(0, -1, 0);
                layout.WestFace = 3;
                layout.SlopeAxis = new IntVector3(0, 0, -1);
                layout.Origin = new IntVector3(0, 0, 0);
                break;
            // Lies on the plane Z=1, with corners (1,0,1), (1,1,1), (0,1,1) and (0,0,1).
            case 5:
                layout.OppositeFace = 4;
                layout.North = new IntVector3(1, 0, 0);
                layout.NorthFace = 2;
                layout.AxisU = new IntVector3(-1, 0, 0);
                layout.SouthFace = 0;
                layout.AxisV = new IntVector3(0, 1, 0);
                layout.EastFace = 1;
                layout.West = new IntVector3(0, -1, 0);
                layout.WestFace = 3;
                layout.SlopeAxis = new IntVector3(0, 0, 1);
                layout.Origin = new IntVector3(1, 0, 1);
                break;
        }
        return layout;
    }
    /// <summary>
    /// Tests X, then Y, then Z, and accepts only an exact 1 or −1, so the first axis holding ±1
    /// decides. (1,1,0) gives 2, while (0,2,0) and the zero vector reach the throw. The codes are
    /// −X 0, +Y 1, +X 2, −Y 3, −Z 4 and +Z 5, the same numbering BuildFaceConfig gives its
    /// SlopeAxis values.
    /// </summary>
    public static byte GetDirectionCode(IntVector3 direction) {
        if (direction.X == 1) {
            return 2;
        }
        if (direction.X == -1) {
            return 0;
        }
        if (direction.Y == 1) {
            return 1;
        }
        if (direction.Y == -1) {
            return 3;
        }
        if (direction.Z == 1) {
            return 5;
        }
        if (direction.Z == -1) {
            return 4;
        }
        throw new System.Exception(StringTable.GetUnsigned(328284746));
    }
    /// <summary>
    /// Faces 0 to 5 sit in Parts at their own face code. Part 6 holds the passed layout that
    /// defines the shape, and part 7 is an extra face used by slopes and ramps.
    /// GetDirectionCode(−SlopeAxis) is the face opposite the defining face.
    /// </summary>
    public static Chunk CreateStraightTile(byte kind, byte linkedKind, byte altKind, BlendLayout layout) {
        // Every shape tile below uses chunk shape 1 and variant 0, and only the three kinds vary.
        Chunk tile = new Chunk(1, kind, linkedKind, altKind, 0);
        tile.Parts[6] = layout;
        tile.Parts[3] = TileTable.BuildFaceConfig(3);
        // Worked for Tiles[3], built on face 0. −SlopeAxis is (1,0,0), code 2, so the far side is
        // a full face. North (0,0,1) gives face 5, cut with shape 1, and AxisU (0,0,−1) gives face
        // 4, cut with shape 3. Faces 0 and 1 get no part here. For the faces 0, 2, 4 and 5 used by
        // InitializeTiles, these indices are never 3, so the bottom face is not overwritten.
        int num = TileTable.GetDirectionCode(-layout.SlopeAxis);
        tile.Parts[num] = TileTable.BuildFaceConfig(num);
        int num2 = TileTable.GetDirectionCode(layout.North);
        tile.Parts[num2] = TileTable.BuildFaceConfig(num2);
        // Shape is set on the array slot after BuildFaceConfig because that method leaves Shape at
        // the constructor's value.
        tile.Parts[num2].Shape = 1;
        int num3 = TileTable.GetDirectionCode(layout.AxisU);
        tile.Parts[num3] = TileTable.BuildFaceConfig(num3);
        tile.Parts[num3].Shape = 3;
        return tile;
    }
    public static Chunk CreateMirrorTile(byte kind, byte linkedKind, byte altKind, BlendLayout layout) {
        Chunk tile = new Chunk(1, kind, linkedKind, altKind, 0);
        tile.Parts[6] = layout;
        // Follows the same steps as CreateStraightTile, but the top face 1 replaces bottom face 3,
        // and the two side triangles get shapes 4 and 2 instead of 1 and 3.
        tile.Parts[1] = TileTable.BuildFaceConfig(1);
        int num = TileTable.GetDirectionCode(-layout.SlopeAxis);
        tile.Parts[num] = TileTable.BuildFaceConfig(num);
        int num2 = TileTable.GetDirectionCode(layout.North);
        tile.Parts[num2] = TileTable.BuildFaceConfig(num2);
        tile.Parts[num2].Shape = 4;
        int num3 = TileTable.GetDirectionCode(layout.AxisU);
        tile.Parts[num3] = TileTable.BuildFaceConfig(num3);
        tile.Parts[num3].Shape = 2;
        return tile;
    }
    public static Chunk CreateCornerTile(byte kind, byte linkedKind, byte altKind, BlendLayout layout) {
        Chunk tile = new Chunk(1, kind, linkedKind, altKind, 0);
        tile.Parts[6] = layout;
        tile.Parts[3] = TileTable.BuildFaceConfig(3);
        // Kinds 11 to 14 each give the bottom face its own triangle shape. Any other kind leaves
        // the shape from the BlendLayout constructor.
        switch (kind) {
            case 11:
                tile.Parts[3].Shape = 4;
                break;
            case 12:
                tile.Parts[3].Shape = 1;
                break;
            case 13:
                tile.Parts[3].Shape = 2;
                break;
            case 14:
                tile.Parts[3].Shape = 3;
                break;
        }
        // Reads the stored NorthFace instead of calling GetDirectionCode(North); BuildFaceConfig
        // keeps the two equal. For Tiles[13] on face 4, NorthFace 0 gets shape 1, −SlopeAxis
        // (0,0,1) gives face 5 with shape 3, and kind 13 gives the bottom shape 2.
        int num = layout.NorthFace;
        tile.Parts[num] = TileTable.BuildFaceConfig(num);
        tile.Parts[num].Shape = 1;
        int num2 = TileTable.GetDirectionCode(-layout.SlopeAxis);
        tile.Parts[num2] = TileTable.BuildFaceConfig(num2);
        tile.Parts[num2].Shape = 3;
        return tile;
    }
    /// <summary>
    /// The sloped face goes in part 7 and is built on the upper face code SouthFace, with shape 13. The
    /// front face NorthFace is cut to a triangle, code 1.
    /// </summary>
    public static Chunk CreateSlopeTile(byte kind, byte linkedKind, byte altKind, BlendLayout layout) {
        Chunk tile = new Chunk(1, kind, linkedKind, altKind, 0);
        tile.Parts[6] = layout;
        tile.Parts[3] = TileTable.BuildFaceConfig(3);
        // Worked for Tiles[36] on face 4: SouthFace is 2, so part 7 is a face-2 layout with shape
        // 13. GenerateFaceTriangles moves its corner2 from (1,1,1) against SlopeAxis (1,0,0) to
        // (0,1,1), giving the triangle (1,0,0), (0,1,1), (1,0,1). Part 2 itself stays null in this
        // tile.
        int upperFace = layout.SouthFace;
        tile.Parts[7] = TileTable.BuildFaceConfig(upperFace);
        tile.Parts[7].Shape = 13;
        int frontFace = layout.NorthFace;
        tile.Parts[frontFace] = TileTable.BuildFaceConfig(frontFace);
        tile.Parts[frontFace].Shape = 1;
        int num = TileTable.GetDirectionCode(-layout.SlopeAxis);
        tile.Parts[num] = TileTable.BuildFaceConfig(num);
        tile.Parts[num].Shape = 3;
        return tile;
    }
    /// <summary>
    /// Stores the passed layout as part 6, so setting PartIndex at the end also changes the stored part.
    /// The PartIndex value used as a face index comes from the caller.
    /// </summary>
    public static Chunk CreateRampTile(byte kind, byte linkedKind, byte altKind, BlendLayout layout) {
        Chunk tile = new Chunk(1, kind, linkedKind, altKind, 0);
        tile.Parts[6] = layout;
        int upperFace = layout.SouthFace;
        tile.Parts[7] = TileTable.BuildFaceConfig(upperFace);
        // In GenerateFaceTriangles, shape 15 moves corner1 and corner2 inward just as 14 does, but
        // keeps the triangle start, corner1, corner2 rather than corner3, corner1, corner2.
        tile.Parts[7].Shape = 15;
        tile.Parts[3] = TileTable.BuildFaceConfig(3);
        // Read before PartIndex is overwritten at the end. Assignments run in order, so if this
        // index equals SouthFace, NorthFace or the −SlopeAxis face, the later line replaces this
        // part.
        int linkedFace = layout.PartIndex;
        tile.Parts[linkedFace] = TileTable.BuildFaceConfig(linkedFace);
        tile.Parts[linkedFace].Shape = 1;
        // Besides the sloped copy in part 7, the SouthFace slot also gets its own part, cut with
        // shape 3.
        tile.Parts[upperFace] = TileTable.BuildFaceConfig(upperFace);
        tile.Parts[upperFace].Shape = 3;
        int frontFace = layout.NorthFace;
        tile.Parts[frontFace] = TileTable.BuildFaceConfig(frontFace);
        tile.Parts[frontFace].Shape = 0;
        // The face behind the defining face keeps the constructor's shape.
        int num = TileTable.GetDirectionCode(-layout.SlopeAxis);
        tile.Parts[num] = TileTable.BuildFaceConfig(num);
        layout.PartIndex = 6;
        return tile;
    }
    public static Chunk CreateEdgeTile(byte kind, byte linkedKind, byte altKind, BlendLayout layout) {
        Chunk tile = new Chunk(1, kind, linkedKind, altKind, 0);
        tile.Parts[6] = layout;
        // Worked for Tiles[17] on face 4: NorthFace 0 gets shape 4, −SlopeAxis gives face 5 with
        // shape 2, and kind 17 gives the top face shape 4. Kinds 15 to 18 map to top shapes 2, 3,
        // 4 and 1. Any other kind leaves the constructor's shape.
        int frontFace = layout.NorthFace;
        tile.Parts[frontFace] = TileTable.BuildFaceConfig(frontFace);
        tile.Parts[frontFace].Shape = 4;
        int num = TileTable.GetDirectionCode(-layout.SlopeAxis);
        tile.Parts[num] = TileTable.BuildFaceConfig(num);
        tile.Parts[num].Shape = 2;
        tile.Parts[1] = TileTable.BuildFaceConfig(1);
        switch (kind) {
            case 15:
                tile.Parts[1].Shape = 2;
                break;
            case 16:
                tile.Parts[1].Shape = 3;
                break;
            case 17:
                tile.Parts[1].Shape = 4;
                break;
            case 18:
                tile.Parts[1].Shape = 1;
                break;
        }
        return tile;
    }
    public static Chunk CreateTwistTile(byte kind, byte linkedKind, byte altKind, BlendLayout layout) {
        Chunk tile = new Chunk(1, kind, linkedKind, altKind, 0);
        tile.Parts[6] = layout;
        // The far face and the North face keep the constructor's shape. For Tiles[27] on face 4
        // these are faces 5 and 0. Top and bottom are then cut as a pair chosen by kind.
        int num = TileTable.GetDirectionCode(-layout.SlopeAxis);
        tile.Parts[num] = TileTable.BuildFaceConfig(num);
        int num2 = TileTable.GetDirectionCode(layout.North);
        tile.Parts[num2] = TileTable.BuildFaceConfig(num2);
        tile.Parts[1] = TileTable.BuildFaceConfig(1);
        tile.Parts[3] = TileTable.BuildFaceConfig(3);
        // Kind 28 gives top/bottom shapes 2/4, 29 gives 3/1, 30 gives 1/3 and 27 gives 4/2. Any
        // other kind leaves both faces uncut.
        switch (kind) {
            case 28:
                tile.Parts[1].Shape = 2;
                tile.Parts[3].Shape = 4;
                break;
            case 29:
                tile.Parts[1].Shape = 3;
                tile.Parts[3].Shape = 1;
                break;
            case 30:
                tile.Parts[1].Shape = 1;
                tile.Parts[3].Shape = 3;
                break;
            case 27:
                tile.Parts[1].Shape = 4;
                tile.Parts[3].Shape = 2;
                break;
        }
        return tile;
    }
    public static Chunk CreateCapTile(byte kind, byte linkedKind, byte altKind, BlendLayout layout) {
        Chunk tile = new Chunk(1, kind, linkedKind, altKind, 0);
        tile.Parts[6] = layout;
        tile.Parts[3] = TileTable.BuildFaceConfig(3);
        tile.Parts[1] = TileTable.BuildFaceConfig(1);
        // Kinds 19 to 22 give the top face shapes 2, 3, 4 and 1.
        switch (kind) {
            case 19:
                tile.Parts[1].Shape = 2;
                break;
            case 20:
                tile.Parts[1].Shape = 3;
                break;
            case 21:
                tile.Parts[1].Shape = 4;
                break;
            case 22:
                tile.Parts[1].Shape = 1;
                break;
        }
        // As in CreateRampTile, the caller's PartIndex is used as a face index before the last
        // line sets it to 6. The later assignments replace this part if their index matches it.
        int linkedFace = layout.PartIndex;
        tile.Parts[linkedFace] = TileTable.BuildFaceConfig(linkedFace);
        tile.Parts[linkedFace].Shape = 1;
        int upperFace = layout.SouthFace;
        tile.Parts[upperFace] = TileTable.BuildFaceConfig(upperFace);
        tile.Parts[upperFace].Shape = 3;
        int frontFace = layout.NorthFace;
        tile.Parts[frontFace] = TileTable.BuildFaceConfig(frontFace);
        tile.Parts[frontFace].Shape = 0;
        int num = TileTable.GetDirectionCode(-layout.SlopeAxis);
        tile.Parts[num] = TileTable.BuildFaceConfig(num);
        layout.PartIndex = 6;
        return tile;
    }
    public static Chunk CreateBevelTile(byte kind, byte linkedKind, byte altKind, BlendLayout layout) {
        Chunk tile = new Chunk(1, kind, linkedKind, altKind, 0);
        tile.Parts[6] = layout;
        tile.Parts[1] = TileTable.BuildFaceConfig(1);
        tile.Parts[3] = TileTable.BuildFaceConfig(3);
        // Kinds 23 to 26 give the bottom face shapes 4, 1, 2 and 3, while the top face keeps the
        // constructor's shape.
        switch (kind) {
            case 23:
                tile.Parts[3].Shape = 4;
                break;
            case 24:
                tile.Parts[3].Shape = 1;
                break;
            case 25:
                tile.Parts[3].Shape = 2;
                break;
            case 26:
                tile.Parts[3].Shape = 3;
                break;
        }
        // This follows the same order as CreateCapTile, but the linked face and SouthFace get
        // shapes 4 and 2 instead of 1 and 3.
        int linkedFace = layout.PartIndex;
        tile.Parts[linkedFace] = TileTable.BuildFaceConfig(linkedFace);
        tile.Parts[linkedFace].Shape = 4;
        int upperFace = layout.SouthFace;
        tile.Parts[upperFace] = TileTable.BuildFaceConfig(upperFace);
        tile.Parts[upperFace].Shape = 2;
        int frontFace = layout.NorthFace;
        tile.Parts[frontFace] = TileTable.BuildFaceConfig(frontFace);
        tile.Parts[frontFace].Shape = 0;
        int num = TileTable.GetDirectionCode(-layout.SlopeAxis);
        tile.Parts[num] = TileTable.BuildFaceConfig(num);
        layout.PartIndex = 6;
        return tile;
    }
    /// <summary>
    /// Passing kind twice through CreateTile makes linkedKind and altKind both equal kind. The zero
    /// axes give a zero PositionC, so no part gets flagged.
    /// </summary>
    public static Chunk CreateSimpleTile(byte kind) {
        return TileTable.CreateTile(1, kind, kind, IntVector3.Zero, IntVector3.Zero, 0);
    }
    public static Chunk CreateTile(byte shape, byte kind, byte linkedKind, IntVector3 axisA, IntVector3 axisB, int variant) {
        // The fourth argument is kind again, so a tile made here always has altKind equal to its
        // own kind.
        Chunk tile = new Chunk(shape, kind, linkedKind, kind, variant);
        tile.PositionA = axisA;
        tile.PositionB = axisB;
        // PositionC is perpendicular to both axes when they are non-parallel and nonzero. It stays
        // zero for the zero axes of CreateSimpleTile.
        tile.PositionC = IntVector3.Cross(axisA, axisB);
        tile.Parts[0] = TileTable.BuildFaceConfig(0);
        tile.Parts[2] = TileTable.BuildFaceConfig(2);
        tile.Parts[4] = TileTable.BuildFaceConfig(4);
        tile.Parts[5] = TileTable.BuildFaceConfig(5);
        tile.Parts[1] = TileTable.BuildFaceConfig(1);
        tile.Parts[3] = TileTable.BuildFaceConfig(3);
        // SlopeAxis is a unit axis, so each dot product is just that axis component of the other
        // vector. For example, with B = (0,1,0) and C = (1,0,0), face 1 gets bgw, face 3 gets bgx
        // through −B, and faces 2 and 0 get bgx through C and −C. Faces lying along ±A get neither
        // flag. Null parts are skipped.
        for (int i = 0; i < tile.Parts.Length; i++) {
            BlendLayout layout = tile.Parts[i];
            if (layout != null) {
                if (layout.SlopeAxis.Dot(tile.PositionB) == 1) {
                    layout.bgw = true;
                }
                if (layout.SlopeAxis.Dot(tile.PositionC) == 1) {
                    layout.bgx = true;
                }
                if (layout.SlopeAxis.Dot(-tile.PositionC) == 1) {
                    layout.bgx = true;
                }
                if (layout.SlopeAxis.Dot(-tile.PositionB) == 1) {
                    layout.bgx = true;
                }
            }
        }
        return tile;
    }
    public static void InitializeTiles() {
        // Kind 0 with shape 0, carrying only the top face.
        TileTable.EmptyTile = new Chunk(0, 0, 0, 0, 0);
        TileTable.EmptyTile.Parts[1] = TileTable.BuildFaceConfig(1);
        // 59 slots, one per kind. The code below never fills 0 and 1, so they stay null.
        TileTable.Tiles = new Chunk[59];
        // Kind 2 is the full cube with shape 1 and zero axes, so it gets all six faces and no
        // flags.
        Chunk tile = TileTable.CreateTile(1, 2, 2, IntVector3.Zero, IntVector3.Zero, 0);
        TileTable.Tiles[2] = tile;
        // Each group of four builds one shape on faces 0, 2, 4 and 5. Each layout comes fresh from
        // BuildFaceConfig because the tile keeps that same object as Parts[6], and later code
        // writes to it. Within every group, linkedKind names the same shape on the next face of
        // the cycle 0→5→2→4→0. Here Tiles[3] (face 0) links to 6 (face 5), 6 to 4 (face 2), 4 to 5
        // (face 4), and 5 back to 3.
        BlendLayout layout = TileTable.BuildFaceConfig(0);
        layout.Shape = 5;
        layout.PartIndex = 6;
        // altKind pairs each straight tile with the mirror tile on the same face: 3↔7, 4↔8, 5↔9
        // and 6↔10.
        TileTable.Tiles[3] = TileTable.CreateStraightTile(3, 6, 7, layout);
        layout = TileTable.BuildFaceConfig(2);
        layout.Shape = 5;
        layout.PartIndex = 6;
        TileTable.Tiles[4] = TileTable.CreateStraightTile(4, 5, 8, layout);
        layout = TileTable.BuildFaceConfig(4);
        layout.Shape = 5;
        layout.PartIndex = 6;
        TileTable.Tiles[5] = TileTable.CreateStraightTile(5, 3, 9, layout);
        layout = TileTable.BuildFaceConfig(5);
        layout.Shape = 5;
        layout.PartIndex = 6;
        TileTable.Tiles[6] = TileTable.CreateStraightTile(6, 4, 10, layout);
        layout = TileTable.BuildFaceConfig(0);
        layout.Shape = 9;
        layout.PartIndex = 6;
        TileTable.Tiles[7] = TileTable.CreateMirrorTile(7, 10, 3, layout);
        layout = TileTable.BuildFaceConfig(2);
        layout.Shape = 9;
        layout.PartIndex = 6;
        TileTable.Tiles[8] = TileTable.CreateMirrorTile(8, 9, 4, layout);
        layout = TileTable.BuildFaceConfig(4);
        layout.Shape = 9;
        layout.PartIndex = 6;
        TileTable.Tiles[9] = TileTable.CreateMirrorTile(9, 7, 5, layout);
        layout = TileTable.BuildFaceConfig(5);
        layout.Shape = 9;
        layout.PartIndex = 6;
        TileTable.Tiles[10] = TileTable.CreateMirrorTile(10, 8, 6, layout);
        // altKind pairs corners with edges on the same face: 13↔17, 14↔18, 12↔16 and 11↔15.
        layout = TileTable.BuildFaceConfig(4);
        layout.Shape = 6;
        layout.PartIndex = 6;
        TileTable.Tiles[13] = TileTable.CreateCornerTile(13, 11, 17, layout);
        layout = TileTable.BuildFaceConfig(2);
        layout.Shape = 6;
        layout.PartIndex = 6;
        TileTable.Tiles[14] = TileTable.CreateCornerTile(14, 13, 18, layout);
        layout = TileTable.BuildFaceConfig(5);
        layout.Shape = 6;
        layout.PartIndex = 6;
        TileTable.Tiles[12] = TileTable.CreateCornerTile(12, 14, 16, layout);
        layout = TileTable.BuildFaceConfig(0);
        layout.Shape = 6;
        layout.PartIndex = 6;
        TileTable.Tiles[11] = TileTable.CreateCornerTile(11, 12, 15, layout);
        layout = TileTable.BuildFaceConfig(4);
        layout.Shape = 10;
        layout.PartIndex = 6;
        TileTable.Tiles[17] = TileTable.CreateEdgeTile(17, 15, 13, layout);
        layout = TileTable.BuildFaceConfig(2);
        layout.Shape = 10;
        layout.PartIndex = 6;
        TileTable.Tiles[18] = TileTable.CreateEdgeTile(18, 17, 14, layout);
        layout = TileTable.BuildFaceConfig(5);
        layout.Shape = 10;
        layout.PartIndex = 6;
        TileTable.Tiles[16] = TileTable.CreateEdgeTile(16, 18, 12, layout);
        layout = TileTable.BuildFaceConfig(0);
        layout.Shape = 10;
        layout.PartIndex = 6;
        TileTable.Tiles[15] = TileTable.CreateEdgeTile(15, 16, 11, layout);
        // From here on, the cap, bevel, slope and ramp layouts keep the constructor's PartIndex.
        // Cap, bevel and ramp read it as a face index and then set it to 6. altKind pairs caps
        // with bevels: 21↔25, 22↔26, 20↔24 and 19↔23.
        layout = TileTable.BuildFaceConfig(4);
        layout.Shape = 7;
        TileTable.Tiles[21] = TileTable.CreateCapTile(21, 19, 25, layout);
        layout = TileTable.BuildFaceConfig(2);
        layout.Shape = 7;
        TileTable.Tiles[22] = TileTable.CreateCapTile(22, 21, 26, layout);
        layout = TileTable.BuildFaceConfig(5);
        layout.Shape = 7;
        TileTable.Tiles[20] = TileTable.CreateCapTile(20, 22, 24, layout);
        layout = TileTable.BuildFaceConfig(0);
        layout.Shape = 7;
        TileTable.Tiles[19] = TileTable.CreateCapTile(19, 20, 23, layout);
        layout = TileTable.BuildFaceConfig(4);
        layout.Shape = 11;
        TileTable.Tiles[25] = TileTable.CreateBevelTile(25, 23, 21, layout);
        layout = TileTable.BuildFaceConfig(2);
        layout.Shape = 11;
        TileTable.Tiles[26] = TileTable.CreateBevelTile(26, 25, 22, layout);
        layout = TileTable.BuildFaceConfig(5);
        layout.Shape = 11;
        TileTable.Tiles[24] = TileTable.CreateBevelTile(24, 26, 20, layout);
        layout = TileTable.BuildFaceConfig(0);
        layout.Shape = 11;
        TileTable.Tiles[23] = TileTable.CreateBevelTile(23, 24, 19, layout);
        layout = TileTable.BuildFaceConfig(4);
        layout.Shape = 12;
        // Slope, ramp and twist tiles name themselves as altKind.
        TileTable.Tiles[36] = TileTable.CreateSlopeTile(36, 33, 36, layout);
        layout = TileTable.BuildFaceConfig(2);
        layout.Shape = 12;
        TileTable.Tiles[35] = TileTable.CreateSlopeTile(35, 36, 35, layout);
        layout = TileTable.BuildFaceConfig(5);
        layout.Shape = 12;
        TileTable.Tiles[34] = TileTable.CreateSlopeTile(34, 35, 34, layout);
        layout = TileTable.BuildFaceConfig(0);
        layout.Shape = 12;
        TileTable.Tiles[33] = TileTable.CreateSlopeTile(33, 34, 33, layout);
        layout = TileTable.BuildFaceConfig(4);
        layout.Shape = 14;
        TileTable.Tiles[40] = TileTable.CreateRampTile(40, 37, 40, layout);
        layout = TileTable.BuildFaceConfig(2);
        layout.Shape = 14;
        TileTable.Tiles[39] = TileTable.CreateRampTile(39, 40, 39, layout);
        layout = TileTable.BuildFaceConfig(5);
        layout.Shape = 14;
        TileTable.Tiles[38] = TileTable.CreateRampTile(38, 39, 38, layout);
        layout = TileTable.BuildFaceConfig(0);
        layout.Shape = 14;
        TileTable.Tiles[37] = TileTable.CreateRampTile(37, 38, 37, layout);
        layout = TileTable.BuildFaceConfig(4);
        layout.Shape = 8;
        layout.PartIndex = 6;
        TileTable.Tiles[27] = TileTable.CreateTwistTile(27, 28, 27, layout);
        layout = TileTable.BuildFaceConfig(0);
        layout.Shape = 8;
        layout.PartIndex = 6;
        TileTable.Tiles[28] = TileTable.CreateTwistTile(28, 29, 28, layout);
        layout = TileTable.BuildFaceConfig(5);
        layout.Shape = 8;
        layout.PartIndex = 6;
        TileTable.Tiles[29] = TileTable.CreateTwistTile(29, 30, 29, layout);
        layout = TileTable.BuildFaceConfig(2);
        layout.Shape = 8;
        layout.PartIndex = 6;
        TileTable.Tiles[30] = TileTable.CreateTwistTile(30, 27, 30, layout);
        // Kind 31 uses chunk shape 2 and has only a top face.
        tile = new Chunk(2, 31, 31, 31, 0);
        tile.Parts[1] = TileTable.BuildFaceConfig(1);
        TileTable.Tiles[31] = tile;
        // Kind 32 is built directly with chunk shape 0 and all six faces. It skips CreateTile, so
        // no bgw or bgx flags are set.
        tile = new Chunk(0, 32, 32, 32, 0);
        tile.Parts[0] = TileTable.BuildFaceConfig(0);
        tile.Parts[2] = TileTable.BuildFaceConfig(2);
        tile.Parts[4] = TileTable.BuildFaceConfig(4);
        tile.Parts[5] = TileTable.BuildFaceConfig(5);
        tile.Parts[1] = TileTable.BuildFaceConfig(1);
        tile.Parts[3] = TileTable.BuildFaceConfig(3);
        TileTable.Tiles[32] = tile;
        // These shape-3 tiles carry two axes. Their linkedKind forms two four-step cycles,
        // 45→46→47→48→45 and 50→42→52→44→50, and two pairs, 41↔49 and 43↔51.
        TileTable.Tiles[49] = TileTable.CreateTile(3, 49, 41, IntVector3.Forward, IntVector3.Up, 0);
        TileTable.Tiles[50] = TileTable.CreateTile(3, 50, 42, IntVector3.Forward, IntVector3.Left, 0);
        TileTable.Tiles[51] = TileTable.CreateTile(3, 51, 43, IntVector3.Forward, IntVector3.Down, 0);
        TileTable.Tiles[52] = TileTable.CreateTile(3, 52, 44, IntVector3.Forward, IntVector3.Right, 0);
        TileTable.Tiles[45] = TileTable.CreateTile(3, 45, 46, IntVector3.Up, IntVector3.Forward, 0);
        TileTable.Tiles[46] = TileTable.CreateTile(3, 46, 47, IntVector3.Up, IntVector3.Right, 0);
        TileTable.Tiles[47] = TileTable.CreateTile(3, 47, 48, IntVector3.Up, IntVector3.Back, 0);
        TileTable.Tiles[48] = TileTable.CreateTile(3, 48, 45, IntVector3.Up, IntVector3.Left, 0);
        TileTable.Tiles[41] = TileTable.CreateTile(3, 41, 49, IntVector3.Right, IntVector3.Up, 0);
        TileTable.Tiles[42] = TileTable.CreateTile(3, 42, 52, IntVector3.Right, IntVector3.Forward, 0);
        TileTable.Tiles[43] = TileTable.CreateTile(3, 43, 51, IntVector3.Right, IntVector3.Down, 0);
        TileTable.Tiles[44] = TileTable.CreateTile(3, 44, 50, IntVector3.Right, IntVector3.Back, 0);
        // Variant 15 and 16 tiles link 53↔55 and 56↔58 in pairs, while 54 and 57 link to
        // themselves.
        TileTable.Tiles[53] = TileTable.CreateTile(1, 53, 55, IntVector3.Up, IntVector3.Right, 15);
        TileTable.Tiles[55] = TileTable.CreateTile(1, 55, 53, IntVector3.Up, IntVector3.Forward, 15);
        TileTable.Tiles[54] = TileTable.CreateTile(1, 54, 54, IntVector3.Forward, IntVector3.Up, 15);
        TileTable.Tiles[56] = TileTable.CreateTile(1, 56, 58, IntVector3.Up, IntVector3.Right, 16);
        TileTable.Tiles[58] = TileTable.CreateTile(1, 58, 56, IntVector3.Up, IntVector3.Forward, 16);
        TileTable.Tiles[57] = TileTable.CreateTile(1, 57, 57, IntVector3.Forward, IntVector3.Up, 16);
        TileTable.GenerateFaceTriangles();
        // ProcessTileFaces compares edges across every tile, so it starts only after
        // GenerateFaceTriangles has covered the whole table, not tile by tile.
        TileTable.ProcessTileFaces();
    }
    public static void CheckTileFaces() {
        for (int i = 0; i < 59; i++) {
            Chunk tile = TileTable.Tiles[i];
            if (tile != null) {
                for (int j = 0; j < 8; j++) {
                    BlendLayout layout = tile.Parts[j];
                }
            }
        }
    }
    public static void ProcessTileFaces() {
        for (int i = 0; i < 59; i++) {
            // Only kinds that CellInfo.IsKnownKind accepts are linked. LinkFaceContacts applies
            // the same test to neighbours, so an unknown kind neither receives nor supplies
            // contacts.
            if (CellInfo.IsKnownKind((byte)i)) {
                Chunk tile = TileTable.Tiles[i];
                if (tile != null) {
                    for (int j = 0; j < 8; j++) {
                        BlendLayout layout = tile.Parts[j];
                        if (layout != null) {
                            TileTable.LinkFaceContacts(tile, layout);
                        }
                    }
                }
            }
        }
    }
    public static void LinkFaceContacts(Chunk tile, BlendLayout layout) {
        // For each outline edge of this face, the loops try every known tile's every face, placed
        // in each of the 26 surrounding cells, and compare the edge with each of that face's
        // ContactEdges. The work grows as edges × 26 × tiles × parts × contact edges.
        for (int i = 0; i < layout.Edges.Count; i++) {
            Edge edge = layout.Edges[i];
            if (edge != null) {
                for (int j = 0; j < 3; j++) {
                    for (int k = 0; k < 3; k++) {
                        for (int l = 0; l < 3; l++) {
                            // Offsets run from −1 to 1 on each axis. Only the centre (0,0,0) is
                            // skipped, so faces in the same cell are never linked.
                            if (j != 1 || k != 1 || l != 1) {
                                for (int m = 0; m < TileTable.Tiles.Length; m++) {
                                    if (CellInfo.IsKnownKind((byte)m)) {
                                        Chunk other = TileTable.Tiles[m];
                                        if (other != null) {
                                            for (int n = 0; n < other.Parts.Length; n++) {
                                                BlendLayout otherLayout = other.Parts[n];
                                                if (otherLayout != null) {
                                                    for (int o = 0; o < otherLayout.ContactEdges.Count; o++) {
                                                        Edge otherEdge = otherLayout.ContactEdges[o];
                                                        if (otherEdge != null) {
                                                            IntVector3 offset = new IntVector3(j - 1, k - 1, l - 1);
                                                            IntVector3 start = offset + otherEdge.Start;
                                                            IntVector3 end = offset + otherEdge.End;
                                                            // Edge ends are integer points, so any differing
                                                            // component gives a length of at least 1, and the
                                                            // 0.1 tolerance means exact equality. For example,
                                                            // the top face of kind 2 has edge (1,1,1)→(1,1,0).
                                                            // The same face shifted by (1,0,0) has edge
                                                            // (1,1,0)→(1,1,1), which matches reversed.
                                                            bool sameDirection = (start - edge.Start).Length() < 0.1 && (end - edge.End).Length() < 0.1;
                                                            bool reversed = (end - edge.Start).Length() < 0.1 && (start - edge.End).Length() < 0.1;
                                                            if (!sameDirection && !reversed) {
                                                                continue;
                                                            }
                                                            // Three tests follow. The neighbour's centre must
                                                            // not lie more than 0.1 behind this face along its
                                                            // normal, this face's centre must not lie behind the
                                                            // neighbour, and the normals must differ by less
                                                            // than about 154 degrees (dot above −0.9). Two faces
                                                            // back to back on one plane have a dot near −1 and
                                                            // are skipped. Side-by-side top faces pass all three
                                                            // tests.
                                                            SingleVector3 center = layout.Center;
                                                            SingleVector3 otherCenter = offset.ToSingleVector() + otherLayout.Center;
                                                            float num = layout.Normal.Dot(otherCenter - center);
                                                            if (num > -0.1) {
                                                                num = otherLayout.Normal.Dot(center - otherCenter);
                                                                if (num > -0.1) {
                                                                    num = layout.Normal.Dot(otherLayout.Normal);
                                                                    if (num > -0.9) {
                                                                        TintedGroup group = null;
                                                                        // Groups are keyed by the neighbour offset. A new
                                                                        // group is only added when no match exists, so each
                                                                        // offset has at most one group per edge.
                                                                        foreach (TintedGroup candidate in edge.Groups) {
                                                                            if (candidate.Origin.X == offset.X && candidate.Origin.Y == offset.Y && candidate.Origin.Z == offset.Z) {
                                                                                group = candidate;
                                                                            }
                                                                        }
                                                                        if (group == null) {
                                                                            group = new TintedGroup(offset);
                                                                            edge.Groups.Add(group);
                                                                        }
                                                                        ByteColor3 color = null;
                                                                        // Avoids adding the same neighbour face to a group
                                                                        // twice. The lookup compares G with the part index
                                                                        // n, yet a new entry stores PartIndex in G.
                                                                        foreach (ByteColor3 candidate in group.Colors) {
                                                                            if (candidate.G == n && candidate.R == otherLayout.Face && candidate.B == otherLayout.Shape) {
                                                                                color = candidate;
                                                                            }
                                                                        }
                                                                        if (color == null) {
                                                                            // A found entry is reused and nothing is added;
                                                                            // rerunning the linking adds nothing to groups that
                                                                            // already hold all matches.
                                                                            color = new ByteColor3((byte)otherLayout.Face, (byte)otherLayout.PartIndex, (byte)otherLayout.Shape);
                                                                            group.Colors.Add(color);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Turns each face layout into geometry. For each part it builds the corner list, triangles,
    /// outline edges, normal, tangent frame and centre, and it collects every triangle of the tile
    /// into Details. It must run before ProcessTileFaces, which reads Edges, ContactEdges, Normal and Center.
    /// </summary>
    public static void GenerateFaceTriangles() {
        // The 59 here matches the length of Tiles set in InitializeTiles.
        for (int i = 0; i < 59; i++) {
            Chunk tile = TileTable.Tiles[i];
            if (tile != null) {
                // Collects the triangles of all parts of one tile, in part order 0 to 7, for
                // Details.
                List<Triangle> list = new List<Triangle>();
                for (int j = 0; j < 8; j++) {
                    BlendLayout layout = tile.Parts[j];
                    List<Triangle> list2 = new List<Triangle>();
                    if (layout != null) {
                        // The four corners of the unit face, each with its texture coordinate. The
                        // start is Origin, corner1 is one step along AxisV, corner2 is one step along
                        // AxisV and one along AxisU, and corner3 is one step along AxisU. For face 0:
                        // (0,0,1), (0,1,1), (0,1,0), (0,0,0).
                        Placement item = new Placement(layout.Origin, 0, 0);
                        Placement corner1 = new Placement(item.Position + layout.AxisV, 0, 1);
                        Placement corner2 = new Placement(corner1.Position + layout.AxisU, 1, 1);
                        Placement corner3 = new Placement(item.Position + layout.AxisU, 1, 0);
                        // Each shape code pulls chosen corners one unit inward, against the
                        // outward axis SlopeAxis, to make the sloped or cut faces. For face 0, SlopeAxis is
                        // (−1,0,0), so a moved corner gains +1 in X: corner1 (0,1,1) becomes
                        // (1,1,1) under code 5.
                        switch (layout.Shape) {
                            // Each quad code, 5, 8 and 9, moves two adjacent corners, so the moved
                            // quad stays planar. For face 0, code 5 gives (0,0,1), (1,1,1),
                            // (1,1,0), (0,0,0), all on the plane X=Y.
                            case 5:
                                corner1.Position -= layout.SlopeAxis;
                                corner2.Position -= layout.SlopeAxis;
                                break;
                            case 6:
                                corner1.Position -= layout.SlopeAxis;
                                corner3.Position -= layout.SlopeAxis;
                                break;
                            case 7:
                                corner2.Position -= layout.SlopeAxis;
                                break;
                            case 8:
                                corner2.Position -= layout.SlopeAxis;
                                corner3.Position -= layout.SlopeAxis;
                                break;
                            case 9:
                                item.Position -= layout.SlopeAxis;
                                corner3.Position -= layout.SlopeAxis;
                                break;
                            case 10:
                                item.Position -= layout.SlopeAxis;
                                corner2.Position -= layout.SlopeAxis;
                                break;
                            case 11:
                                corner3.Position -= layout.SlopeAxis;
                                break;
                            case 12:
                                corner1.Position -= layout.SlopeAxis;
                                break;
                            case 13:
                                corner2.Position -= layout.SlopeAxis;
                                break;
                            // Codes 14 and 15 move the same corners and differ only in the
                            // triangle the next switch keeps.
                            case 14:
                                corner1.Position -= layout.SlopeAxis;
                                corner2.Position -= layout.SlopeAxis;
                                break;
                            case 15:
                                corner1.Position -= layout.SlopeAxis;
                                corner2.Position -= layout.SlopeAxis;
                                break;
                        }
                        List<Placement> list3 = new List<Placement>();
                        // Codes 0, 5, 8 and 9 stay quads, built as two triangles that share the
                        // start corner and corner2. Every other listed code keeps a single
                        // triangle. OverlayColumn and OverlayRow record which variant was chosen. A code not listed
                        // here leaves the list empty, and the steps below then index past its end.
                        switch (layout.Shape) {
                            case 0:
                            case 5:
                            case 8:
                            case 9: {
                                list3.Add(item);
                                list3.Add(corner1);
                                list3.Add(corner2);
                                list3.Add(item);
                                list3.Add(corner2);
                                list3.Add(corner3);
                                layout.OverlayColumn = 0;
                                layout.OverlayRow = 0;
                                break;
                            }
                            // Each triangle code drops one corner. Codes 1, 6 and 12 drop corner2;
                            // 2, 7 and 14 drop the start; 3, 11 and 13 drop corner1; 4, 10 and 15
                            // drop corner3.
                            case 1:
                            case 6:
                            case 12: {
                                list3.Add(item);
                                list3.Add(corner1);
                                list3.Add(corner3);
                                layout.OverlayColumn = 0;
                                layout.OverlayRow = 1;
                                break;
                            }
                            case 2:
                            case 7:
                            case 14: {
                                list3.Add(corner3);
                                list3.Add(corner1);
                                list3.Add(corner2);
                                layout.OverlayColumn = 0;
                                layout.OverlayRow = 2;
                                break;
                            }
                            case 3:
                            case 11:
                            case 13: {
                                list3.Add(item);
                                list3.Add(corner2);
                                list3.Add(corner3);
                                layout.OverlayColumn = 8;
                                layout.OverlayRow = 2;
                                break;
                            }
                            case 4:
                            case 10:
                            case 15: {
                                list3.Add(item);
                                list3.Add(corner1);
                                list3.Add(corner2);
                                layout.OverlayColumn = 8;
                                layout.OverlayRow = 1;
                                break;
                            }
                        }
                        int shape = layout.Shape;
                        // Quads keep four outline edges in Edges. ContactEdges also gets both diagonals, so a
                        // neighbour whose triangle split runs either way still finds a shared
                        // edge. The FullMask value is 15 for four edges and 7 for three.
                        switch (shape) {
                            case 0:
                            case 5:
                            case 8:
                            case 9: {
                                // Edges and ContactEdges are appended to, so a second run over the
                                // same layouts would add a second copy of each edge.
                                // InitializeTiles builds new layouts each time.
                                layout.Edges.Add(new Edge(item.Position, corner1.Position));
                                layout.Edges.Add(new Edge(corner1.Position, corner2.Position));
                                layout.Edges.Add(new Edge(corner2.Position, corner3.Position));
                                layout.Edges.Add(new Edge(corner3.Position, item.Position));
                                layout.ContactEdges.Add(new Edge(item.Position, corner1.Position));
                                layout.ContactEdges.Add(new Edge(corner1.Position, corner2.Position));
                                layout.ContactEdges.Add(new Edge(corner2.Position, corner3.Position));
                                layout.ContactEdges.Add(new Edge(corner3.Position, item.Position));
                                layout.ContactEdges.Add(new Edge(item.Position, corner2.Position));
                                layout.ContactEdges.Add(new Edge(corner1.Position, corner3.Position));
                                layout.FullMask = 15;
                                break;
                            }
                            default: {
                                layout.Edges.Add(new Edge(list3[0].Position, list3[1].Position));
                                layout.Edges.Add(new Edge(list3[1].Position, list3[2].Position));
                                layout.Edges.Add(new Edge(list3[2].Position, list3[0].Position));
                                layout.ContactEdges.Add(new Edge(list3[0].Position, list3[1].Position));
                                layout.ContactEdges.Add(new Edge(list3[1].Position, list3[2].Position));
                                layout.ContactEdges.Add(new Edge(list3[2].Position, list3[0].Position));
                                layout.FullMask = 7;
                                break;
                            }
                        }
                        // The normal comes from the first triangle only; for a quad that is start,
                        // corner1, corner2. Since every quad here is planar, one normal serves
                        // both triangles. Its sign follows the winding order and CrossWith.
                        SingleVector3 side1 = list3[1].Position.ToSingleVector() - list3[0].Position.ToSingleVector();
                        SingleVector3 side2 = list3[2].Position.ToSingleVector() - list3[0].Position.ToSingleVector();
                        SingleVector3 normal = side1.CrossWith(side2);
                        normal.Normalize();
                        layout.Normal = normal;
                        // Builds an orthonormal frame from AxisV and the normal. The tangent is AxisV
                        // × normal, then Binormal is rebuilt as normal × tangent so that it is exactly
                        // perpendicular even on sloped faces. NegTangent and NegBinormal are the negated axes.
                        layout.Binormal = layout.AxisV.ToSingleVector();
                        SingleVector3 tangent = SingleVector3.Cross(layout.Binormal, layout.Normal);
                        tangent.Normalize();
                        layout.Binormal = SingleVector3.Cross(layout.Normal, tangent);
                        layout.Binormal.Normalize();
                        layout.Tangent = tangent;
                        layout.NegTangent = -layout.Tangent;
                        layout.NegBinormal = -layout.Binormal;
                        // For a triangle, Center is a quarter of vertex 0 plus a quarter of vertex
                        // 2 plus half of vertex 1. For face 0 with shape 1, the vertices (0,0,1),
                        // (0,1,1), (0,0,0) give the midpoint (0,0,0.5) and then the Center
                        // (0,0.5,0.75).
                        if (list3.Count == 3) {
                            SingleVector3 midpoint = list3[0].Position.ToSingleVector() + side2 * 0.5f;
                            layout.Center = midpoint + (list3[1].Position.ToSingleVector() - midpoint) * 0.5f;
                        } else {
                            // For a quad, Center is halfway along the diagonal from the start to
                            // corner2, which is the middle of a parallelogram. The full face 0
                            // gives (0,0.5,0.5).
                            layout.Center = list3[0].Position.ToSingleVector() + side2 * 0.5f;
                        }
                        // LiftedCenter sits 0.05 off the face along its normal. OutsidePoint then steps outward by
                        // 0.1 until it leaves the unit cube, with a margin of 0.01. The loop only
                        // ends if the normal is nonzero.
                        layout.LiftedCenter = layout.Center + layout.Normal * 0.05f;
                        layout.OutsidePoint = layout.LiftedCenter;
                        while (true) {
                            if (layout.OutsidePoint.X < -0.01 || layout.OutsidePoint.X > 1.01 || layout.OutsidePoint.Y < -0.01 || layout.OutsidePoint.Y > 1.01 || layout.OutsidePoint.Z < -0.01 || layout.OutsidePoint.Z > 1.01) {
                                break;
                            }
                            layout.OutsidePoint += layout.Normal * 0.1f;
                        }
                        // list3 holds three entries per triangle, so quads yield two triangles and
                        // cut faces one, all carrying the face normal.
                        for (int num = 0; num < list3.Count; num += 3) {
                            Triangle triangle = new Triangle();
                            triangle.VertexA = list3[num].Position.ToSingleVector();
                            triangle.VertexB = list3[num + 1].Position.ToSingleVector();
                            triangle.VertexC = list3[num + 2].Position.ToSingleVector();
                            triangle.Normal = normal;
                            list2.Add(triangle);
                            list.Add(triangle);
                        }
                        layout.Triangles = list2.ToArray();
                        // Vertices keeps list3 as it is, so a quad stores six entries, with the
                        // start and corner2 each appearing twice.
                        layout.Vertices = list3.ToArray();
                    }
                }
                tile.Details = list.ToArray();
            }
        }
    }
}
