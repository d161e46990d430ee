/*
 * Builds a noise-driven cloud of particle offsets around an axis given by a direction vector. Emit
 * appends points to the public Particles list and never clears it, so repeated calls accumulate
 * points.
 */
using System.Collections.Generic;

internal sealed class ParticleEmitter
{
    private NoiseTable noise;
    private float intensity;
    private SingleVector3 origin;
    private SingleVector3 direction;
    public LinkedList<SingleVector3> Particles = new LinkedList<SingleVector3>();

    public ParticleEmitter(NoiseTable noise, SingleVector3 origin, float intensity, SingleVector3 direction)
    {
        this.direction = direction;
        this.origin = origin;
        this.noise = noise;
        this.intensity = intensity;
    }

    internal void Emit()
    {
        SingleVector3 normal = this.direction;
        normal.Normalize();
        float length = this.direction.Length();
        // The number of spread rays is a noise value times intensity times 6, truncated; for
        // example, a noise value of 0.5 and intensity 2 give 6 rays.
        int count = (int)(this.noise.Random3((int)this.origin.X, 0, (int)this.origin.Z) * this.intensity * 6f);
        for (int i = 0; i < count; i++)
        {
            SingleVector3 spread = new SingleVector3(1f, 0f, 0f);
            // Each ray starts as the unit X vector and is turned by 180 + 180 × a noise sample
            // degrees through RotateDegrees' second angle; a sample of 0.5 gives 270 degrees.
            spread.RotateDegrees(0f, 180f + 180f * this.noise.Sample2DLinear(this.origin.Y, (float)i), 0f);
            float factor = this.noise.Random2((int)this.origin.X, i);
            // steps is a float, so the loop below runs once for each whole number below it. 1.5
            // gives steps 0 and 1, and a factor of 1 gives none.
            float steps = (1f - factor) * this.intensity * 0.25f;
            for (int step = 0; step < steps; step++)
            {
                // Each point sits factor × length along the normalized axis and is then pushed
                // step units along the ray, so step 0 lies on the axis itself.
                SingleVector3 particle = normal * factor * length + spread * (float)step;
                this.Particles.AddLast(particle);
            }
        }
    }
}
