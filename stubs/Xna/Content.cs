// Stand-in for XNA 4.0: ContentManager that hands out a blank asset of the asked type (no content exists).
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;

namespace Microsoft.Xna.Framework.Content
{
    public class ContentManager : IDisposable
    {
        private readonly Dictionary<KeyValuePair<Type, string>, object> loaded = new Dictionary<KeyValuePair<Type, string>, object>();

        public ContentManager(IServiceProvider serviceProvider) : this(serviceProvider, "") { }
        public ContentManager(IServiceProvider serviceProvider, string rootDirectory) { ServiceProvider = serviceProvider; RootDirectory = rootDirectory; }

        public string RootDirectory { get; set; }
        public IServiceProvider ServiceProvider { get; private set; }
        internal GraphicsDevice Device { get { return Game.Current == null ? null : Game.Current.GraphicsDevice; } }

        public virtual T Load<T>(string assetName)
        {
            lock (loaded)
            {
                object asset;
                KeyValuePair<Type, string> key = new KeyValuePair<Type, string>(typeof(T), assetName);
                if (!loaded.TryGetValue(key, out asset))
                {
                    asset = Blank(typeof(T));
                    loaded[key] = asset;
                }
                return (T)asset;
            }
        }

        private object Blank(Type type)
        {
            if (type == typeof(Texture2D)) return new Texture2D(Device, 16, 16);
            if (type == typeof(TextureCube)) return new TextureCube(Device, 16, false, SurfaceFormat.Color);
            if (type == typeof(Effect)) return new Effect(Device, new byte[0]);
            if (type == typeof(SpriteFont)) return new SpriteFont();
            if (type == typeof(SoundEffect)) return new SoundEffect();
            if (type == typeof(Song)) return new Song();
            return Activator.CreateInstance(type, true);
        }

        public virtual void Unload() { lock (loaded) loaded.Clear(); }
        public void Dispose() { Unload(); }
    }
}
