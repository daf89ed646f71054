/*
 * Wraps a list of parking lot panels with a count and a read-only indexer; only this assembly can
 * add, and ToCollection fills it in row order. An out-of-range index throws.
 */
using System.Collections.Generic;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// A list of parking lot panels.
    /// </summary>
    public class ParkingLotsPanelsCollection
    {
        private readonly List<ParkingLotsPanels> _panels = new List<ParkingLotsPanels>();

        public int Count
        {
            get { return _panels.Count; }
        }

        public ParkingLotsPanels this[int index]
        {
            get { return _panels[index]; }
        }

        internal void Add(ParkingLotsPanels panel)
        {
            _panels.Add(panel);
        }
    }
}
