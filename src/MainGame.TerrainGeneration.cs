/*
 * Turns noise into block terrain for chunked columns. FillChunkCells samples a 33 × 33 CellGrid of
 * per-column values, using ComputeBiomeColumn when CurrentLevel is 2 and ComputeTerrainColumn
 * otherwise; FindOrCreateChunk supplies those grids and reuses ones far from the view. Blocks then
 * come either from ProcessChunkBlocks, which subdivides cubes and caches corner states in
 * cellGrid2 under the cellCount stamp, or from GenerateChunk, which fills height bands per column
 * and then carves caves with a pass-stamped cache. Both block paths read the grid's cells, so a
 * grid must be filled before its chunk is built. DiamondSquare, the Sample helpers, ShapeBlend and
 * FillWaterLevel are separate helpers.
 */
using System;

public sealed partial class MainGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Refines a square region of a flat height array in place, alternating a square step (centres)
    /// and a diamond step (edge midpoints) at ever smaller spacing.
    /// </summary>
    public void DiamondSquare(float[] map, int offsetX, int offsetZ, int size, int stride)
    {
        // step halves each pass: with size 32 the passes use 32, 16, 8, 4 and 2, and a
        // power-of-two size keeps every halfSize a whole cell.
        int step = size;
        while (step > 1)
        {
            // The last pass has step 2, whose centres and midpoints are the remaining single cells.
            int halfSize = step / 2;

            // Square step: for every step-wide square on the current lattice the four corner
            // heights are averaged for its centre. Corners at offsetX+size and offsetZ+size are
            // read, so the map must cover size+1 cells along each axis from the offset.
            for (int offx = offsetX; offx < offsetX + size; offx += step)
            {
                for (int offz = offsetZ; offz < offsetZ + size; offz += step)
                {
                    // Cells are stored row by row along x, so (x, z) sits at z*stride + x; stride
                    // must be at least offsetX+size+1.
                    float n = map[(offz) * stride + offx];
                    n += map[(offz + step) * stride + offx];
                    n += map[(offz + step) * stride + offx + step];
                    n += map[(offz) * stride + offx + step];
                    n /= 4f;

                    // Each square's centre is handed to WriteCell with its corner average before
                    // any diamond step of this pass runs.
                    WriteCell(map, offx + halfSize, offz + halfSize, stride, n);
                }
            }

            // Diamond step for the edge midpoints. These loops start at offsetX/offsetZ, like the square step.
            for (int x2 = offsetX; x2 < offsetX + size; x2 += step)
            {
                for (int z2 = offsetZ; z2 < offsetZ + size; z2 += step)
                {
                    // The four calls cover the edge midpoints at x2, z2+step, x2+step and z2; a
                    // midpoint on an edge shared by two squares is handed to AverageNeighbours
                    // once from each side.
                    AverageNeighbours(map, x2, z2 + halfSize, stride, halfSize);
                    AverageNeighbours(map, x2 + halfSize, z2 + step, stride, halfSize);
                    AverageNeighbours(map, x2 + step, z2 + halfSize, stride, halfSize);
                    AverageNeighbours(map, x2 + halfSize, z2, stride, halfSize);
                }
            }
            // Halving after both steps makes the next pass work on the gaps left by this one; the
            // loop ends once step reaches 1.
            step /= 2;
        }
    }

    /// <summary>
    /// Sums five cubic-noise octaves from heightNoise and heightNoise2 with periods from about 512
    /// down to 37 and weights 21.9, 11.1, 5, 2.6 and 1.34. The weights add to about 41.94, which
    /// bounds the result's magnitude relative to the noise. The first two octaves use slightly
    /// different x and z divisors.
    /// </summary>
    private float SampleHeight(float x, float z)
    {
        float val = heightNoise.Sample2DCubic(x / 512.32f, z / 515.77f) * 21.8989f;
        val += heightNoise.Sample2DCubic(x / 263.23f, z / 263.765f) * 11.100f;
        val += heightNoise2.Sample2DCubic(x / 157.43f, z / 157.456f) * 5.000f;
        val += heightNoise.Sample2DCubic(x / 83.0f, z / 83.0f) * 2.600f;
        val += heightNoise2.Sample2DCubic(x / 37.0f, z / 37.0f) * 1.34f;
        return val;
    }

    /// <summary>
    /// One octave of humidityNoise3 with period near 131: noise*0.5+0.5 moves [-1,1] to [0,1], then
    /// *64.78+8 gives [8, 72.78]; noise 0 gives 40.39.
    /// </summary>
    private float SampleMoistureRange(float x, float z, float d)
    {
        float mod = humidityNoise3.Sample2DCubic(x / 131.232f, z / 131.232f) * 0.5f + 0.5f;
        float prod = mod * 64.78f + 8f;
        return prod;
    }

    /// <summary>
    /// The same mapping from humidityNoise2 with period near 121 and offset 10, so [-1,1] becomes
    /// [10, 74.78] and noise 0 gives 42.39.
    /// </summary>
    private float SampleTemperature(float x, float z, float d)
    {
        float mod = humidityNoise2.Sample2DCubic(x / 121.232f, z / 121.232f) * 0.5f + 0.5f;
        float prod = mod * 64.78f + 10f;
        return prod;
    }

    /// <summary>
    /// Produces a valley mask: 0 where the summed river noise is zero, rising towards 1 away from
    /// it.
    /// </summary>
    private float SampleErosion(float x, float z)
    {
        float val = riverNoise.Sample2DCubic(x / 512f, z / 512f) * 32f;
        val += riverNoise.Sample2DCubic(x / 16.16f, z / 16.16f) * 0.81f;
        val += riverNoise.Sample2DCubic(x / 8.8f, z / 8.8f) * 0.321f;
        // 33.131 is the sum of the three weights (32 + 0.81 + 0.321), so weighted noise within
        // [-1,1] stays within [-1,1].
        val /= 33.131f;
        val = (float)Math.Abs(val);
        // 1 - (1 - |v|)^4, then squared: v = 0 gives 0, v = 0.5 gives (1 - 0.0625)^2 ≈ 0.879, v =
        // 1 gives 1, so only values near zero stay small.
        val = 1f - val;
        val *= val;
        val *= val;
        val = 1f - val;
        val *= val;
        return val;
    }

    /// <summary>
    /// Turns a value in [0,1] into a steep step towards flood: at or below the threshold flood2 the
    /// result is 0, above it the result climbs quickly to flood. hashigh moves the threshold by
    /// 0.045 per unit from 0.62; the caller here passes -1, giving 0.575.
    /// </summary>
    private static float ShapeBlend(float height, float hashigh, float flood)
    {
        float val = height;
        float flood2 = 0.62f;

        flood2 += hashigh * (0.09f / 2f);

        if (flood2 < 0f)
        {
            flood2 = 0f;
        }
        if (flood2 > 1f)
        {
            flood2 = 1f;
        }
        // Rescales so the threshold maps to 0 and 1 stays 1; anything below the threshold is
        // clamped to 0.
        val = val - flood2;
        val /= 1f - flood2;
        if (val < 0f)
        {
            val = 0f;
        }
        // 1 - (1 - val)^16: with threshold 0.575, height 0.7 gives val ≈ 0.294 and 0.706^16 ≈
        // 0.004, so the result is about 0.996 × flood.
        val = 1f - val;
        val = val * val * val * val;
        val = val * val * val * val;
        val = 1f - val;
        val *= flood;
        return val;
    }

    /// <summary>
    /// Computes one column's values for the non-biome level from shared static noise fields: a
    /// continent blend, temperature, a river mask that damps positive height octaves, rainfall,
    /// humidity, detail and three candidate heights. riverMask is added to before it is ever
    /// assigned, so callers must pass it in as 0, as FillChunkCells does.
    /// </summary>
    private static void ComputeTerrainColumn(float x, float z, ref float lowHeight, ref float midHeight, ref float humidity, ref float shapedHumidity, ref float humidityScale, ref float riverMask, ref float temperature, ref float blend, ref float rainfall, ref float detail, ref float highHeight)
    {
        // Two continent octaves weighted 2:1, divided by 3, then moved to [0,1].
        float continent = continentNoise.Sample2DCubic(x / 1000.1f, z / 1000.1f) * 2f;
        continent += continentNoise.Sample2DCubic(x / 600.6f, z / 600.6f);
        continent /= 3f;
        continent = continent * 0.5f + 0.5f;
        // 1 - (1 - c^4)^2: c = 0.5 gives 0.0625, then 0.9375, then 0.879, so blend is 0.121; blend
        // stays small over most of the range and reaches 1 only as c nears 1.
        continent = continent * continent * continent * continent;
        continent = 1f - continent;
        continent *= continent;
        continent = 1f - continent;
        blend = continent;

        float a512 = riverNoise.Sample2DCubic(x / 512.512f, z / 512.512f);
        float a256 = riverNoise.Sample2DCubic(x / 256.256f, z / 256.256f);
        float a128 = riverNoise.Sample2DCubic(x / 128.128f, z / 128.128f);
        float a64 = riverNoise.Sample2DCubic(x / 64.64f, z / 64.64f);
        float a32 = riverNoise.Sample2DCubic(x / 32.32f, z / 32.32f);
        float a16 = riverNoise.Sample2DCubic(x / 16.16f, z / 16.16f);
        float a8 = riverNoise.Sample2DCubic(x / 8.8f, z / 8.8f);
        // ridge is (1 - |a512|)^2: 1 where the largest river octave is zero, 0 where it is ±1; it
        // damps the finer river octaves below.
        float ridge = 1f - Math.Abs(a512);
        ridge *= ridge;

        float t512 = temperatureNoise.Sample2DCubic(x / 512.512f, z / 512.512f);
        float t256 = temperatureNoise.Sample2DCubic(x / 256.256f, z / 256.256f);
        float t128 = temperatureNoise.Sample2DCubic(x / 128.128f, z / 128.128f);
        float t4 = temperatureNoise.Sample2DCubic(x / 4.4f, z / 4.4f);
        float t2 = temperatureNoise.Sample2DCubic(x / 2.2f, z / 2.2f);
        float t0 = temperatureNoise.Random2((int)x, (int)z) * 2f - 1f;
        // Temperature mixes its own octaves with river octaves a64 to a8; 199.7 is the sum of all
        // ten weights (68+46+30+20+13+9+6+4+2.7+1), the last being the Random2 term.
        temperature = t512 * 68f;
        temperature = temperature + t256 * 46f;
        temperature = temperature + t128 * 30f;
        temperature = temperature + a64 * 20f;
        temperature = temperature + a32 * 13f;
        temperature = temperature + a16 * 9f;
        temperature = temperature + a8 * 6f;
        temperature = temperature + t4 * 4f;
        temperature = temperature + t2 * 2.7f;
        temperature = temperature + t0;
        temperature = temperature / 199.7f;
        // ApplyGammaCurve is applied in [0,1] space and the result moved back to [-1,1].
        temperature = ApplyGammaCurve(temperature * 0.5f + 0.5f) * 2f - 1f;

        // Accumulates onto the incoming riverMask. 1016 is 512+256+…+8; the finer octaves are
        // multiplied by ridge, so away from a512's zero line they add less.
        riverMask = riverMask + a512 * 512f;
        riverMask = riverMask + a256 * 256f * ridge;
        riverMask = riverMask + a128 * 128f * ridge;
        riverMask = riverMask + a64 * 64f * ridge;
        riverMask = riverMask + a32 * 32f * ridge;
        riverMask = riverMask + a16 * 16f * ridge;
        riverMask = riverMask + a8 * 8f * ridge;
        riverMask = riverMask / 1016f;
        riverMask = Math.Abs(riverMask);
        // 1 - (1 - |v|)^2, then the bottom 0.05 is cut off and the rest rescaled by 0.95: v = 0
        // gives 0, v = 0.5 gives 0.75, then 0.7/0.95 ≈ 0.737.
        riverMask = 1f - riverMask;
        riverMask = riverMask * riverMask;
        riverMask = 1f - riverMask;
        riverMask = riverMask - 0.05f;
        if (riverMask < 0f)
        {
            riverMask = 0f;
        }
        riverMask = riverMask / 0.95f;

        float riv1 = heightNoise.Sample2DCubic(x / 512.512f, z / 512.512f);
        float riv1orig = riv1;
        // Only positive octave values are scaled by the mask, so crests flatten while hollows keep
        // their depth. The ±0.02 shift makes riv1 = 0.3 under mask 0 end at -0.02 rather than 0,
        // just below zero.
        riv1 += 0.02f;
        if (riv1 > 0f)
        {
            riv1 *= riverMask;
        }
        riv1 -= 0.02f;

        float riv2 = heightNoise2.Sample2DCubic(x / 256.256f, z / 256.256f);
        float riv2orig = riv2;
        // Each further octave sees a softer mask, 1 - (1 - m)^2: m = 0.5 becomes 0.75 for riv2,
        // 0.9375 for riv3 and about 0.996 for riv4, so finer octaves are damped only close to the
        // river line.
        riverMask = 1f - riverMask;
        riverMask = riverMask * riverMask;
        riverMask = 1f - riverMask;
        if (riv2 > 0f)
        {
            riv2 *= riverMask;
        }

        float riv3 = heightNoise.Sample2DCubic(x / 128.128f, z / 128.128f);
        float riv3orig = riv3;
        riverMask = 1f - riverMask;
        riverMask = riverMask * riverMask;
        riverMask = 1f - riverMask;
        if (riv3 > 0f)
        {
            riv3 *= riverMask;
        }

        float riv4 = heightNoise2.Sample2DCubic(x / 64.64f, z / 64.64f);
        float riv4orig = riv4;
        riverMask = 1f - riverMask;
        riverMask = riverMask * riverMask;
        riverMask = 1f - riverMask;
        if (riv4 > 0f)
        {
            riv4 *= riverMask;
        }

        // riv5 and riv6 reuse riv4's mask and riv7 is never masked. The riverMask handed back is
        // this thrice-softened value, not the one that shaped riv1.
        float riv5 = heightNoise.Sample2DCubic(x / 32.32f, z / 32.32f);
        float riv5orig = riv5;
        if (riv5 > 0f)
        {
            riv5 *= riverMask;
        }

        float riv6 = heightNoise2.Sample2DCubic(x / 16.6f, z / 16.6f);
        float riv6orig = riv6;
        if (riv6 > 0f)
        {
            riv6 *= riverMask;
        }

        float riv7 = heightNoise.Sample2DCubic(x / 8.8f, z / 8.8f);

        // Rainfall mixes its own octaves with temperature, river and unmasked height octaves; the
        // +1000 shift samples a different region of rainfallNoise than the unshifted coordinates.
        // 1021 is the sum of the nine weights.
        rainfall = rainfallNoise.Sample2DCubic((x + 1000f) / 512f, (z + 1000f) / 512f) * 512f;
        rainfall = rainfall + t256 * 256f;
        rainfall = rainfall + a128 * 128f;
        rainfall = rainfall + riv4orig * 64f;
        rainfall = rainfall + riv5orig * 32f;
        rainfall = rainfall + riv6orig * 16f;
        rainfall = rainfall + a8 * 8f;
        rainfall = rainfall + rainfallNoise.Sample2DCubic(x / 4.141f, z / 4.141f) * 4f;
        rainfall = rainfall + (rainfallNoise.Random2((int)x, (int)z) * 2f - 1f);
        rainfall = rainfall / 1021f;
        rainfall = ApplyGammaCurve(rainfall * 0.5f + 0.5f) * 2f - 1f;
        // A curve output of 0 gives 17, 1 gives 51 and -1 gives -40. ResolveCellState treats
        // rainfall above 40, a curve output above about 0.676, as wet.
        rainfall = rainfall + 0.5f;
        if (rainfall > 0f)
        {
            rainfall = rainfall * 34f;
        }
        else
        {
            rainfall = rainfall * 80f;
        }

        float rrr = riv1 * 512f;
        rrr += riv2 * 170f;
        rrr += riv3 * 56f;
        float riverScale = 738f;
        // 738 is 512+170+56, the weights of rrr; dividing and multiplying by it leaves rrr as it
        // was up to rounding, so humidityBase is rrr/4.
        float humidityBase = rrr / riverScale;
        humidityBase *= riverScale;
        humidityBase /= 4f;
        float humidityValue = humidityBase + 5f;
        float vv1 = humidityNoise.Sample2DCubic(x / 64.4f, z / 64.4f);
        float vv2 = humidityNoise2.Sample2DCubic(x / 32.2f, z / 32.2f);
        float vv3 = humidityNoise3.Sample2DCubic(x / 16.6f, z / 16.6f);
        float vv4 = humidityNoise.Sample2DCubic(x / 8.8f, z / 8.8f);
        humidityValue += vv1 * 64f;
        humidityValue += vv2 * 16f;
        humidityValue += vv3 * 4.1f;
        humidityValue += vv4 * 1f;
        // humidityRange, 274.5, adds rrr's quarter weight 184.5, the offset 5 and the four octave
        // weights rounded (64+16+4+1), so after the *0.5+0.5 shift humidityValue sits roughly in
        // [0,1].
        float humidityRange = riverScale / 4f + 5f + 64f + 16f + 4f + 1f;
        humidityValue /= humidityRange;
        humidityValue = humidityValue * 0.5f + 0.5f;

        // Two octaves moved to [0,1] and weighted 128 and 64, so humidityScale lies in [0,192] for
        // noise in [-1,1]; it caps shapedHumidity and FillChunkCells stores it in scales[0].
        humidityScale = (humidityNoise2.Sample2DCubic(x / 256.256f, z / 256.256f) * 0.5f + 0.5f) * 128f;
        humidityScale = humidityScale + (humidityNoise2.Sample2DCubic(x / 128.128f, z / 128.128f) * 0.5f + 0.5f) * 64f;
        // shapedHumidity is 0 wherever humidityValue is at most 0.575 and climbs towards
        // humidityScale above that; FillChunkCells stores it as range.
        shapedHumidity = ShapeBlend(humidityValue, -1f, humidityScale);

        // 53 is the sum of the five detail weights; vv1, vv3 and t4 are shared with humidity and
        // temperature.
        detail = vv1 * 20f;
        detail = detail + detailNoise.Sample2DCubic(x / 32.32f, z / 32.32f) * 14f;
        detail = detail + vv3 * 9f;
        detail = detail + detailNoise.Sample2DCubic(x / 8.8f, z / 8.8f) * 6f;
        detail = detail + t4 * 4f;
        detail = detail / 53f;

        // rrr now holds all seven masked octaves weighted 512, 170, 56, 18, 6, 2.1 and 0.7 (764.8
        // in total), while r1 weights them by plain halves from 512 to 8 (1016 in total).
        rrr += riv4 * 18f;
        rrr += riv5 * 6f;
        rrr += riv6 * 2.1f;
        rrr += riv7 * 0.7f;

        float r1 = riv1 * 512f;
        r1 += riv2 * 256f;
        r1 += riv3 * 128f;
        r1 += riv4 * 64f;
        r1 += riv5 * 32f;
        r1 += riv6 * 16f;
        r1 += riv7 * 8f;

        // rOrig uses rrr's weights on the unmasked octaves, so it ignores rivers.
        float rOrig = riv1orig * 512f;
        rOrig += riv2orig * 170f;
        rOrig += riv3orig * 56f;
        rOrig += riv4orig * 18f;
        rOrig += riv5orig * 6f;
        rOrig += riv6orig * 2.1f;
        rOrig += riv7 * 0.7f;

        float t1016 = 1016f;
        float t1016b = t1016;
        // r2, r4 and r5 keep the raw, unnormalised sums; the others are divided by 1016 for the
        // signed square below.
        float r2 = r1;
        float r4 = rrr;
        float r5 = rOrig;
        rrr /= t1016;
        r1 /= t1016b;
        rOrig /= t1016;
        float mod1 = 1f;
        float mod2 = 1f;
        float mod3 = 1f;
        // Sign stripped, magnitude squared and halved, sign restored, then scaled back by 1016:
        // normalised 0.5 becomes 0.125 × 1016 = 127 and -0.5 becomes -127, so values near zero
        // flatten.
        if (rOrig < 0f)
        {
            mod3 = -1f;
            rOrig *= -1f;
        }
        if (rrr < 0f)
        {
            mod1 = -1f;
            rrr *= -1f;
        }
        if (r1 < 0f)
        {
            mod2 = -1f;
            r1 *= -1f;
        }
        rOrig *= rOrig;
        rrr *= rrr;
        r1 *= r1;
        rOrig *= 0.5f;
        rrr *= 0.5f;
        r1 *= 0.5f;
        rOrig *= mod3;
        rrr *= mod1;
        r1 *= mod2;
        rOrig *= t1016;
        rrr *= t1016;
        r1 *= t1016b;
        // The linear copies are only halved: a raw sum of 508 becomes 254.
        r5 *= 0.5f;
        r2 *= 0.5f;
        r4 *= 0.5f;
        // Continuing the example, r1 ends at 122 and r2 at 252.
        r1 -= 5f;
        r2 -= 2f;
        // Each height blends the squared shape (weight 1 - blend) with the linear one (weight
        // blend); with blend 0.121 the low height is 0.879 × 122 + 0.121 × 252 ≈ 137.7. lowHeight
        // uses r1, midHeight the masked rrr, highHeight the unmasked rOrig.
        lowHeight = (1f - continent) * r1 + continent * r2;
        midHeight = (1f - continent) * rrr + continent * r4;
        highHeight = (1f - continent) * rOrig + continent * r5;
        // humidity gets the unshaped humidityValue; the shaped one leaves through shapedHumidity.
        humidity = humidityValue;
    }

    /// <summary>
    /// Biome-level counterpart of ComputeTerrainColumn with a sharper river mask, a fade back to
    /// unmasked octaves on high ground, humidity built from heights and temperature, and two band
    /// arrays that must each hold at least three entries. riverMask is overwritten here rather than
    /// added to, and heights are scaled by 0.3 instead of 0.5.
    /// </summary>
    private static void ComputeBiomeColumn(float x, float z, ref float lowHeight, ref float midHeight, ref float humidity, float[] temperatureBands, ref float falloff, float[] rainfallBands, ref float riverMask, ref float temperature, ref float blend, ref float rainfall, ref float detail, ref float highHeight, ref float shapedHeight)
    {
        float rBase = continentNoise.Sample2DCubic(x / 1000.1f, z / 1000.1f) * 2f;
        rBase += continentNoise.Sample2DCubic(x / 600.6f, z / 600.6f);
        rBase /= 3f;
        rBase = rBase * 0.5f + 0.5f;
        // Unlike the terrain path, the continent value is curved and then raised to the fourth
        // power; a curve output of 0.5 gives blend 0.0625.
        rBase = ApplyGammaCurve(rBase);
        rBase *= rBase;
        rBase *= rBase;
        blend = rBase;

        float a512 = riverNoise.Sample2DCubic(x / 512.512f, z / 512.512f);
        float a256 = riverNoise.Sample2DCubic(x / 256.256f, z / 256.256f);
        float a128 = riverNoise.Sample2DCubic(x / 128.128f, z / 128.128f);
        float a64 = riverNoise.Sample2DCubic(x / 64.64f, z / 64.64f);
        float a32 = riverNoise.Sample2DCubic(x / 32.32f, z / 32.32f);
        float a16 = riverNoise.Sample2DCubic(x / 16.16f, z / 16.16f);
        float a8 = riverNoise.Sample2DCubic(x / 8.8f, z / 8.8f);
        // An eighth river octave, a4, joins here; the river sums divide by 1020, the sum of 512
        // down to 4.
        float a4 = riverNoise.Sample2DCubic(x / 4.4f, z / 4.4f);

        float t512 = temperatureNoise.Sample2DCubic(x / 512.512f, z / 512.512f);
        float t256 = temperatureNoise.Sample2DCubic(x / 256.256f, z / 256.256f);
        float t128 = temperatureNoise.Sample2DCubic(x / 128.128f, z / 128.128f);
        float t4 = temperatureNoise.Sample2DCubic(x / 4.4f, z / 4.4f);
        float t2 = temperatureNoise.Sample2DCubic(x / 2.2f, z / 2.2f);
        float t0 = temperatureNoise.Random2((int)x, (int)z) * 2f - 1f;
        temperature = t512 * 68f;
        temperature = temperature + t256 * 46f;
        temperature = temperature + t128 * 30f;
        temperature = temperature + a64 * 20f;
        temperature = temperature + a32 * 13f;
        temperature = temperature + a16 * 9f;
        temperature = temperature + a8 * 6f;
        temperature = temperature + t4 * 4f;
        temperature = temperature + t2 * 2.7f;
        temperature = temperature + t0;
        temperature = temperature / 199.7f;
        temperature = ApplyGammaCurve(temperature * 0.5f + 0.5f) * 2f - 1f;

        // First pass: an unweighted river sum whose curved magnitude sets ridge as (1 - |m|)^4,
        // which damps the octaves of the second pass.
        riverMask = a512 * 512f;
        riverMask = riverMask + a256 * 256f;
        riverMask = riverMask + a128 * 128f;
        riverMask = riverMask + a64 * 64f;
        riverMask = riverMask + a32 * 32f;
        riverMask = riverMask + a16 * 16f;
        riverMask = riverMask + a8 * 8f;
        riverMask = riverMask + a4 * 4f;
        riverMask = riverMask / 1020f;
        riverMask = ApplyGammaCurve(riverMask * 0.5f + 0.5f) * 2f - 1f;
        riverMask = Math.Abs(riverMask);
        float ridge = 1f - Math.Abs(riverMask);
        ridge *= ridge;
        ridge *= ridge;
        riverMask = a512 * 512f;
        riverMask = riverMask + a256 * 256f * ridge;
        riverMask = riverMask + a128 * 128f * ridge;
        riverMask = riverMask + a64 * 64f * ridge;
        riverMask = riverMask + a32 * 32f * ridge;
        riverMask = riverMask + a16 * 16f * ridge;
        riverMask = riverMask + a8 * 8f * ridge;
        riverMask = riverMask + a4 * 4f * ridge;
        riverMask = riverMask / 1020f;
        riverMask = ApplyGammaCurve(riverMask * 0.5f + 0.5f) * 2f - 1f;
        riverMask = Math.Abs(riverMask);
        // 1 - (1 - |m|)^8, then squared: |m| = 0.5 gives 1 - 0.0039, then about 0.992, while |m| =
        // 0 stays 0, so the mask leaves 0 much faster than on the terrain path and river lines are
        // narrower.
        riverMask = 1f - riverMask;
        riverMask = riverMask * riverMask;
        riverMask = riverMask * riverMask;
        riverMask = riverMask * riverMask;
        riverMask = 1f - riverMask;
        riverMask = riverMask * riverMask;

        float riv1 = heightNoise.Sample2DCubic(x / 512.512f, z / 512.512f);
        float riv1orig = riv1;
        // The 0.04 shift works like the 0.02 one on the terrain path: positive riv1 under mask 0
        // ends at -0.04.
        riv1 += 0.04f;
        if (riv1 > 0f)
        {
            riv1 *= riverMask;
        }
        riv1 -= 0.04f;

        float riv2 = heightNoise2.Sample2DCubic(x / 256.256f, z / 256.256f);
        float riv2orig = riv2;
        riverMask = 1f - riverMask;
        riverMask = riverMask * riverMask;
        riverMask = 1f - riverMask;
        if (riv2 > 0f)
        {
            riv2 *= riverMask;
        }

        float riv3 = heightNoise.Sample2DCubic(x / 128.128f, z / 128.128f);
        float riv3orig = riv3;
        // These two inversions cancel, so riv3 is masked with the same value as riv2; the
        // softening resumes for riv4.
        riverMask = 1f - riverMask;
        riverMask = 1f - riverMask;
        if (riv3 > 0f)
        {
            riv3 *= riverMask;
        }

        float riv4 = heightNoise2.Sample2DCubic(x / 64.64f, z / 64.64f);
        float riv4orig = riv4;
        riverMask = 1f - riverMask;
        riverMask = riverMask * riverMask;
        riverMask = 1f - riverMask;
        if (riv4 > 0f)
        {
            riv4 *= riverMask;
        }

        float riv5 = heightNoise.Sample2DCubic(x / 32.32f, z / 32.32f);
        float riv5orig = riv5;
        if (riv5 > 0f)
        {
            riv5 *= riverMask;
        }

        float riv6 = heightNoise2.Sample2DCubic(x / 16.6f, z / 16.6f);
        float riv6orig = riv6;
        if (riv6 > 0f)
        {
            riv6 *= riverMask;
        }

        float riv7 = heightNoise.Sample2DCubic(x / 8.8f, z / 8.8f);

        float rOrig = riv1orig * 512f;
        rOrig += riv2orig * 170f;
        rOrig += riv3orig * 56f;
        rOrig += riv4orig * 18f;
        rOrig += riv5orig * 6f;
        rOrig += riv6orig * 2.1f;
        rOrig += riv7 * 0.7f;
        float t1016 = 1016f;
        float t1016b = t1016;
        float origRatio = rOrig / t1016;
        // Where the unmasked height exceeds 0.25 of 1016, river damping fades: origRatio = (r -
        // 0.25) × 16, capped at 1, so 0.28 moves riv1 to riv6 48% towards their unmasked values
        // and 0.3125 or more removes the mask.
        if (origRatio > 0.25)
        {
            origRatio -= 0.25f;
            origRatio *= 16f;
            if (origRatio > 1f)
            {
                origRatio = 1f;
            }
            riv1 = riv1 * (1f - origRatio) + riv1orig * origRatio;
            riv2 = riv2 * (1f - origRatio) + riv2orig * origRatio;
            riv3 = riv3 * (1f - origRatio) + riv3orig * origRatio;
            riv4 = riv4 * (1f - origRatio) + riv4orig * origRatio;
            riv5 = riv5 * (1f - origRatio) + riv5orig * origRatio;
            riv6 = riv6 * (1f - origRatio) + riv6orig * origRatio;
        }

        rainfall = rainfallNoise.Sample2DCubic((x + 1000f) / 512f, (z + 1000f) / 512f) * 512f;
        rainfall = rainfall + t256 * 256f;
        rainfall = rainfall + a128 * 128f;
        rainfall = rainfall + riv4orig * 64f;
        rainfall = rainfall + riv5orig * 32f;
        rainfall = rainfall + riv6orig * 16f;
        rainfall = rainfall + a8 * 8f;
        rainfall = rainfall + rainfallNoise.Sample2DCubic(x / 4.141f, z / 4.141f) * 4f;
        rainfall = rainfall + (rainfallNoise.Random2((int)x, (int)z) * 2f - 1f);
        rainfall = rainfall / 1021f;
        rainfall = ApplyGammaCurve(rainfall * 0.5f + 0.5f) * 2f - 1f;
        rainfall = rainfall + 0.5f;
        if (rainfall > 0f)
        {
            rainfall = rainfall * 34f;
        }
        else
        {
            rainfall = rainfall * 80f;
        }

        float rrr = riv1 * 512f;
        rrr += riv2 * 170f;
        rrr += riv3 * 56f;

        humidityNoise.Sample2DCubic(x / 256.2f, z / 256.2f);
        humidityNoise.Sample2DCubic(x / 128.8f, z / 128.8f);
        float vv1 = humidityNoise.Sample2DCubic(x / 64.4f, z / 64.4f);
        float vv2 = humidityNoise2.Sample2DCubic(x / 32.2f, z / 32.2f);
        float vv3 = humidityNoise3.Sample2DCubic(x / 16.6f, z / 16.6f);
        float vv4 = humidityNoise.Sample2DCubic(x / 8.8f, z / 8.8f);

        // Humidity mixes the first three masked height octaves, two temperature octaves and four
        // humidity octaves; 1226 is the sum of their weights (738 + 256 + 128 + 64 + 26 + 10 + 4).
        humidity = rrr / 1f;
        humidity = humidity + t256 * 256f;
        humidity = humidity + t128 * 128f;
        humidity = humidity + vv1 * 64f;
        humidity = humidity + vv2 * 26f;
        humidity = humidity + vv3 * 10f;
        humidity = humidity + vv4 * 4f;
        float t1226 = 1226f;
        humidity = humidity / t1226;
        humidity = humidity * 0.5f + 0.5f;
        humidity = ApplyGammaCurve(humidity);

        // FillChunkCells passes the cell's offsets array here. Entry 0 is fixed at 0 and ends as
        // the curve's value for 0.5; entries 1 and 2 each weight five octaves to a total of 248,
        // the divisor below.
        temperatureBands[0] = 0f;
        temperatureBands[1] = t128 * 128f;
        temperatureBands[1] += riv4orig * 64f;
        temperatureBands[1] += riv5orig * 32f;
        temperatureBands[1] += vv3 * 16f;
        temperatureBands[1] += vv4 * 8f;
        temperatureBands[2] = riv3orig * 128f;
        temperatureBands[2] += a64 * 64f;
        temperatureBands[2] += a32 * 32f;
        temperatureBands[2] += a16 * 16f;
        temperatureBands[2] += vv4 * 8f;
        int ii;
        for (ii = 0; ii < 3; ii++)
        {
            temperatureBands[ii] /= 248f;
            temperatureBands[ii] = temperatureBands[ii] * 0.5f + 0.5f;
            temperatureBands[ii] = ApplyGammaCurve(temperatureBands[ii]);
        }

        // Each band sums four octaves of one humidity field moved to [0,1] with weights 128, 42,
        // 14 and 4, so a band lies in [0,188] for noise in [-1,1].
        rainfallBands[0] = (humidityNoise.Sample2DCubic(x / 128.128f, z / 128.128f) * 0.5f + 0.5f) * 128f;
        rainfallBands[0] += (humidityNoise.Sample2DCubic(x / 64.128f, z / 64.128f) * 0.5f + 0.5f) * 42f;
        rainfallBands[0] += (humidityNoise.Sample2DCubic(x / 32.128f, z / 32.128f) * 0.5f + 0.5f) * 14f;
        rainfallBands[0] += (humidityNoise.Sample2DCubic(x / 16.128f, z / 16.128f) * 0.5f + 0.5f) * 4f;
        rainfallBands[1] = (humidityNoise2.Sample2DCubic(x / 128.128f, z / 128.128f) * 0.5f + 0.5f) * 128f;
        rainfallBands[1] += (humidityNoise2.Sample2DCubic(x / 64.128f, z / 64.128f) * 0.5f + 0.5f) * 42f;
        rainfallBands[1] += (humidityNoise2.Sample2DCubic(x / 32.128f, z / 32.128f) * 0.5f + 0.5f) * 14f;
        rainfallBands[1] += (humidityNoise2.Sample2DCubic(x / 16.128f, z / 16.128f) * 0.5f + 0.5f) * 4f;
        rainfallBands[2] = (humidityNoise3.Sample2DCubic(x / 128.128f, z / 128.128f) * 0.5f + 0.5f) * 128f;
        rainfallBands[2] += (humidityNoise3.Sample2DCubic(x / 64.128f, z / 64.128f) * 0.5f + 0.5f) * 42f;
        rainfallBands[2] += (humidityNoise3.Sample2DCubic(x / 32.128f, z / 32.128f) * 0.5f + 0.5f) * 14f;
        rainfallBands[2] += (humidityNoise3.Sample2DCubic(x / 16.128f, z / 16.128f) * 0.5f + 0.5f) * 4f;
        float a = 0f;
        // Each band is rescaled by 47/188 and made cumulative; a grows by the already-cumulative
        // band, so raw parts of 20 each give bands 20, 40 and 80. Non-negative parts keep the
        // bands from decreasing.
        for (ii = 0; ii < 3; ii++)
        {
            rainfallBands[ii] /= 188f;
            rainfallBands[ii] *= 47f;
            rainfallBands[ii] += a;
            a += rainfallBands[ii];
        }

        // falloff is the largest band; FillChunkCells stores it as range, which decides open cells
        // below TileTable.HalfUnit in ResolveCellState.
        falloff = rainfallBands[0];
        if (rainfallBands[1] > falloff)
        {
            falloff = rainfallBands[1];
        }
        if (rainfallBands[2] > falloff)
        {
            falloff = rainfallBands[2];
        }

        detail = vv1 * 20f;
        detail = detail + detailNoise.Sample2DCubic(x / 32.32f, z / 32.32f) * 14f;
        detail = detail + vv3 * 9f;
        detail = detail + detailNoise.Sample2DCubic(x / 8.8f, z / 8.8f) * 6f;
        detail = detail + t4 * 4f;
        detail = detail / 53f;
        // Unlike the terrain path, detail also passes through ApplyGammaCurve.
        detail = ApplyGammaCurve(detail * 0.5f + 0.5f) * 2f - 1f;

        rrr += riv4 * 18f;
        rrr += riv5 * 6f;
        rrr += riv6 * 2.1f;
        rrr += riv7 * 0.7f;

        float r1 = riv1 * 512f;
        r1 += riv2 * 256f;
        r1 += riv3 * 128f;
        r1 += riv4 * 64f;
        r1 += riv5 * 32f;
        r1 += riv6 * 16f;
        r1 += riv7 * 8f;

        rrr /= t1016;
        r1 /= t1016b;
        rOrig /= t1016;

        // Here the linear copies are taken after normalising, so they hold values near [-1,1]
        // rather than raw sums.
        float r2 = r1;
        float r4 = rrr;
        float r5 = rOrig;
        float mod1 = 1f;
        float mod2 = 1f;
        float mod3 = 1f;
        if (rOrig < 0f)
        {
            mod3 = -1f;
            rOrig *= -1f;
        }
        if (rrr < 0f)
        {
            mod1 = -1f;
            rrr *= -1f;
        }
        if (r1 < 0f)
        {
            mod2 = -1f;
            r1 *= -1f;
        }
        // Signed square without the halving of the terrain path: normalised 0.5 gives 0.25, -0.5
        // gives -0.25.
        rOrig *= rOrig;
        rrr *= rrr;
        r1 *= r1;
        rOrig *= mod3;
        rrr *= mod1;
        r1 *= mod2;

        // shapedHeight is a curved copy of the normalised masked rrr taken before scaling; only
        // this path sets it.
        shapedHeight = ApplyGammaCurve(r4 * 0.5f + 0.5f) * 2f - 1f;

        // All six shapes are scaled by 0.3 and then 1016: normalised 0.5 gives r1 = 0.25 × 0.3 ×
        // 1016 - 5 ≈ 71.2 and r2 = 0.5 × 0.3 × 1016 - 2 ≈ 150.4.
        float VariationGrowthReduceBase = 0.3f;
        r5 *= VariationGrowthReduceBase;
        r2 *= VariationGrowthReduceBase;
        r4 *= VariationGrowthReduceBase;
        rOrig *= VariationGrowthReduceBase;
        rrr *= VariationGrowthReduceBase;
        r1 *= VariationGrowthReduceBase;
        rOrig *= t1016;
        rrr *= t1016;
        r1 *= t1016;
        r2 *= t1016;
        r4 *= t1016;
        r5 *= t1016;
        r1 -= 5f;
        r2 -= 2f;
        // rBase 0 keeps the squared shape and rBase 1 the linear one.
        lowHeight = (1f - rBase) * r1 + rBase * r2;
        midHeight = (1f - rBase) * rrr + rBase * r4;
        highHeight = (1f - rBase) * rOrig + rBase * r5;
    }

    /// <summary>
    /// Fills all 33 × 33 cells of a grid from noise. Cell (i, c) samples world position Owner.X ×
    /// 32 + i, Owner.Y × 32 + c, so index 32 lands on the next chunk's first column and corner
    /// lookups at 32 in ResolveCellState and IsCaveAt have data. Owner.Y holds the z chunk
    /// coordinate.
    /// </summary>
    private static void FillChunkCells(CellGrid grid)
    {
        for (int i = 0; i < 33; i++)
        {
            float biomeMapX = grid.Owner.X * 32 + i;
            for (int c = 0; c < 33; c++)
            {
                float biomeMapZ = grid.Owner.Y * 32 + c;

                // Every local is reset for each cell because ComputeTerrainColumn adds onto the
                // riverMask it receives.
                float rainfall = 0f;
                float blend = 0f;
                float lowHeight = 0f;
                float midHeight = 0f;
                float highHeight = 0f;
                float range = 0f;
                float temperature = 0f;
                float detail = 0f;
                float shapedHeight = 0f;
                float riverMask = 0f;

                // Humidity and the band arrays are written straight into the cell through ref and
                // array arguments; the remaining values go through locals and are copied in after
                // the call.
                TuningParameters cell = grid.CellAt(i, c);
                float groundHeight;
                int level = CurrentLevel;

                if (level == 2)
                {
                    // The biome's falloff goes to range. ResolveCellState relies on these fields.
                    ComputeBiomeColumn(
                        biomeMapX, biomeMapZ,
                        ref lowHeight,
                        ref midHeight,
                        ref cell.humidity,
                        cell.offsets,
                        ref range,
                        cell.scales,
                        ref riverMask,
                        ref temperature,
                        ref blend,
                        ref rainfall,
                        ref detail,
                        ref highHeight,
                        ref shapedHeight);
                }
                else
                {
                    // The same mapping, except that shapedHumidity→range and
                    // humidityScale→scales[0]. shapedHeight stays 0 on this path.
                    ComputeTerrainColumn(
                        biomeMapX, biomeMapZ,
                        ref lowHeight,
                        ref midHeight,
                        ref cell.humidity,
                        ref range,
                        ref cell.scales[0],
                        ref riverMask,
                        ref temperature,
                        ref blend,
                        ref rainfall,
                        ref detail,
                        ref highHeight);
                }

                // groundHeight is the larger of the low and middle heights.
                groundHeight = midHeight;
                if (lowHeight > groundHeight)
                    groundHeight = lowHeight;

                cell.shapedHeight = shapedHeight;
                cell.groundHeight = groundHeight;
                cell.rainfall = rainfall;
                cell.blend = blend;
                cell.midHeight = midHeight;
                cell.highHeight = highHeight;
                cell.riverMask = riverMask;
                cell.lowHeight = lowHeight;
                cell.range = range;
                cell.temperature = temperature;
                cell.detail = detail;
            }
        }
    }

    /// <summary>
    /// Returns a grid for coord, reusing the farthest one that lies outside the 7 × 7 chunk square
    /// around center and whose centre is more than (ChunkSpan + 6) × 16 units from lastViewPosition
    /// in x and z. With no such grid a new one is created and kept in chunks2. A reused grid keeps
    /// its old cell values until FillChunkCells runs on it.
    /// </summary>
    private CellGrid FindOrCreateChunk(ChunkCoord coord, ChunkCoord center)
    {
        CellGrid farthest = null;
        double farthestDistance = 0d;
        for (int i = 0; i < chunks2.Count; i++)
        {
            CellGrid grid = chunks2[i];
            bool near = false;
            // Owner.Y is compared with center.Z because grids store the z chunk coordinate in Y.
            if (grid.Owner.X >= center.X - 3 && grid.Owner.X <= center.X + 3 && grid.Owner.Y >= center.Z - 3 && grid.Owner.Y <= center.Z + 3)
            {
                near = true;
            }
            if (!near)
            {
                DoubleVector2 gridCenter = new DoubleVector2(grid.Owner.X * 32 + 16f, grid.Owner.Y * 32 + 16f);
                DoubleVector2 view = new DoubleVector2(lastViewPosition.X, lastViewPosition.Z);
                double distance = (gridCenter - view).Length();
                // Half of ChunkSpan + 6 chunks; with ChunkSpan 10 the limit is 256 units.
                if (distance > (ChunkSpan + 6f) * 32f / 2f)
                {
                    if (farthest == null || distance > farthestDistance)
                    {
                        farthest = grid;
                        farthestDistance = distance;
                    }
                }
            }
        }
        if (farthest == null)
        {
            farthest = new CellGrid(new Point2(coord.X, coord.Z));
            chunks2.Add(farthest);
        }
        else
        {
            // The grid's lights are unregistered before it takes on its new owner.
            UnregisterLight(farthest);
            farthest.Owner = new Point2(coord.X, coord.Z);
        }
        return farthest;
    }

    /// <summary>
    /// Writes tiles below world height 8: id 10 below 7 and id 2 from 7 up to 8, passing 0x80 and 1
    /// as the other tile values. With ChunkKey.Y = 0, layers 0 to 6 get id 10 and layer 7 id 2;
    /// with ChunkKey.Y of 1 or more nothing is written or loaded.
    /// </summary>
    private static void FillWaterLevel(ChunkColumn column)
    {
        for (int x = 0; x < 32; x++)
        {
            for (int z = 0; z < 32; z++)
            {
                for (int y = 0; y < 32; y++)
                {
                    float realY = column.ChunkKey.Y * 32 + y;
                    if (realY < 8f)
                    {
                        TileChunk col = column.GetOrLoadChunk(y);

                        byte blockHash = 1;
                        byte blockMetahash = 0x80;

                        byte blockId2 = 2;

                        if (realY < 7f)
                        {
                            blockId2 = 10;
                        }

                        col.SetTile(x, z, blockMetahash, blockHash, blockId2);
                    }
                }
            }
        }
    }

    private byte GetCellStateAt(ChunkColumn ch, CellGrid grid, SByteVector position, out byte meta)
    {
        return ResolveCellState(ch, grid, position.X, position.Y, position.Z, out meta);
    }

    /// <summary>
    /// Decides whether corner (xx, yy, zz) of this column is solid (returns 1) or open (returns 0),
    /// with the block id in meta. Results are cached in cellGrid2 under the current cellCount, so
    /// each corner is computed once per ProcessChunkBlocks call.
    /// </summary>
    private byte ResolveCellState(ChunkColumn ch, CellGrid grid, int xx, int yy, int zz, out byte meta)
    {
        // The cache holds 33 × 33 × 33 entries so coordinates 0 to 32 fit on each axis; (32, 32,
        // 32) maps to index 35936.
        int ind = yy * 33 * 33 + zz * 33 + xx;
        // A matching stamp means the entry was filled for this chunk; older stamps are recomputed,
        // so the array never needs clearing.
        if (cellGrid2[ind].Pass == cellCount)
        {
            meta = cellGrid2[ind].Metadata;
            return (byte)cellGrid2[ind].Block;
        }
        else
        {
            byte solid = 0;
            byte block = 0;
            TuningParameters cell = grid.CellAt(xx, zz);

            float temperature = cell.temperature;
            float detail = cell.detail;
            float rainfall = cell.rainfall;
            float lowHeight = cell.lowHeight;
            float midHeight = cell.midHeight;
            float riverMask = cell.riverMask;
            float range = cell.range;

            float realY = ch.ChunkKey.Y * 32 + yy;

            // Open when above lowHeight, midHeight and range alike. Below lowHeight the cell is
            // block 1; below midHeight it is block 10 or 3; otherwise it is solid with block 0
            // only below TileTable.HalfUnit.
            if (realY > lowHeight && realY > midHeight && realY > range)
            {
                solid = 0;
            }
            else if (realY < lowHeight)
            {
                if (realY < lowHeight)
                {
                    block = 1;
                }
                else
                {
                    block = 19;
                }
                solid = 1;
            }
            else if (realY < midHeight)
            {
                block = 10;
                // Block 3 replaces 10 when cold (temperature below -0.5), wet (rainfall above 40),
                // below TileTable.HalfUnit, or where midHeight is under (detail × 0.5 + 0.5) ×
                // riverMask × 4: with detail 0 and riverMask 1 the limit is 2, so midHeight 1.5
                // gives block 3.
                if (temperature < -0.5 || rainfall > 40f)
                {
                    block = 3;
                }
                else if (realY < (int)TileTable.HalfUnit)
                {
                    block = 3;
                }
                else if (midHeight < (detail * 0.5 + 0.5) * riverMask * 4.0)
                {
                    block = 3;
                }
                solid = 1;
            }
            else if (realY < TileTable.HalfUnit)
            {
                solid = 1;
            }

            // The solid flag goes in the Block field and the block id in Metadata, as the cached
            // read path above expects.
            cellGrid2[ind].Pass = cellCount;
            cellGrid2[ind].Block = solid;
            cellGrid2[ind].Metadata = block;

            meta = block;
            return solid;
        }
    }

    /// <summary>
    /// Fills the step-sized cube at (xx, yy, zz) from its eight corner states: all open leaves it
    /// untouched, all solid with one block id fills it at once, any other mix splits it into eight
    /// half-size cubes. Corners reach xx + step, so neighbouring cubes share corners and the cache
    /// spares recomputing them.
    /// </summary>
    private void SubdivideCells(ChunkColumn ch, CellGrid grid, int xx, int yy, int zz, int step)
    {
        // At size 1 the cube is one tile decided by its own corner; open tiles are not written, so
        // a tile already there stays.
        if (step == 1)
        {
            byte b;
            int hash = ResolveCellState(ch, grid, xx, yy, zz, out b);
            if (hash > 0)
            {
                TileChunk c2 = ch.GetOrLoadChunk(yy);
                c2.SetTile(xx, zz, 128, 1, b);
            }
            return;
        }
        else
        {
            byte o0, a00, a01, a11;
            int hash00 = ResolveCellState(ch, grid, xx, yy, zz, out o0);
            int hash01 = ResolveCellState(ch, grid, xx, yy, zz + step, out a00);
            int hash11 = ResolveCellState(ch, grid, xx + step, yy, zz + step, out a01);
            int hash10 = ResolveCellState(ch, grid, xx + step, yy, zz, out a11);
            byte o1, b10, b11, b01;
            int hash000 = ResolveCellState(ch, grid, xx, yy + step, zz, out o1);
            int hash001 = ResolveCellState(ch, grid, xx, yy + step, zz + step, out b10);
            int hash011 = ResolveCellState(ch, grid, xx + step, yy + step, zz + step, out b11);
            int hash010 = ResolveCellState(ch, grid, xx + step, yy + step, zz, out b01);

            // Each state is 0 or 1, so 0 means all open and 8 all solid.
            int hashsum = hash00 + hash01 + hash11 + hash10 + hash000 + hash001 + hash011 + hash010;

            if (hashsum == 0)
                return;

            // A cube is judged by its corners alone, so anything inside that touches no corner
            // takes the corners' result.
            if (hashsum == 8 && o0 == a00 && o0 == a01 && o0 == a11 && o0 == o1 && o0 == b10 && o0 == b11 && o0 == b01)
            {
                for (int yh = yy; yh < yy + step; yh++)
                {
                    TileChunk c1 = ch.GetOrLoadChunk(yh);
                    for (int zh = zz; zh < zz + step; zh++)
                    {
                        for (int xh = xx; xh < xx + step; xh++)
                        {
                            c1.SetTile(xh, zh, 128, 1, o0);
                        }
                    }
                }
                return;
            }

            // Halving reaches 1 only from a power of two; the starting step of 16 gives 8, 4, 2
            // and 1.
            int step2 = step / 2;
            SubdivideCells(ch, grid, xx, yy, zz, step2);
            SubdivideCells(ch, grid, xx, yy, zz + step2, step2);
            SubdivideCells(ch, grid, xx + step2, yy, zz + step2, step2);
            SubdivideCells(ch, grid, xx + step2, yy, zz, step2);

            SubdivideCells(ch, grid, xx, yy + step2, zz, step2);
            SubdivideCells(ch, grid, xx, yy + step2, zz + step2, step2);
            SubdivideCells(ch, grid, xx + step2, yy + step2, zz + step2, step2);
            SubdivideCells(ch, grid, xx + step2, yy + step2, zz, step2);
        }
    }

    /// <summary>
    /// Builds a chunk's blocks by running SubdivideCells over the grid GetTile returns for this
    /// chunk.
    /// </summary>
    private void ProcessChunkBlocks(ChunkColumn ch)
    {
        // A new cellCount stamp invalidates every corner cached for the previous chunk.
        cellCount++;

        CellGrid grid = GetTile(ch.ChunkKey);

        // Two 16-wide cubes per axis, eight in all, cover the 32-tile chunk; their far corners sit
        // at 32.
        int step = 16;

        for (int yy = 0; yy < 32; yy += step)
        {
            for (int zz = 0; zz < 32; zz += step)
            {
                for (int xx = 0; xx < 32; xx += step)
                {
                    SubdivideCells(ch, grid, xx, yy, zz, step);
                }
            }
        }
    }

    /// <summary>
    /// Builds a column by height bands, using the climate-checked variant on level 2, then carves
    /// caves; carving comes after because it only clears existing tiles of id 1.
    /// </summary>
    private static void GenerateChunk(ChunkColumn column, CellGrid grid, CacheEntry[] cache, int cacheIndex, float[] heights, int[] surface)
    {
        int level = CurrentLevel;
        if (level == 2)
        {
            ComputeSurfaceBlocksChecked(column, grid, heights, surface);
        }
        else
        {
            ComputeSurfaceBlocks(column, grid, heights, surface);
        }
        // cacheIndex is the cave cache's pass stamp, so it must differ from stamps already in
        // cache for another column's results to be ignored.
        CarveCaves(column, grid, cache, cacheIndex);
    }

    /// <summary>
    /// Height-map terrain: block 1 below the low height, block 10 up to the middle height and
    /// block 0 up to TileTable.HalfUnit, the same bands ResolveCellState reads.
    /// </summary>
    private static void ComputeSurfaceBlocks(ChunkColumn column, CellGrid grid, float[] heights, int[] surface)
    {
        FillSurfaceBands(column, grid, heights, surface, false);
    }

    /// <summary>
    /// Biome terrain: as ComputeSurfaceBlocks, but the middle band turns to block 3 where
    /// ResolveCellState's checks say so (cold, wet, or soil thinner than detail and riverMask allow).
    /// </summary>
    private static void ComputeSurfaceBlocksChecked(ChunkColumn column, CellGrid grid, float[] heights, int[] surface)
    {
        FillSurfaceBands(column, grid, heights, surface, true);
    }

    /// <summary>
    /// heights and surface are scratch arrays of at least three entries, refilled for each of the
    /// 32 × 32 columns before FillSurfaceColumn reads them.
    /// </summary>
    private static void FillSurfaceBands(ChunkColumn column, CellGrid grid, float[] heights, int[] surface, bool climate)
    {
        for (int x = 0; x < 32; x++)
        {
            for (int z = 0; z < 32; z++)
            {
                TuningParameters cell = grid.CellAt(x, z);
                heights[0] = cell.lowHeight;
                heights[1] = cell.midHeight;
                heights[2] = TileTable.HalfUnit;
                surface[0] = 1;
                surface[1] = 10;
                surface[2] = 0;
                // The same three tests as ResolveCellState's block 3 choice; its fourth, below
                // TileTable.HalfUnit, is applied per tile in FillSurfaceColumn.
                if (climate && (cell.temperature < -0.5 || cell.rainfall > 40f || cell.midHeight < (cell.detail * 0.5 + 0.5) * cell.riverMask * 4.0))
                {
                    surface[1] = 3;
                }
                FillSurfaceColumn(column, x, z, heights, surface);
            }
        }
    }

    /// <summary>
    /// Writes one x,z column: each cell takes the block of the first band whose height lies above
    /// it. The middle band under the water height becomes block 3.
    /// </summary>
    private static void FillSurfaceColumn(ChunkColumn column, int x, int z, float[] heights, int[] surface)
    {
        for (int y = 0; y < 32; y++)
        {
            float realY = column.ChunkKey.Y * 32 + y;
            // The first band whose height is above realY wins: with low 10, middle 20 and a
            // HalfUnit of 16, realY 5 gives id 1, 12 gives 3, 18 gives 10 and 25 writes nothing.
            // If the middle height is below the low height, band 1 never wins.
            for (int band = 0; band < 3; band++)
            {
                if (realY < heights[band])
                {
                    byte block = (byte)surface[band];
                    if (band == 1 && realY < heights[2])
                    {
                        block = 3;
                    }
                    column.GetOrLoadChunk(y).SetTile(x, z, 128, 1, block);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Clears tunnels where two 3D noise fields are both near zero, at least 4 blocks under the
    /// surface. Like ProcessChunkBlocks it tests the corners of 8-wide cubes and splits only mixed
    /// ones; cache entries stamped with pass hold corner results, so cache needs 33×33×33 entries.
    /// </summary>
    private static void CarveCaves(ChunkColumn column, CellGrid grid, CacheEntry[] cache, int pass)
    {
        // Sixty-four 8-wide cubes cover the 32-tile section; their far corners at 32 fit the
        // 33-wide cache.
        for (int yy = 0; yy < 32; yy += 8)
        {
            for (int zz = 0; zz < 32; zz += 8)
            {
                for (int xx = 0; xx < 32; xx += 8)
                {
                    CarveCaveCells(column, grid, cache, pass, xx, yy, zz, 8);
                }
            }
        }
    }

    /// <summary>
    /// At size 1 a tile is cleared only if its layer exists, its id is 1 and its own corner is in a
    /// cave.
    /// </summary>
    private static void CarveCaveCells(ChunkColumn column, CellGrid grid, CacheEntry[] cache, int pass, int xx, int yy, int zz, int step)
    {
        if (step == 1)
        {
            // GetChunk is used instead of GetOrLoadChunk and missing layers are skipped, so
            // carving never creates tiles.
            TileChunk tiles = column.GetChunk(yy);
            if (tiles != null && tiles.GetTileId(xx, zz) == 1 && IsCaveAt(column, grid, cache, pass, xx, yy, zz) > 0)
            {
                tiles.SetTile(xx, zz, 0, 0, 0);
            }
            return;
        }
        int sum = IsCaveAt(column, grid, cache, pass, xx, yy, zz) + IsCaveAt(column, grid, cache, pass, xx, yy, zz + step)
            + IsCaveAt(column, grid, cache, pass, xx + step, yy, zz + step) + IsCaveAt(column, grid, cache, pass, xx + step, yy, zz)
            + IsCaveAt(column, grid, cache, pass, xx, yy + step, zz) + IsCaveAt(column, grid, cache, pass, xx, yy + step, zz + step)
            + IsCaveAt(column, grid, cache, pass, xx + step, yy + step, zz + step) + IsCaveAt(column, grid, cache, pass, xx + step, yy + step, zz);
        if (sum == 0)
        {
            return;
        }
        // All eight corners in a cave: every id-1 tile in the cube is cleared, while tiles with
        // other ids such as 10 or 3 stay.
        if (sum == 8)
        {
            for (int yh = yy; yh < yy + step; yh++)
            {
                TileChunk tiles = column.GetChunk(yh);
                if (tiles == null)
                {
                    continue;
                }
                for (int zh = zz; zh < zz + step; zh++)
                {
                    for (int xh = xx; xh < xx + step; xh++)
                    {
                        if (tiles.GetTileId(xh, zh) == 1)
                        {
                            tiles.SetTile(xh, zh, 0, 0, 0);
                        }
                    }
                }
            }
            return;
        }
        int half = step / 2;
        for (int dy = 0; dy < step; dy += half)
        {
            for (int dz = 0; dz < step; dz += half)
            {
                for (int dx = 0; dx < step; dx += half)
                {
                    CarveCaveCells(column, grid, cache, pass, xx + dx, yy + dy, zz + dz, half);
                }
            }
        }
    }

    /// <summary>
    /// Returns 1 if the point is in a cave and 0 otherwise, caching the answer under pass in the
    /// same 33 × 33 × 33 layout as ResolveCellState.
    /// </summary>
    private static int IsCaveAt(ChunkColumn column, CellGrid grid, CacheEntry[] cache, int pass, int xx, int yy, int zz)
    {
        int ind = yy * 33 * 33 + zz * 33 + xx;
        if (cache[ind].Pass != pass)
        {
            float realX = column.ChunkKey.X * 32 + xx;
            float realY = column.ChunkKey.Y * 32 + yy;
            float realZ = column.ChunkKey.Z * 32 + zz;
            int cave = 0;
            // Only points more than 4 units below the cell's groundHeight can be caves, so no cave
            // point lies within 4 units of it.
            if (realY < grid.CellAt(xx, zz).groundHeight - 4f)
            {
                // y is divided by 32 and x, z by 48, so the noise changes 1.5 times faster
                // vertically.
                float a = caveNoise.Sample3DLinear(realX / 48f, realY / 32f, realZ / 48f);
                float b = caveNoise2.Sample3DLinear(realX / 48f, realY / 32f, realZ / 48f);
                // Holds only where both fields are near zero at once, along the crossing of their
                // zero surfaces: a = 0.05, b = 0.05 gives 0.005, a cave; a = 0.08, b = 0.07 gives
                // 0.0113, not one.
                if (a * a + b * b < 0.01f)
                {
                    cave = 1;
                }
            }
            // Open and cave answers are both stamped, so each corner is sampled once per pass.
            cache[ind].Pass = pass;
            cache[ind].Block = cave;
        }
        return cache[ind].Block;
    }
}
