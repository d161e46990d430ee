// Stand-in for XNA 4.0: ContentManager that hands out a blank asset of the asked type (no content exists).
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Content
{
    public class ContentManager
    {
        private readonly Game game;
        private readonly Dictionary<KeyValuePair<Type, string>, object> loaded = new Dictionary<KeyValuePair<Type, string>, object>();

        internal ContentManager(Game game) { this.game = game; }

        public string RootDirectory { get; set; }

        /// <summary>A blank asset per name and type, kept like a loaded one: a 16x16 texture, an effect with 32 parameters, or an empty font, sound or song.</summary>
        public T Load<T>(string assetName)
        {
            lock (loaded)
            {
                object asset;
                KeyValuePair<Type, string> key = new KeyValuePair<Type, string>(typeof(T), assetName);
                if (!loaded.TryGetValue(key, out asset))
                {
                    if (typeof(T) == typeof(Texture2D)) asset = new Texture2D(game.GraphicsDevice, 16, 16, false, SurfaceFormat.Color);
                    else if (typeof(T) == typeof(Effect)) asset = new Effect(game.GraphicsDevice, new byte[0]);
                    else asset = Activator.CreateInstance(typeof(T), true);
                    loaded[key] = asset;
                }
                return (T)asset;
            }
        }
    }
}
