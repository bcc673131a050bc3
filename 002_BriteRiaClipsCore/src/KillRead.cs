/*
 * Holds the crops and weapon readings from one kill, filled by another thread while KillEvent
 * reads them. KillEvent waits on Done before calling Hit, and on Checked before reading Rejected.
 */
using OpenCvSharp;

namespace BriteRia.Clips.Core
{
    /// <summary>The crops of a kill beside the weapon found in them.</summary>
    public sealed class KillRead
    {
        private KillFeed.Row? _feed;
        public volatile bool Rejected;
        /// <summary>
        /// Counts pixels times bytes per pixel, so a 100x50 three-channel byte crop adds 5000 * 3 =
        /// 15000.
        /// </summary>
        public long CropBytes
        {
            get
            {
                long b = 0;
                // HudCrops' lock also guards FeedCrops, here and in DropCrops.
                lock (HudCrops)
                    foreach (var m in HudCrops.Concat(FeedCrops))
                        b += m.Total() * m.ElemSize();
                return b;
            }
        }

        public KillFeed.Row? Feed { get { lock (_gate) return _feed; } set { lock (_gate) _feed = value; } }
        public string InHand { get { lock (_gate) return _inHand; } set { lock (_gate) _inHand = value; } }

        public KillHit Hit()
        {
            // InHand is passed as a delegate, so it is read only when Combine calls it.
            return Weapons.Combine(Feed, () => InHand);
        }

        public void DropCrops()
        {
            lock (HudCrops)
            {
                // Disposing frees each Mat's native memory, which clearing the lists alone would
                // not.
                foreach (var m in HudCrops.Concat(FeedCrops)) m.Dispose();
                HudCrops.Clear();
                FeedCrops.Clear();
            }
        }
        private readonly object _gate = new();
        private string _inHand = "";
        public List<Mat> HudCrops { get; } = [];

        public List<Mat> FeedCrops { get; } = [];

        public ManualResetEventSlim Done { get; } = new();

        public ManualResetEventSlim Checked { get; } = new();
    }
}
