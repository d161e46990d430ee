/*
 * Builds the vegetation and decoration vertex lists for one chunk column and uploads them to the
 * object's overlay buffers. BuildChunkMesh makes two passes over chunks 31 down to 0. The first
 * pass sends kind-31 cells to the ground, cube-face or thin-block builders according to their
 * value. The second pass sends faces of visible cells to the cross-plant and plant-decoration
 * builders. Each builder fills four CellData corners, packs their positions through
 * EncodeVertexPosition or EncodeVertexCorner, and appends them with AddQuad to a shared
 * TileTable.Meshes list. Random shapes come from noise keyed on cell coordinates, so a rebuild
 * repeats the same geometry. The remaining helpers read chunk bytes after passing the position
 * through WrapToChunk.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using WinForms = System.Windows.Forms;
using System.Collections.Concurrent;
using System.Drawing.Imaging;

public sealed partial class MainGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Splits each coordinate into a whole part stored offset by 32 and a fraction stored in steps
    /// of 1/256. X and Z fractions go to Value11 and Value12, and the Y fraction goes to Value4.
    /// For example, X = 3.75 gives Value1 = 35 and Value11 = 192, and X = -1.25 floors to -2,
    /// giving Value1 = 30 and Value11 = 192. Whole parts outside -32..223 wrap modulo 256 in the
    /// default unchecked context.
    /// </summary>
    private void EncodeVertexPosition(ref CellData vertex, SingleVector3 relpos)
    {
        int x = (int)Math.Floor(relpos.X), y = (int)Math.Floor(relpos.Y), z = (int)Math.Floor(relpos.Z);
        vertex.Value1 = (byte)(x + 32); vertex.Value2 = (byte)(y + 32); vertex.Value3 = (byte)(z + 32);
        vertex.Value11 = (byte)((relpos.X - x) * 256);
        vertex.Value12 = (byte)((relpos.Z - z) * 256);
        vertex.Value4 = (byte)((relpos.Y - y) * 256);
    }

    /// <summary>
    /// Packs the position, then maps each texpos component from -1..1 to a byte with ×127 + 127,
    /// rounding by the added 0.5. So -0.5 becomes 64, 0 becomes 127, 0.5 becomes 191 and 1 becomes
    /// 254.
    /// </summary>
    private void EncodeVertexCorner(ref CellData vertex, SingleVector3 relpos, SingleVector3 texpos)
    {
        EncodeVertexPosition(ref vertex, relpos);
        vertex.Value13 = (byte)(texpos.X * 127 + 127 + 0.5f);
        vertex.Value14 = (byte)(texpos.Y * 127 + 127 + 0.5f);
        vertex.Value15 = (byte)(texpos.Z * 127 + 127 + 0.5f);
    }

    /// <summary>
    /// Emits one quad at the cell centre. All four corners share a single packed position and
    /// differ only in their atlas coordinates and in the corner vector packed into Value13–15.
    /// </summary>
    public void AddGroundQuad(EntityRecord entity, BlockPosition abspos, FaceData face, FaceData below, TintedItem info, bool bright)
    {
        CellData v0 = new CellData();
        CellData v1 = new CellData();
        CellData v2 = new CellData();
        CellData v3 = new CellData();

        // Atlas corners run (L, M), (L, M+1), (L+1, M+1), (L+1, M) from BaseLevel and BaseLimit. A
        // base value of 255 wraps to 0 when the +1 is cast to byte.
        v0.Value9 = info.BaseLevel; v0.Value10 = info.BaseLimit;
        v1.Value9 = info.BaseLevel; v1.Value10 = (byte)(info.BaseLimit + 1);
        v2.Value9 = (byte)(info.BaseLevel + 1); v2.Value10 = (byte)(info.BaseLimit + 1);
        v3.Value9 = (byte)(info.BaseLevel + 1); v3.Value10 = info.BaseLimit;

        // These ±0.5 corner offsets lie in the XY plane and are never added to the position. They
        // travel only through the texpos channel, so vv0 packs to (191, 64, 127).
        SingleVector3 vv0 = new SingleVector3(0.5f, -0.5f, 0);
        SingleVector3 vv1 = new SingleVector3(0.5f, 0.5f, 0);
        SingleVector3 vv2 = new SingleVector3(-0.5f, 0.5f, 0);
        SingleVector3 vv3 = new SingleVector3(-0.5f, -0.5f, 0);

        // Places the shared position at the middle of the cell by adding 0.5 on every axis.
        SingleVector3 relpos2 = entity.Header.ToVector3();
        relpos2 += new SingleVector3(0.5f, 0.5f, 0.5f);

        EncodeVertexCorner(ref v0, relpos2, vv0);
        EncodeVertexCorner(ref v1, relpos2, vv1);
        EncodeVertexCorner(ref v2, relpos2, vv2);
        EncodeVertexCorner(ref v3, relpos2, vv3);

        // Meshes[1] is the list BuildChunkMesh uploads into Overlays[1].
        AddQuad(v0, v1, v2, v3, TileTable.Meshes[1]);
    }

    /// <summary>
    /// Builds one sprite quad. Value9/10 carry a unit 0–1 corner square, Value27/28 carry the atlas
    /// tile corners, and Value29/30 carry one tile shared by all four corners. Its half-width,
    /// height and horizontal jitter all come from plantShapeNoise sampled at the cell, and the quad
    /// is appended to the caller's list.
    /// </summary>
    public void AddPlantSprites(EntityRecord entity, BlockPosition abspos, FaceData face, TaggedRecord info, CellList mesh)
    {
        CellData v0 = new CellData();
        CellData v1 = new CellData();
        CellData v2 = new CellData();
        CellData v3 = new CellData();

        v0.Value9 = 0; v0.Value10 = 0;
        v1.Value9 = 0; v1.Value10 = 1;
        v2.Value9 = 1; v2.Value10 = 1;
        v3.Value9 = 1; v3.Value10 = 0;

        v0.Value27 = info.BaseLevel; v0.Value28 = info.BaseLimit;
        v1.Value27 = info.BaseLevel; v1.Value28 = (byte)(info.BaseLimit + 1);
        v2.Value27 = (byte)(info.BaseLevel + 1); v2.Value28 = (byte)(info.BaseLimit + 1);
        v3.Value27 = (byte)(info.BaseLevel + 1); v3.Value28 = info.BaseLimit;

        v0.Value29 = (byte)(info.BaseLevel + 1); v0.Value30 = info.BaseLimit;
        v1.Value29 = (byte)(info.BaseLevel + 1); v1.Value30 = info.BaseLimit;
        v2.Value29 = (byte)(info.BaseLevel + 1); v2.Value30 = info.BaseLimit;
        v3.Value29 = (byte)(info.BaseLevel + 1); v3.Value30 = info.BaseLimit;

        // Takes the low 8 bits of a hash of the cell coordinates and gives the same value to all
        // four corners, so the value depends only on the position.
        byte strength = (byte)(plantShapeNoise.Hash3((int)entity.Header.X, (int)entity.Header.Y, (int)entity.Header.Z) & 255);
        v0.Value31 = strength;
        v1.Value31 = strength;
        v2.Value31 = strength;
        v3.Value31 = strength;

        // The half-width is 0.75 plus 0.24 times the noise sample; a sample of 0.5 gives w = 0.87,
        // so the corners are ±0.87.
        float w = 0.75f + plantShapeNoise.Sample3DLinear((float)entity.Header.X, (float)entity.Header.Y, (float)entity.Header.Z) * 0.24f;
        SingleVector3 vv0 = new SingleVector3(w, -w, 0);
        SingleVector3 vv1 = new SingleVector3(w, w, 0);
        SingleVector3 vv2 = new SingleVector3(-w, w, 0);
        SingleVector3 vv3 = new SingleVector3(-w, -w, 0);

        SingleVector3 relpos2 = entity.Header.ToVector3();
        // Lifts the shared centre by twice the half-width, for example 1.74 when w = 0.87.
        relpos2 += new SingleVector3(0.5f, w * 2, 0.5f);
        // The X and Z jitter sample the noise at (X, Z) with third coordinates 1 and 2, so the two
        // offsets differ; each is scaled by 0.25.
        relpos2.X += plantShapeNoise.Sample3DLinear((float)entity.Header.X, (float)entity.Header.Z, 1f) * 0.25f;
        relpos2.Z += plantShapeNoise.Sample3DLinear((float)entity.Header.X, (float)entity.Header.Z, 2f) * 0.25f;

        EncodeVertexCorner(ref v0, relpos2, vv0);
        EncodeVertexCorner(ref v1, relpos2, vv1);
        EncodeVertexCorner(ref v2, relpos2, vv2);
        EncodeVertexCorner(ref v3, relpos2, vv3);

        AddQuad(v0, v1, v2, v3, mesh);
    }

    /// <summary>
    /// Emits two stacked horizontal squares for one cell, both rotated with the same tilt and yaw
    /// and shifted by the same jitter. Every random seed uses abspos.X and abspos.Z with a fixed
    /// middle argument, so all heights in one column get the same shape. Both quads go to
    /// Meshes[0].
    /// </summary>
    private void AddCubeFaces(EntityRecord entity, BlockPosition abspos, FaceData face, FaceData below, TintedItem info, bool bright)
    {
        CellData v0 = new CellData();
        CellData v1 = new CellData();
        CellData v2 = new CellData();
        CellData v3 = new CellData();

        // Value1–4, 11 and 12 written in these blocks are replaced by EncodeVertexPosition further
        // down. Only Value8, Value9/10 and Value13–15 keep what is set here.
        v0.Value1 = (byte)entity.Header.X; v0.Value2 = (byte)(entity.Header.Y + 1); v0.Value3 = (byte)entity.Header.Z; v0.Value4 = 0;
        v0.Value9 = info.BaseLevel; v0.Value10 = info.BaseLimit;
        v0.Value11 = 0; v0.Value12 = 0; v0.Value8 = 0;
        v0.Value13 = 0; v0.Value14 = 1; v0.Value15 = 0;

        v1.Value1 = (byte)entity.Header.X; v1.Value2 = (byte)(entity.Header.Y + 1); v1.Value3 = (byte)(entity.Header.Z + 1); v1.Value4 = 0;
        v1.Value9 = info.BaseLevel; v1.Value10 = (byte)(info.BaseLimit + 1);
        v1.Value11 = 0; v1.Value12 = 0; v1.Value8 = 0;
        v1.Value13 = 0; v1.Value14 = 1; v1.Value15 = 0;

        v2.Value1 = (byte)(entity.Header.X + 1); v2.Value2 = (byte)(entity.Header.Y + 1); v2.Value3 = (byte)(entity.Header.Z + 1); v2.Value4 = 1;
        v2.Value9 = (byte)(info.BaseLevel + 1); v2.Value10 = (byte)(info.BaseLimit + 1);
        v2.Value11 = 0; v2.Value12 = 0; v2.Value8 = 0;
        v2.Value13 = 0; v2.Value14 = 1; v2.Value15 = 0;

        v3.Value1 = (byte)(entity.Header.X + 1); v3.Value2 = (byte)(entity.Header.Y + 1); v3.Value3 = (byte)entity.Header.Z; v3.Value4 = 1;
        v3.Value9 = (byte)(info.BaseLevel + 1); v3.Value10 = info.BaseLimit;
        v3.Value11 = 0; v3.Value12 = 0; v3.Value8 = 0;
        v3.Value13 = 0; v3.Value14 = 1; v3.Value15 = 0;

        // Each corner takes the light of the matching face corner. The second quad reuses these
        // colours because they are not set again.
        SetVertexColors(ref v0, ref face.Corner0);
        SetVertexColors(ref v1, ref face.Corner1);
        SetVertexColors(ref v2, ref face.Corner2);
        SetVertexColors(ref v3, ref face.Corner3);

        // A unit square centred on the origin in the XZ plane.
        SingleVector3 vv0 = new SingleVector3(-0.5f, 0, -0.5f);
        SingleVector3 vv1 = new SingleVector3(-0.5f, 0, 0.5f);
        SingleVector3 vv2 = new SingleVector3(0.5f, 0, 0.5f);
        SingleVector3 vv3 = new SingleVector3(0.5f, 0, -0.5f);
        // Yaw is the random value ×360, and tilt is ×60 − 30, so 0.25 gives -15 degrees. Scale is
        // ×0.5 + 0.5, so 0.5 gives 0.75. The middle arguments 1, 2 and 10 only keep the three
        // values apart.
        float xr = plantShapeNoise.Random3(abspos.X, 1, abspos.Z) * 360;
        float xry = plantShapeNoise.Random3(abspos.X, 2, abspos.Z) * 60 - 30;
        float s = plantShapeNoise.Random3(abspos.X, 10, abspos.Z) * 0.5f + 0.5f;
        // Scaling comes before the lift of 1, so only the footprint shrinks; the lift comes before
        // both rotations, so they act on the raised corners.
        vv0 *= s;
        vv1 *= s;
        vv2 *= s;
        vv3 *= s;
        vv0.Y += 1;
        vv1.Y += 1;
        vv2.Y += 1;
        vv3.Y += 1;
        vv0.RotateDegrees(xry, 0, 0);
        vv1.RotateDegrees(xry, 0, 0);
        vv2.RotateDegrees(xry, 0, 0);
        vv3.RotateDegrees(xry, 0, 0);
        vv0.RotateDegrees(0, xr, 0);
        vv1.RotateDegrees(0, xr, 0);
        vv2.RotateDegrees(0, xr, 0);
        vv3.RotateDegrees(0, xr, 0);
        // The jitter is ×0.5 − 0.25 on X and Z from plantOffsetNoise, which is ±0.25 for values in
        // 0..1. The base-centre of the cell is then added to it.
        SingleVector3 tv = new SingleVector3(
                     plantOffsetNoise.Random3(abspos.X, 1, abspos.Z) * 0.5f - 0.25f,
                     0,
                     plantOffsetNoise.Random3(abspos.X, 2, abspos.Z) * 0.5f - 0.25f);
        SingleVector3 relpos2 = new SingleVector3(entity.Header.X + 0.5f, (float)entity.Header.Y, entity.Header.Z + 0.5f);
        tv += relpos2;
        // BuildChunkMesh sets bright when the cell below has no face at index 1 but has one at
        // index 6. In that case the whole plant sinks by half a block.
        if (bright) tv.Y -= 0.5f;
        vv0 += tv;
        vv1 += tv;
        vv2 += tv;
        vv3 += tv;

        EncodeVertexPosition(ref v0, vv0);
        EncodeVertexPosition(ref v1, vv1);
        EncodeVertexPosition(ref v2, vv2);
        EncodeVertexPosition(ref v3, vv3);

        AddQuad(v0, v1, v2, v3, TileTable.Meshes[0]);

        // The second square is unscaled and gets its own tilt seeded with 3. It is raised 0.6 and
        // then given the same tilt and yaw as the first, so the two lean together.
        vv0 = new SingleVector3(-0.5f, 0, -0.5f);
        vv1 = new SingleVector3(-0.5f, 0, 0.5f);
        vv2 = new SingleVector3(0.5f, 0, 0.5f);
        vv3 = new SingleVector3(0.5f, 0, -0.5f);
        float xrx = plantShapeNoise.Random3(abspos.X, 3, abspos.Z) * 60 - 30;
        vv0.RotateDegrees(xrx, 0, 0);
        vv1.RotateDegrees(xrx, 0, 0);
        vv2.RotateDegrees(xrx, 0, 0);
        vv3.RotateDegrees(xrx, 0, 0);
        vv0.Y += 0.6f;
        vv1.Y += 0.6f;
        vv2.Y += 0.6f;
        vv3.Y += 0.6f;
        vv0.RotateDegrees(xry, 0, 0);
        vv1.RotateDegrees(xry, 0, 0);
        vv2.RotateDegrees(xry, 0, 0);
        vv3.RotateDegrees(xry, 0, 0);
        vv0.RotateDegrees(0, xr, 0);
        vv1.RotateDegrees(0, xr, 0);
        vv2.RotateDegrees(0, xr, 0);
        vv3.RotateDegrees(0, xr, 0);
        vv0 += tv;
        vv1 += tv;
        vv2 += tv;
        vv3 += tv;

        EncodeVertexPosition(ref v0, vv0);
        EncodeVertexPosition(ref v1, vv1);
        EncodeVertexPosition(ref v2, vv2);
        EncodeVertexPosition(ref v3, vv3);

        // The second quad uses fixed atlas tiles, columns 0–1 and rows 6–7, rather than the cell's
        // info tile.
        v0.Value9 = (byte)0; v0.Value10 = (byte)6;
        v1.Value9 = (byte)0; v1.Value10 = (byte)7;
        v2.Value9 = (byte)1; v2.Value10 = (byte)7;
        v3.Value9 = (byte)1; v3.Value10 = (byte)6;

        AddQuad(v0, v1, v2, v3, TileTable.Meshes[0]);
    }

    /// <summary>
    /// Emits an upright quad of width 2 standing at the jittered cell base, with its height chosen
    /// by interior. A second quad at 90 degrees is added when cxind is below 2, which makes an X
    /// shape in plan view. Only the top corners are tilted, so the base stays fixed.
    /// </summary>
    private void AddThinBlockParts(EntityRecord entity, BlockPosition abspos, FaceData face, FaceData below, int interior, TintedItem info, bool bright, int cxind)
    {
        VertexChannels c0 = face.Corner0;
        VertexChannels c1 = face.Corner1;
        VertexChannels c2 = face.Corner2;
        VertexChannels c3 = face.Corner3;

        CellData v0 = new CellData();
        CellData v1 = new CellData();
        CellData v2 = new CellData();
        CellData v3 = new CellData();

        v0.Value1 = (byte)entity.Header.X; v0.Value2 = (byte)(entity.Header.Y + 1); v0.Value3 = (byte)entity.Header.Z; v0.Value4 = 0;
        v0.Value9 = info.BaseLevel; v0.Value10 = info.BaseLimit;
        v0.Value11 = 0; v0.Value12 = 0; v0.Value8 = 0;
        v0.Value13 = 0; v0.Value14 = 1; v0.Value15 = 0;

        v1.Value1 = (byte)entity.Header.X; v1.Value2 = (byte)(entity.Header.Y + 1); v1.Value3 = (byte)(entity.Header.Z + 1); v1.Value4 = 0;
        v1.Value9 = info.BaseLevel; v1.Value10 = (byte)(info.BaseLimit + 1);
        v1.Value11 = 0; v1.Value12 = 0; v1.Value8 = 0;
        v1.Value13 = 0; v1.Value14 = 1; v1.Value15 = 0;

        v2.Value1 = (byte)(entity.Header.X + 1); v2.Value2 = (byte)(entity.Header.Y + 1); v2.Value3 = (byte)(entity.Header.Z + 1); v2.Value4 = 1;
        v2.Value9 = (byte)(info.BaseLevel + 1); v2.Value10 = (byte)(info.BaseLimit + 1);
        v2.Value11 = 0; v2.Value12 = 0; v2.Value8 = 0;
        v2.Value13 = 0; v2.Value14 = 1; v2.Value15 = 0;

        v3.Value1 = (byte)(entity.Header.X + 1); v3.Value2 = (byte)(entity.Header.Y + 1); v3.Value3 = (byte)entity.Header.Z; v3.Value4 = 1;
        v3.Value9 = (byte)(info.BaseLevel + 1); v3.Value10 = info.BaseLimit;
        v3.Value11 = 0; v3.Value12 = 0; v3.Value8 = 0;
        v3.Value13 = 0; v3.Value14 = 1; v3.Value15 = 0;

        //Lower corners take the light of the cell below
        if (below != null)
        {
            c0.CopyFrom(below.BlendedLight);
            c3.CopyFrom(below.BlendedLight);
        }
        SetVertexColors(ref v0, ref c0);
        SetVertexColors(ref v1, ref c1);
        SetVertexColors(ref v2, ref c2);
        SetVertexColors(ref v3, ref c3);

        // A vertical quad in the XY plane: x runs -1..1 and the default height is 4. Interior
        // values other than 32–35 keep height 4 and a tilt of 0.
        SingleVector3 vv0 = new SingleVector3(-1, 0, 0);
        SingleVector3 vv1 = new SingleVector3(-1, 4, 0);
        SingleVector3 vv2 = new SingleVector3(1, 4, 0);
        SingleVector3 vv3 = new SingleVector3(1, 0, 0);
        // The scale is ×0.1 + 0.9, so 0.5 gives 0.95.
        float s = plantShapeNoise.Random3(abspos.X, 10, abspos.Z) * 0.1f + 0.9f;
        float tilt = 0;

        // With s = 0.95, interior 32 or 34 gives a top at 1.9 and stretches the atlas one tile
        // tall (BaseLimit+1). Interior 33 or 35 gives 3.8 and two tiles (BaseLimit+2).
        switch (interior)
        {
            case 32:
            case 34:
                vv1.Y = 2 * s;
                vv2.Y = 2 * s;
                v1.Value10 = (byte)(info.BaseLimit + 1);
                v2.Value10 = (byte)(info.BaseLimit + 1);
                tilt = 60;
                break;
            case 33:
            case 35:
                vv1.Y = 4 * s;
                vv2.Y = 4 * s;
                v1.Value10 = (byte)(info.BaseLimit + 2);
                v2.Value10 = (byte)(info.BaseLimit + 2);
                tilt = 60;
                break;
        }

        // Tilt is random × tilt − tilt/2, which spans ±30 when tilt is 60 and is exactly 0 when
        // tilt is 0. Only vv1 and vv2, the top corners, are tilted before the yaw.
        float xr = plantShapeNoise.Random3(abspos.X, 1, abspos.Z) * 360;
        float xry = plantShapeNoise.Random3(abspos.X, 2, abspos.Z) * tilt - tilt / 2;
        vv1.RotateDegrees(xry, 0, 0);
        vv2.RotateDegrees(xry, 0, 0);
        vv0.RotateDegrees(0, xr, 0);
        vv1.RotateDegrees(0, xr, 0);
        vv2.RotateDegrees(0, xr, 0);
        vv3.RotateDegrees(0, xr, 0);

        // Uses the same jitter formula and seeds as AddCubeFaces, so both builders place a plant
        // at the same spot in a given column.
        SingleVector3 tv = new SingleVector3(
                     plantOffsetNoise.Random3(abspos.X, 1, abspos.Z) * 0.5f - 0.25f,
                     0,
                     plantOffsetNoise.Random3(abspos.X, 2, abspos.Z) * 0.5f - 0.25f);
        SingleVector3 relpos2 = new SingleVector3(entity.Header.X + 0.5f, (float)entity.Header.Y, entity.Header.Z + 0.5f);
        tv += relpos2;
        if (bright) tv.Y -= 0.5f;
        vv0 += tv;
        vv1 += tv;
        vv2 += tv;
        vv3 += tv;

        EncodeVertexPosition(ref v0, vv0);
        EncodeVertexPosition(ref v1, vv1);
        EncodeVertexPosition(ref v2, vv2);
        EncodeVertexPosition(ref v3, vv3);

        // Value27 is 0 on the bottom corners and 128 on the top ones. The plant quads further down
        // use the same pattern.
        v0.Value27 = 0;
        v1.Value27 = 128;
        v2.Value27 = 128;
        v3.Value27 = 0;

        // The second quad below reuses v0..v3, so it keeps this quad's colours, atlas coordinates
        // and Value27 unless the switch rewrites them.
        AddQuad(v0, v1, v2, v3, TileTable.Meshes[0]);

        // cxind is the column's SkyLightSum as passed by BuildChunkMesh.
        if (cxind < 2)
        {
            // The default height here is 2, but interior 32–35 replace it with the same scaled
            // heights as the first quad.
            vv0 = new SingleVector3(-1, 0, 0);
            vv1 = new SingleVector3(-1, 2, 0);
            vv2 = new SingleVector3(1, 2, 0);
            vv3 = new SingleVector3(1, 0, 0);

            switch (interior)
            {
                case 32:
                case 34:
                    vv1.Y = 2 * s;
                    vv2.Y = 2 * s;
                    v1.Value10 = (byte)(info.BaseLimit + 1);
                    v2.Value10 = (byte)(info.BaseLimit + 1);
                    break;
                case 33:
                case 35:
                    vv1.Y = 4 * s;
                    vv2.Y = 4 * s;
                    v1.Value10 = (byte)(info.BaseLimit + 2);
                    v2.Value10 = (byte)(info.BaseLimit + 2);
                    break;
            }

            vv1.RotateDegrees(xry, 0, 0);
            vv2.RotateDegrees(xry, 0, 0);
            // Adding 90 to the same yaw turns this quad across the first one.
            vv0.RotateDegrees(0, xr + 90f, 0);
            vv1.RotateDegrees(0, xr + 90f, 0);
            vv2.RotateDegrees(0, xr + 90f, 0);
            vv3.RotateDegrees(0, xr + 90f, 0);
            vv0 += tv;
            vv1 += tv;
            vv2 += tv;
            vv3 += tv;

            EncodeVertexPosition(ref v0, vv0);
            EncodeVertexPosition(ref v1, vv1);
            EncodeVertexPosition(ref v2, vv2);
            EncodeVertexPosition(ref v3, vv3);

            AddQuad(v0, v1, v2, v3, TileTable.Meshes[0]);
        }
    }

    /// <summary>
    /// Rebuilds the column's plant meshes from scratch. It clears the shared list, runs the two
    /// collection passes, and finally uploads the lists into state.Overlays.
    /// </summary>
    public void BuildChunkMesh(CellGrid grid, ChunkContext context, ObjectState state)
    {
        TileTable.Meshes[0].Clear();
        TileTable.Meshes[0].Clear();

        // Walks chunk slots 31 down to 0, skipping empty slots and chunks without entries.
        for (int index = 31; index >= 0; index--)
        {
            TileChunk chunk = context.Column.GetChunk(index);
            if (chunk == null || chunk.Entries == null) continue;
            for (int i = 0; i < chunk.Entries.Length; i++)
            {
                EntityRecord entity = chunk.Entries[i];
                // Only kind-31 cells with entries are used. Their face at index 1 must exist and
                // must not already carry the current passStamp.
                if (entity == null || entity.Cell.GetKind() != 31 || entity.Entries == null) continue;
                FaceData face = entity.Entries[1];
                if (face == null || face.Stamp == passStamp) continue;

                // Turns the chunk-local header into world voxel coordinates, which seed all the
                // per-position noise.
                BlockPosition abspos = ToVoxelPosition(context.Column.ChunkKey, entity.Header);
                int type = entity.Cell.GetValue();
                TintedItem info = BlockTextures[type];
                byte belowKind = 0;
                EntityRecord below;
                bool bright = false;
                FaceData belowFace = null;
                // Looks up the block directly below. Its face at index 1 is preferred; when that
                // is missing, index 6 is used and the plant is marked bright.
                ReadBlockState(abspos + IntVector3.Down, out belowKind, out below);
                if (below != null && below.Entries != null)
                {
                    belowFace = below.Entries[1];
                    if (belowFace == null)
                    {
                        belowFace = below.Entries[6];
                        if (belowFace != null) bright = true;
                    }
                }

                // Values 32–35 become thin upright parts, 1–3 become stacked squares and 51
                // becomes a ground quad. Any other value adds nothing.
                switch (type)
                {
                    case 32:
                    case 33:
                    case 34:
                    case 35:
                        AddThinBlockParts(entity, abspos, face, belowFace, type, info, bright, (int)context.Column.SkyLightSum);
                        break;
                    case 1:
                    case 2:
                    case 3:
                        AddCubeFaces(entity, abspos, face, belowFace, info, bright);
                        break;
                    case 51:
                        AddGroundQuad(entity, abspos, face, belowFace, info, bright);
                        break;
                }
            }
        }

        // The second pass walks the same chunks and keeps cells of a known kind whose face is
        // visible for their value.
        for (int index = 31; index >= 0; index--)
        {
            TileChunk chunk = context.Column.GetChunk(index);
            if (chunk == null || chunk.Entries == null) continue;
            for (int i = 0; i < chunk.Entries.Length; i++)
            {
                EntityRecord entity = chunk.Entries[i];
                if (entity == null || !CellInfo.IsKnownKind(entity.Cell.GetKind()) || !IsFaceVisible(entity.Cell.GetKind(), entity.Cell.GetValue()) || entity.Entries == null) continue;
                // Reads density from the grid at the cell's X and Z and passes it on to each
                // decoration builder.
                float density = grid.CellAt(entity.Header.X, entity.Header.Z).detail;
                for (int faceIndex = 0; faceIndex < entity.Entries.Length; faceIndex++)
                {
                    // Visits every face index that has both a layout for the cell's kind and a
                    // non-null face.
                    BlendLayout layout = FindBlock(entity.Cell.GetKind(), (byte)faceIndex);
                    if (layout == null) continue;
                    FaceData face = entity.Entries[faceIndex];
                    if (face == null) continue;

                    switch (entity.Cell.GetValue())
                    {
                        case 5:
                        case 9:
                        case 37:
                        case 38:
                        case 42:
                            {
                                bool visible = true;
                                // When SkyLightSum is 2 or more, cells with an odd coordinate sum
                                // are skipped, giving a checkerboard. For example, (1,0,0) is
                                // skipped and (1,1,0) is kept.
                                if (context.Column.SkyLightSum >= 2 && ((entity.Header.X + entity.Header.Y + entity.Header.Z) & 1) == 1) visible = false;
                                if (visible) AddCrossPlantQuads(context.Column, entity, face, faceIndex, density);
                                break;
                            }
                        case 40:
                            AddPlantDecoration(context.Column, entity, face, faceIndex, density);
                            break;
                    }
                }
            }
        }

        // Meshes[0] goes to Overlays[4], Meshes[1] to Overlays[1] and Meshes[2] to Overlays[0].
        UploadVertices(ref state.Overlays[4], TileTable.Meshes[0].GetItems(), TileTable.Meshes[0].GetCount());
        UploadVertices(ref state.Overlays[1], TileTable.Meshes[1].GetItems(), TileTable.Meshes[1].GetCount());
        UploadVertices(ref state.Overlays[0], TileTable.Meshes[2].GetItems(), TileTable.Meshes[2].GetCount());
    }

    /// <summary>
    /// On a qualifying face it adds one decoration quad shifted 0.25 along the tangent. A second
    /// quad, using variant 1 and shifted along NegTangent, is added only when the column's
    /// SkyLightSum is below 2.
    /// </summary>
    private void AddPlantDecoration(ChunkColumn column, EntityRecord entity, FaceData face, int faceIndex, float density)
    {
        BlockPosition abspos = ToVoxelPosition(column.ChunkKey, entity.Header);
        byte neighborAbove = GetBlockType(abspos + IntVector3.Up);
        bool flgHasCover = true;
        // On face index 1, any non-zero block type directly above suppresses the decoration.
        if (faceIndex == 1 && neighborAbove != 0) flgHasCover = false;
        BlendLayout layout = FindBlock(entity.Cell.GetKind(), (byte)faceIndex);
        // Only faces whose normal is not mostly downward qualify. A side normal (1,0,0) gives a
        // dot of 0 and passes, while (0,-1,0) gives -1 and fails.
        if (layout.Normal.Dot(SingleVector3.Up) > -0.1)
        {
            if (flgHasCover)
            {
                AddPlantQuad(column, entity, face, faceIndex, density, 0, layout.Tangent * 0.25f);

                if (column.SkyLightSum < 2)
                    AddPlantQuad(column, entity, face, faceIndex, density, 1, layout.NegTangent * 0.25f);
            }
        }
    }

    /// <summary>
    /// Builds a 4×4 quad (x -2..2, z 0..4) with its normal. Both are rotated by roll, then tilt,
    /// then yaw, and mapped into the face frame. The quad is then placed at the cell plus the
    /// layout centre, half the binormal and the caller's offset. The variant argument feeds
    /// Random4, so each variant gets different angles.
    /// </summary>
    private void AddPlantQuad(ChunkColumn column, EntityRecord entity, FaceData face, int faceIndex, float density, int variant, SingleVector3 offset)
    {
        BlockPosition abspos = ToVoxelPosition(column.ChunkKey, entity.Header);
        BlendLayout layout = FindBlock(entity.Cell.GetKind(), (byte)faceIndex);
        CellData v0 = new CellData();
        CellData v1 = new CellData();
        CellData v2 = new CellData();
        CellData v3 = new CellData();

        SingleVector3 vv0 = new SingleVector3(-2, 0, 0);
        SingleVector3 vv1 = new SingleVector3(-2, 0, 4);
        SingleVector3 vv2 = new SingleVector3(2, 0, 4);
        SingleVector3 vv3 = new SingleVector3(2, 0, 0);
        SingleVector3 normal = new SingleVector3(0, 1, 0);
        // The normal's length is Material/255. A Material of 255 gives a unit vector, and 0 gives
        // a zero vector that packs to 127 per component.
        normal *= face.Material / 255f;

        // Uses fixed atlas tiles in columns 7–8 and rows 5–6.
        v2.Value9 = 7; v2.Value10 = 5;
        v3.Value9 = 7; v3.Value10 = 6;
        v0.Value9 = 8; v0.Value10 = 6;
        v1.Value9 = 8; v1.Value10 = 5;

        SingleVector3 binormal = layout.Binormal;
        SingleVector3 tangent = layout.Tangent;
        SingleVector3 up = layout.Normal;

        // Roll is (r×2 − 1)×20, which is ±20 degrees; tilt is r×20, from 0 to 20; yaw is ±5.
        float zr = (plantShapeNoise.Random4(abspos.X, abspos.Y, abspos.Z, variant) * 2 - 1) * 20;
        float xr = plantTiltNoise.Random4(abspos.X, abspos.Y, abspos.Z, variant) * 20;
        float yr = (plantOffsetNoise.Random4(abspos.X, abspos.Y, abspos.Z, variant) * 2 - 1) * 5;

        vv0.RotateDegrees(0, 0, zr);
        vv1.RotateDegrees(0, 0, zr);
        vv2.RotateDegrees(0, 0, zr);
        vv3.RotateDegrees(0, 0, zr);
        normal.RotateDegrees(0, 0, zr);
        vv0.RotateDegrees(xr, 0, 0);
        vv1.RotateDegrees(xr, 0, 0);
        vv2.RotateDegrees(xr, 0, 0);
        vv3.RotateDegrees(xr, 0, 0);
        normal.RotateDegrees(xr, 0, 0);
        vv0.RotateDegrees(0, yr, 0);
        vv1.RotateDegrees(0, yr, 0);
        vv2.RotateDegrees(0, yr, 0);
        vv3.RotateDegrees(0, yr, 0);
        normal.RotateDegrees(0, yr, 0);
        // Maps into the face frame with the rows tangent, normal, binormal. AddCrossPlantQuads
        // instead passes the face normal as the third row.
        vv0.TransformByRows(tangent, up, binormal);
        vv1.TransformByRows(tangent, up, binormal);
        vv2.TransformByRows(tangent, up, binormal);
        vv3.TransformByRows(tangent, up, binormal);
        normal.TransformByRows(tangent, up, binormal);

        vv0 += entity.Header.ToVector3();
        vv1 += entity.Header.ToVector3();
        vv2 += entity.Header.ToVector3();
        vv3 += entity.Header.ToVector3();
        vv0 += layout.Center + layout.Binormal * 0.5f + offset;
        vv1 += layout.Center + layout.Binormal * 0.5f + offset;
        vv2 += layout.Center + layout.Binormal * 0.5f + offset;
        vv3 += layout.Center + layout.Binormal * 0.5f + offset;

        EncodeVertexCorner(ref v0, vv0, normal);
        EncodeVertexCorner(ref v1, vv1, normal);
        EncodeVertexCorner(ref v2, vv2, normal);
        EncodeVertexCorner(ref v3, vv3, normal);

        // All four corners take the light of face corner 1, so the quad is evenly lit.
        SetVertexColors(ref v0, ref face.Corner1);
        SetVertexColors(ref v1, ref face.Corner1);
        SetVertexColors(ref v2, ref face.Corner1);
        SetVertexColors(ref v3, ref face.Corner1);

        v0.Value27 = 0;
        v1.Value27 = 128;
        v2.Value27 = 128;
        v3.Value27 = 0;

        AddQuad(v0, v1, v2, v3, TileTable.Meshes[0]);
    }

    /// <summary>
    /// Builds a 2×2 quad (x -1..1, z 0..2) from the atlas tile of the block type's first face. It
    /// is rotated and placed at the cell plus the layout centre, with no binormal or extra offset.
    /// </summary>
    private void AddCrossPlantQuads(ChunkColumn column, EntityRecord entity, FaceData face, int faceIndex, float density)
    {
        BlockPosition abspos = ToVoxelPosition(column.ChunkKey, entity.Header);
        BlendLayout layout = FindBlock(entity.Cell.GetKind(), (byte)faceIndex);
        CellData v0 = new CellData();
        CellData v1 = new CellData();
        CellData v2 = new CellData();
        CellData v3 = new CellData();

        SingleVector3 vv0 = new SingleVector3(-1, 0, 0);
        SingleVector3 vv1 = new SingleVector3(-1, 0, 2);
        SingleVector3 vv2 = new SingleVector3(1, 0, 2);
        SingleVector3 vv3 = new SingleVector3(1, 0, 0);
        SingleVector3 normal = new SingleVector3(0, 1, 0);
        normal *= face.Material / 255f;

        BlockType type = blockTypes[(int)entity.Cell.GetValue()];
        // The atlas corners start at the tile origin on v2 and reach +1 on both axes at v0.
        v2.Value9 = type.Faces[0].Primary.OffsetX; v2.Value10 = type.Faces[0].Primary.OffsetY;
        v3.Value9 = type.Faces[0].Primary.OffsetX; v3.Value10 = (byte)(type.Faces[0].Primary.OffsetY + 1);
        v0.Value9 = (byte)(type.Faces[0].Primary.OffsetX + 1); v0.Value10 = (byte)(type.Faces[0].Primary.OffsetY + 1);
        v1.Value9 = (byte)(type.Faces[0].Primary.OffsetX + 1); v1.Value10 = type.Faces[0].Primary.OffsetY;

        SingleVector3 up = layout.Normal;
        SingleVector3 tangent = layout.Tangent;
        SingleVector3 axis = layout.Binormal;

        // Value 42 narrows the roll from ±45 to ±5 degrees, while tilt and yaw keep a range of 30.
        float tiltRange = 30;
        float yawRange = 30;
        float rollRange = 45;
        if (entity.Cell.GetValue() == 42)
        {
            tiltRange = 30;
            yawRange = 30;
            rollRange = 5;
        }

        // Tilt is r×30 + 30, so it always lies between 30 and 60 degrees. A value of 0.5 gives
        // roll 0, tilt 45 and yaw 0.
        float zr = (plantShapeNoise.Random3(abspos.X, abspos.Y, abspos.Z) * 2 - 1) * rollRange;
        float xr = plantTiltNoise.Random3(abspos.X, abspos.Y, abspos.Z) * tiltRange + 30;
        float yr = (plantOffsetNoise.Random3(abspos.X, abspos.Y, abspos.Z) * 2 - 1) * yawRange;

        vv0.RotateDegrees(0, 0, zr);
        vv1.RotateDegrees(0, 0, zr);
        vv2.RotateDegrees(0, 0, zr);
        vv3.RotateDegrees(0, 0, zr);
        normal.RotateDegrees(0, 0, zr);
        vv0.RotateDegrees(xr, 0, 0);
        vv1.RotateDegrees(xr, 0, 0);
        vv2.RotateDegrees(xr, 0, 0);
        vv3.RotateDegrees(xr, 0, 0);
        normal.RotateDegrees(xr, 0, 0);
        vv0.RotateDegrees(0, yr, 0);
        vv1.RotateDegrees(0, yr, 0);
        vv2.RotateDegrees(0, yr, 0);
        vv3.RotateDegrees(0, yr, 0);
        normal.RotateDegrees(0, yr, 0);
        vv0.TransformByRows(tangent, axis, up);
        vv1.TransformByRows(tangent, axis, up);
        vv2.TransformByRows(tangent, axis, up);
        vv3.TransformByRows(tangent, axis, up);
        normal.TransformByRows(tangent, axis, up);

        vv0 += entity.Header.ToVector3();
        vv1 += entity.Header.ToVector3();
        vv2 += entity.Header.ToVector3();
        vv3 += entity.Header.ToVector3();
        vv0 += layout.Center;
        vv1 += layout.Center;
        vv2 += layout.Center;
        vv3 += layout.Center;

        EncodeVertexCorner(ref v0, vv0, normal);
        EncodeVertexCorner(ref v1, vv1, normal);
        EncodeVertexCorner(ref v2, vv2, normal);
        EncodeVertexCorner(ref v3, vv3, normal);

        SetVertexColors(ref v0, ref face.Corner1);
        SetVertexColors(ref v1, ref face.Corner1);
        SetVertexColors(ref v2, ref face.Corner1);
        SetVertexColors(ref v3, ref face.Corner1);

        v0.Value27 = 0;
        v1.Value27 = 128;
        v2.Value27 = 128;
        v3.Value27 = 0;

        AddQuad(v0, v1, v2, v3, TileTable.Meshes[0]);
    }

    /// <summary>
    /// Rounds q×128, then puts the value divided by 128 into w and the remainder into e. For
    /// example, q = 1.5 gives 192, w = 1 and e = 64, while q = 0.999 rounds to 128, giving w = 1
    /// and e = 0.
    /// </summary>
    public void SplitUnitFloat(float q, out byte w, out byte e)
    {
        int r = (int)(q * 128f + 0.5f);
        w = (byte)(r >> 7);
        e = (byte)(r - (w << 7));
    }

    /// <summary>
    /// WrapToChunk may move the context and position to a neighbouring chunk. When it leaves the
    /// context null, the method returns true with cx = 0.
    /// </summary>
    private bool TryGetChunkByte(ChunkContext world, SByteVector abspos, out byte cx)
    {
        cx = 0;
        this.WrapToChunk(ref world, ref abspos);
        return world == null || world.Column.TryGetBlock(abspos, out cx);
    }

    /// <summary>
    /// Works the same way as TryGetChunkByte but reads two bytes. Both outputs are zeroed first, so
    /// they stay 0 when the context ends up null.
    /// </summary>
    private bool TryGetChunkBytePair(ChunkContext world, SByteVector abspos, out byte cx, out byte bits3)
    {
        bits3 = 0;
        cx = 0;

        this.WrapToChunk(ref world, ref abspos);

        return world == null || world.Column.TryGetBlockPair(abspos, out cx, out bits3);
    }

    /// <summary>
    /// Reads the four block bytes, with a missing chunk giving all zeros, and passes them to
    /// IsFaceLit with subLevel as a float.
    /// </summary>
    private bool IsLitAt(ChunkContext world, SByteVector abspos)
    {
        byte kind;
        byte value;
        byte level;
        byte subLevel;

        this.ReadChunkData(world, abspos, out kind, out value, out level, out subLevel);
        return IsFaceLit(kind, value, level, (float)subLevel);
    }

    /// <summary>
    /// All outputs start at 0, so a position whose context wraps to null reads as four zeros.
    /// </summary>
    private void ReadChunkData(ChunkContext world, SByteVector abspos, out byte kind, out byte value, out byte level, out byte subLevel)
    {
        kind = 0;
        value = 0;
        level = 0;
        subLevel = 0;

        this.WrapToChunk(ref world, ref abspos);

        if (world != null)
        {
            world.Column.GetBlockQuad(abspos, out kind, out value, out level, out subLevel);
        }
    }

    /// <summary>
    /// Returns 0 when the wrapped context is null.
    /// </summary>
    private byte GetChunkByte(ChunkContext world, SByteVector abspos)
    {
        this.WrapToChunk(ref world, ref abspos);

        if (world != null) return world.Column.GetBlockByte(abspos);
        return 0;
    }
}
