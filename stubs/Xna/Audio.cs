// Stand-in for XNA 4.0: sound effects and music that keep their state but play nothing.
using System;

namespace Microsoft.Xna.Framework.Audio
{
    public enum SoundState { Playing, Paused, Stopped }

    public sealed class SoundEffect
    {
        internal SoundEffect() { }

        public SoundEffectInstance CreateInstance() { return new SoundEffectInstance(); }
        public bool Play() { return true; }
        public bool Play(float volume, float pitch, float pan) { return true; }
    }

    public sealed class SoundEffectInstance
    {
        internal SoundEffectInstance() { }

        public SoundState State { get; private set; } = SoundState.Stopped;
        public float Volume { get; set; } = 1f;
        public bool IsDisposed { get { return false; } }

        /// <summary>
        /// State stays Playing until Stop in this stub, unlike XNA, where it turns Stopped when the
        /// sound ends.
        /// </summary>
        public void Play() { State = SoundState.Playing; }
        public void Stop() { State = SoundState.Stopped; }
    }
}

namespace Microsoft.Xna.Framework.Media
{
    public enum MediaState { Stopped, Playing, Paused }

    public sealed class Song
    {
        internal Song() { }
    }

    public static class MediaPlayer
    {
        private static MediaState state = MediaState.Stopped;

        public static float Volume { get; set; } = 1f;
        public static MediaState State
        {
            get { return state; }
            private set { if (value != state) { state = value; if (MediaStateChanged != null) MediaStateChanged(null, EventArgs.Empty); } }
        }
        public static event EventHandler<EventArgs> MediaStateChanged;

        public static void Play(Song song) { State = MediaState.Playing; }
        public static void Stop() { State = MediaState.Stopped; }
    }
}
