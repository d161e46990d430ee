/*
 * Builds a plane from three points and tells which side a position lies on, using the sign of
 * pos·Normal + Offset.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using System.ComponentModel.Design;


namespace SPGame
{
    /// <summary>
    /// 物理计算用平面;
    /// </summary>
    public sealed class Plane
    {
        #region 字段





        /// <summary>
        /// 法线;
        /// </summary>
        public DoubleVector3 Normal;
        public DoubleVector3 Origin;

        /// <summary>
        /// Stays 0 until DefineFromPoints runs, so before that IsAbove tests only pos·Normal.
        /// </summary>
        public double Offset = 0;

        #endregion
        #region 构建




        public Plane()
        {
        }

        #endregion
        #region 方法




        /// <summary>
        /// The normal comes from the two edges leaving a, so swapping b and c flips it and inverts
        /// IsAbove. Offset is set so that the origin itself scores exactly 0.
        /// </summary>
        public void DefineFromPoints(DoubleVector3 a, DoubleVector3 b, DoubleVector3 c)
        {
            DoubleVector3 e1 = b - a;
            DoubleVector3 e2 = c - a;
            Normal = e1.CrossWith( e2);
            Normal.Normalize();
            Origin = a;
            Offset = -Normal.Dot(Origin);
        }


        public bool IsAbove(DoubleVector3 pos)
        {
            double num = (double)pos.Dot( Normal) + Offset;
            // Strictly greater, so points lying on the plane count as not above.
            return num > 0d;
        }



        #endregion 方法
    }
}
