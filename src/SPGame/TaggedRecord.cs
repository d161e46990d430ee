/*
 * Item definition that adds an integer Index. Each constructor forwards path, name and three more
 * values to ItemDefinition, then sets Index. Depending on the overload, it also sets Capacity, or
 * Capacity plus Level and Limit. SetTint keeps Tint and Effect in step.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;

using System.ComponentModel.Design;

using System.IO.IsolatedStorage;
using System.Windows.Forms;


using System.Security.Cryptography;



using Microsoft.Xna.Framework.Input;

namespace SPGame
{
    public sealed class TaggedRecord : ItemDefinition
    {
        #region 字段

        public int Index = 0;


        #endregion
        #region 构建


        public TaggedRecord(int id, string pathNoExt, string nameString, int so, byte gm, byte gk)
            : base(pathNoExt, nameString, so, gm, gk)
        {
            Index = id;

        }
        /// <summary>
        /// sta goes to the inherited Capacity once the base constructor has run.
        /// </summary>
        public TaggedRecord(int id, string pathNoExt, string nameString, int so, byte gm, byte gk, int sta)
            : base(pathNoExt, nameString, so, gm, gk)
        {
            Capacity = sta;

            Index = id;
        }
        /// <summary>
        /// ml goes to Level and mm to Limit, both passed as bytes.
        /// </summary>
        public TaggedRecord(int id, string pathNoExt, string nameString, int so, byte gm, byte gk, byte ml, byte mm, int sta)
            : base(pathNoExt, nameString, so, gm, gk)
        {
            Capacity = sta;

            Index = id;
            Level = ml;
            Limit = mm;


        }
        #endregion

        /// <summary>
        /// Sets Tint and Effect, the tint scaled to 0..1 per channel (as BlockType.Configure does).
        /// </summary>
        public void SetTint(Color color)
        {
            this.Tint = color;
            // Each channel is divided by 255f, so R=255, G=51, B=0 gives (1, 0.2, 0).
            this.Effect = new SingleVector3(color.R / 255f, color.G / 255f, color.B / 255f);
        }
    }
}
