/*
 * Holds process-wide float readings behind one lock. Two push methods store each incoming value as
 * the latest reading and add it to a running total, and per-field Read methods return those values
 * one at a time. PushSamples feeds the A, C, E and G pairs, and PushBlock feeds the P to Y pairs.
 * Every Push and Read method takes SyncRoot with Monitor, so all stores from one push land
 * together. Two separate reads may straddle a push, so lock SyncRoot around a group of reads to
 * get values from the same push.
 */
using System.Threading;
using System.ComponentModel.Design;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Graphics;
namespace SPGame
{
    /// <summary>
    /// All members are static, so every instance shares the same readings, and constructing one
    /// adds no state of its own.
    /// </summary>
    public sealed class SharedState
    {

        public SharedState()
        {
        }
        #region 字段



        /// <summary>
        /// Pairs fed by PushBlock. Each latest field holds the argument from the most recent call
        /// and each total field the sum over all calls, both starting at 0. No method here resets a
        /// total.
        /// </summary>
        private static float latestP = 0;
        private static float totalP = 0;
        private static float latestQ = 0;
        private static float totalQ = 0;
        private static float latestR = 0;
        private static float totalR = 0;
        private static float latestT = 0;
        private static float totalT = 0;
        private static float latestS = 0;
        private static float totalS = 0;
        private static float latestU = 0;
        private static float totalU = 0;
        private static float latestV = 0;
        private static float totalV = 0;
        private static float latestW = 0;
        private static float reserveA = 0;
        private static float reserveB = 0;
        private static float latestY = 0;
        private static float totalY = 0;
        private static float totalW = 0;
        private static float latestX = 0;
        private static float totalX = 0;



        /// <summary>
        /// Public and not readonly, so each locked method copies it into a local and exits on that
        /// local, releasing the object it actually entered even if the field is reassigned
        /// meanwhile. Monitor is reentrant, so a caller already holding it can still call the Read
        /// methods.
        /// </summary>
        public static object SyncRoot = new object();

        /// <summary>
        /// Plain public counters that no method here touches, so callers handle any locking around
        /// them themselves.
        /// </summary>
        public static int FrameCount = 0;
        public static int PendingCount = 0;

        /// <summary>
        /// Pairs fed by PushSamples, with the same latest and total meaning as the PushBlock
        /// fields.
        /// </summary>
        static float latestA = 0;
        static float totalA = 0;
        static float latestC = 0;
        static float totalC = 0;
        static float latestE = 0;
        static float totalE = 0;
        static float latestG = 0;
        static float totalG = 0;

        /// <summary>
        /// Read and written only through GetMode and SetMode.
        /// </summary>
        static int mode = 0;

        /// <summary>
        /// Like FrameCount, these are public fields that callers synchronize themselves.
        /// </summary>
        public static int CountA = 0;
        public static int CountB = 0;
        public static int CountC = 0;
        public static int CountD = 0;
        public static int CountE = 0;
        public static int CountF = 0;
        public static int CountG = 0;
        public static int CountH = 0;
        public static int CountI = 0;
        public static int CountJ = 0;
        public static int CountK = 0;
        public static int CountL = 0;
        public static int CountM = 0;

        /// <summary>
        /// phase, label and scale are single values that their setters replace outright, with no
        /// running total. label starts as an empty string rather than null.
        /// </summary>
        static int phase = 0;
        static string label = string.Empty;

        private static float scale = 0;

        #endregion
        #region 静态方法


        /// <summary>
        /// Records one sample set: x goes to the G pair, y to E, px to C and py to A. For example,
        /// pushing x = 2 and then x = 5 leaves ReadLatestG at 5 and ReadTotalG at 7.
        /// </summary>
        public static void PushSamples(float x, float y, float px, float py, float vx, float vy, float ax, float ay)
        {
            // Monitor.Enter sets this only once the lock is held, so the finally block knows
            // whether there is anything to release.
            bool lockTaken = false;
            // The Enter call below reassigns the local from SyncRoot, and Exit later uses this
            // same local, so the object released is exactly the one locked.
            object syncObject = SyncRoot;
            try
            {
                // Entering inside try means an exception after acquisition still reaches finally
                // and releases the lock.
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                // All eight stores happen under one lock, so no reader can see a latest value
                // updated while its total is not.
                latestG = x;
                // Totals are float sums: once a total reaches 16,777,216, adding 1 no longer
                // changes it, because float carries 24 bits of precision.
                totalG += x;
                latestE = y;
                totalE += y;
                latestC = px;
                totalC += px;
                latestA = py;
                totalA += py;

            }
            finally
            {
                // Exit only if Enter actually took the lock, since exiting a Monitor that is not
                // held throws SynchronizationLockException.
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }
        }


        /// <summary>
        /// Returns py from the latest PushSamples call, or 0 if none has happened yet.
        /// </summary>
        public static float ReadLatestA()
        {
            bool lockTaken = false;
            float result;

            object syncObject = SyncRoot;
            try
            {
                // Even a single float read takes the lock, so it never runs between a push's
                // latest and total stores.
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = latestA;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Sum of every py passed to PushSamples.
        /// </summary>
        public static float ReadTotalA()
        {
            bool lockTaken = false;
            float result;
            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = totalA;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns px from the latest PushSamples call.
        /// </summary>
        public static float ReadLatestC()
        {
            bool lockTaken = false;

            float result;
            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = latestC;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Sum of all px values passed to PushSamples.
        /// </summary>
        public static float ReadTotalC()
        {
            bool lockTaken = false;

            float result;
            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = totalC;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns y from the latest PushSamples call.
        /// </summary>
        public static float ReadLatestE()
        {
            bool lockTaken = false;
            float result;

            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = latestE;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Sum of all y values passed to PushSamples.
        /// </summary>
        public static float ReadTotalE()
        {
            bool lockTaken = false;
            float result;

            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = totalE;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns x from the latest PushSamples call.
        /// </summary>
        public static float ReadLatestG()
        {
            bool lockTaken = false;
            float result;
            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = latestG;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Sum of all x values, so after pushes of 2 and 5 it returns 7.
        /// </summary>
        public static float ReadTotalG()
        {
            bool lockTaken = false;
            float result;
            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = totalG;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Records one block of readings into the P to Y pairs under a single lock. The mapping
        /// does not follow argument order: x to P, y to Q, px to R, py to S, wy to T, vx to U, vy
        /// to V, ax to W, ay to X and wx to Y. For example, a call with wx = 3 and wy = 4 makes
        /// ReadLatestY return 3 and ReadLatestT return 4.
        /// </summary>
        public static void PushBlock(float x, float y, float px, float py, float vx, float vy, float ax, float ay, float wx, float wy, float gw)
        {
            bool lockTaken = false;
            object syncObject = SyncRoot;
            try
            {
                // One lock covers all twenty stores, so a caller holding SyncRoot across its reads
                // gets the values of a single block.
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                latestP = x;
                totalP += x;
                latestQ = y;
                totalQ += y;
                latestR = px;
                totalR += px;
                latestS = py;
                totalS += py;
                // wy feeds the T pair.
                latestT = wy;
                totalT += wy;
                latestU = vx;
                totalU += vx;
                latestV = vy;
                totalV += vy;
                latestW = ax;
                totalW += ax;
                latestX = ay;
                totalX += ay;
                // wx lands in the Y pair, not next to wy.
                latestY = wx;
                totalY += wx;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }
        }


        /// <summary>
        /// Returns the value last passed to SetMode, or 0 initially.
        /// </summary>
        public static int GetMode()
        {
            return mode;
        }

        /// <summary>
        /// Overwrites mode; any int is accepted.
        /// </summary>
        public static void SetMode(int value)
        {
            mode = value;
        }




        /// <summary>
        /// Returns phase under SyncRoot, or 0 until SetPhase is called.
        /// </summary>
        public static int GetPhase()
        {
            bool lockTaken = false;
            int result;
            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = phase;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }
        /// <summary>
        /// Replaces phase. Calls from several threads are serialized by the lock, so the last one
        /// to take it wins.
        /// </summary>
        public static void SetPhase(int value)
        {
            bool lockTaken = false;

            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                phase = value;
                ;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

        }

        /// <summary>
        /// Returns the shared string reference. Strings are immutable, so callers cannot change the
        /// stored label through it.
        /// </summary>
        public static string GetLabel()
        {
            bool lockTaken = false;
            string result;
            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = label;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }
        /// <summary>
        /// Stores value as given, including null, which GetLabel would then return.
        /// </summary>
        public static void SetLabel(string value)
        {
            bool lockTaken = false;

            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                label = value;
                ;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

        }

        /// <summary>
        /// Returns scale, or 0 until SetScale is called.
        /// </summary>
        public static float GetScale()
        {
            bool lockTaken = false;
            float result;

            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = scale;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }
        /// <summary>
        /// Replaces scale under the lock; nothing checks its range.
        /// </summary>
        public static void SetScale(float value)
        {
            bool lockTaken = false;

            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                scale = value;
                ;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

        }


        /// <summary>
        /// Returns x from the latest PushBlock call, or 0 before any call.
        /// </summary>
        public static float ReadLatestP()
        {
            bool lockTaken = false;
            float result;
            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = latestP;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Running sum of every x passed to PushBlock.
        /// </summary>
        public static float ReadTotalP()
        {
            bool lockTaken = false;
            float result;
            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = totalP;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns y from the latest PushBlock call.
        /// </summary>
        public static float ReadLatestQ()
        {
            bool lockTaken = false;
            float result;
            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = latestQ;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Sum of all y values passed to PushBlock.
        /// </summary>
        public static float ReadTotalQ()
        {
            bool lockTaken = false;
            float result;
            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = totalQ;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns px from the latest PushBlock call.
        /// </summary>
        public static float ReadLatestR()
        {
            bool lockTaken = false;
            float result;
            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = latestR;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Sum of all px values passed to PushBlock.
        /// </summary>
        public static float ReadTotalR()
        {
            bool lockTaken = false;
            float result;
            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = totalR;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns wy from the latest PushBlock call, since PushBlock stores wy into the T pair.
        /// </summary>
        public static float ReadLatestT()
        {
            bool lockTaken = false;
            float result;

            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = latestT;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Sum of all wy values.
        /// </summary>
        public static float ReadTotalT()
        {
            bool lockTaken = false;
            float result;

            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = totalT;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns py from the latest PushBlock call.
        /// </summary>
        public static float ReadLatestS()
        {
            bool lockTaken = false;
            float result;
            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = latestS;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Sum of all py values passed to PushBlock.
        /// </summary>
        public static float ReadTotalS()
        {
            bool lockTaken = false;
            float result;
            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = totalS;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns vx from the latest PushBlock call.
        /// </summary>
        public static float ReadLatestU()
        {
            bool lockTaken = false;
            float result;
            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = latestU;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Sum of all vx values.
        /// </summary>
        public static float ReadTotalU()
        {
            bool lockTaken = false;
            float result;
            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = totalU;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns vy from the latest PushBlock call.
        /// </summary>
        public static float ReadLatestV()
        {
            bool lockTaken = false;
            float result;
            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = latestV;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Sum of all vy values.
        /// </summary>
        public static float ReadTotalV()
        {
            bool lockTaken = false;
            float result;
            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = totalV;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns ax from the latest PushBlock call; its total is read by ReadTotalW further down.
        /// </summary>
        public static float ReadLatestW()
        {
            bool lockTaken = false;
            float result;

            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = latestW;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Reads reserveA with the same lock pattern as the other readers.
        /// </summary>
        public static float ReadReserveA()
        {
            bool lockTaken = false;
            float result;

            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = reserveA;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        public static float ReadReserveB()
        {
            bool lockTaken = false;
            float result;

            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = reserveB;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns wx from the latest PushBlock call.
        /// </summary>
        public static float ReadLatestY()
        {
            bool lockTaken = false;
            float result;

            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = latestY;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Sum of all wx values.
        /// </summary>
        public static float ReadTotalY()
        {
            bool lockTaken = false;
            float result;

            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = totalY;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Sum of all ax values, the partner of ReadLatestW.
        /// </summary>
        public static float ReadTotalW()
        {
            bool lockTaken = false;
            float result;

            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = totalW;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns ay from the latest PushBlock call.
        /// </summary>
        public static float ReadLatestX()
        {
            bool lockTaken = false;
            float result;
            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = latestX;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Sum of all ay values. Like every total here it keeps accumulating for the life of the
        /// process.
        /// </summary>
        public static float ReadTotalX()
        {
            bool lockTaken = false;
            float result;

            object syncObject = SyncRoot;
            try
            {
                Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
                result = totalX;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncObject);
                }
            }

            return result;
        }


        #endregion 静态方法
    }
}
