// Stand-in for XNA 4.0: sound effects and music that keep their settings but play nothing.
using System;

namespace Microsoft.Xna.Framework.Audio
{
    public enum SoundState { Playing, Paused, Stopped }

    public sealed class SoundEffect : IDisposable
    {
        public static float MasterVolume { get; set; } = 1f;
        public string Name { get; set; }
        public TimeSpan Duration { get { return TimeSpan.Zero; } }
        public bool IsDisposed { get; private set; }

        public SoundEffectInstance CreateInstance() { return new SoundEffectInstance(); }
        public bool Play() { return true; }
        public bool Play(float volume, float pitch, float pan) { return true; }
        public void Dispose() { IsDisposed = true; }
    }

    public class SoundEffectInstance : IDisposable
    {
        public SoundState State { get; private set; } = SoundState.Stopped;
        public bool IsLooped { get; set; }
        public float Volume { get; set; } = 1f;
        public float Pitch { get; set; }
        public float Pan { get; set; }
        public bool IsDisposed { get; private set; }

        public void Play() { State = SoundState.Playing; }
        public void Pause() { State = SoundState.Paused; }
        public void Resume() { State = SoundState.Playing; }
        public void Stop() { State = SoundState.Stopped; }
        public void Stop(bool immediate) { State = SoundState.Stopped; }
        public void Dispose() { IsDisposed = true; }
    }
}

namespace Microsoft.Xna.Framework.Media
{
    public enum MediaState { Stopped, Playing, Paused }

    public sealed class Song : IDisposable
    {
        public string Name { get; set; }
        public TimeSpan Duration { get { return TimeSpan.Zero; } }
        public bool IsDisposed { get; private set; }
        public void Dispose() { IsDisposed = true; }
    }

    public static class MediaPlayer
    {
        private static MediaState state = MediaState.Stopped;

        public static MediaState State
        {
            get { return state; }
            private set { if (value != state) { state = value; if (MediaStateChanged != null) MediaStateChanged(null, EventArgs.Empty); } }
        }
        public static event EventHandler<EventArgs> MediaStateChanged;
        public static float Volume { get; set; } = 1f;
        public static bool IsRepeating { get; set; }
        public static bool IsMuted { get; set; }
        public static bool IsShuffled { get; set; }
        public static TimeSpan PlayPosition { get { return TimeSpan.Zero; } }

        public static void Play(Song song) { State = MediaState.Playing; }
        public static void Pause() { if (State == MediaState.Playing) State = MediaState.Paused; }
        public static void Resume() { if (State == MediaState.Paused) State = MediaState.Playing; }
        public static void Stop() { State = MediaState.Stopped; }
    }
}
