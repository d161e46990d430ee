using System;

/// <summary>
/// Seeded table of 1024 shuffled entries: hashes in 0..1023, randoms in [0,1) and smooth noise in [-1,1] from lattice values.
/// </summary>
public class NoiseTable
{
    private int[] perm = new int[1024];
    private float[] values = new float[1024];
    public NoiseTable(int seed)
    {
        Random random = new Random(seed);
        // Values are drawn before any shuffle draw, so one seed always gives the same table;
        // reordering the draws changes every output.
        for (int i = 0; i < 1024; i++)
        {
            this.perm[i] = i;
            // Lattice values lie in [-1,1), and samples only interpolate between them, so results
            // stay in that range.
            this.values[i] = (float)random.NextDouble() * 2f - 1f;
        }
        // This Fisher-Yates shuffle keeps perm a permutation of 0..1023.
        for (int i = 1023; i > 0; i--)
        {
            int j = random.Next(i + 1);
            int t = this.perm[i];
            this.perm[i] = this.perm[j];
            this.perm[j] = t;
        }
    }
    public int Hash1(int x)
    {
        // The mask wraps any int, negatives too, into 0..1023, so hashes and noise repeat every
        // 1024 units per axis.
        return this.perm[x & 1023];
    }
    private int Hash2(int x, int y)
    {
        return this.perm[(this.perm[x & 1023] + y) & 1023];
    }
    public int Hash3(int x, int y, int z)
    {
        return this.perm[(this.Hash2(x, y) + z) & 1023];
    }
    public float Random2(int x, int y)
    {
        // Results run from 0 to 1023/1024 and never reach 1.
        return this.Hash2(x, y) / 1024f;
    }
    public float Random3(int x, int y, int z)
    {
        return this.Hash3(x, y, z) / 1024f;
    }
    public float Random4(int x, int y, int z, int w)
    {
        return this.perm[(this.Hash3(x, y, z) + w) & 1023] / 1024f;
    }
    public float Sample1D(float x)
    {
        // Math.Floor rounds negative x down, so -0.5 gives cell -1 and fraction 0.5; a cast would
        // give cell 0 and fraction -0.5.
        int ix = (int)Math.Floor(x);
        return Lerp(this.values[this.Hash1(ix)], this.values[this.Hash1(ix + 1)], x - ix);
    }
    public float Sample2DLinear(float x, float y)
    {
        int ix = (int)Math.Floor(x);
        int iy = (int)Math.Floor(y);
        float fx = x - ix;
        float fy = y - iy;
        float a = Lerp(this.values[this.Hash2(ix, iy)], this.values[this.Hash2(ix + 1, iy)], fx);
        float b = Lerp(this.values[this.Hash2(ix, iy + 1)], this.values[this.Hash2(ix + 1, iy + 1)], fx);
        return Lerp(a, b, fy);
    }
    /// <summary>
    /// Like Sample2DLinear, with the cubic ease 3t^2-2t^3 so the slope is continuous across cells.
    /// </summary>
    public float Sample2DCubic(float x, float y)
    {
        int ix = (int)Math.Floor(x);
        int iy = (int)Math.Floor(y);
        float fx = Ease(x - ix);
        float fy = Ease(y - iy);
        float a = Lerp(this.values[this.Hash2(ix, iy)], this.values[this.Hash2(ix + 1, iy)], fx);
        float b = Lerp(this.values[this.Hash2(ix, iy + 1)], this.values[this.Hash2(ix + 1, iy + 1)], fx);
        return Lerp(a, b, fy);
    }
    public float Sample3DLinear(float x, float y, float z)
    {
        int ix = (int)Math.Floor(x);
        int iy = (int)Math.Floor(y);
        int iz = (int)Math.Floor(z);
        float fx = x - ix;
        float fy = y - iy;
        float fz = z - iz;
        float a = Lerp(this.values[this.Hash3(ix, iy, iz)], this.values[this.Hash3(ix + 1, iy, iz)], fx);
        float b = Lerp(this.values[this.Hash3(ix, iy + 1, iz)], this.values[this.Hash3(ix + 1, iy + 1, iz)], fx);
        float c = Lerp(this.values[this.Hash3(ix, iy, iz + 1)], this.values[this.Hash3(ix + 1, iy, iz + 1)], fx);
        float d = Lerp(this.values[this.Hash3(ix, iy + 1, iz + 1)], this.values[this.Hash3(ix + 1, iy + 1, iz + 1)], fx);
        return Lerp(Lerp(a, b, fy), Lerp(c, d, fy), fz);
    }
    private static float Ease(float t)
    {
        // Ease(0.25) is 0.15625 and Ease(0.5) is 0.5; the slope is 0 at t = 0 and t = 1.
        return t * t * (3f - 2f * t);
    }
    private static float Lerp(float a, float b, float t)
    {
        return a + (b - a) * t;
    }
}
