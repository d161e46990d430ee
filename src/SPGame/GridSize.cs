/*
 * Three public integers X, Y and Z, printed as the three values joined by the shared StringTable
 * separator.
 */
namespace SPGame
{
    public struct GridSize
    {
        #region 字段
        public int X;
        public int Y;
        public int Z;

        #endregion
        public override string ToString()
        {
            return X + StringTable.GetUnsigned(328279941) +
                Y + StringTable.GetUnsigned(328279941) + Z;
        }
    }
}
