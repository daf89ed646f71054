/*
 * Holds one weekday's DayScheduleBlocks in a private list that is exposed only through Count, an
 * indexer and Add. Add appends without sorting, so the start order depends on the order in which
 * blocks are added.
 */
using System.Collections.Generic;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// The DayScheduleBlocks of one weekday, in start order.
    /// </summary>
    public class DayScheduleBlockCollection
    {
        private readonly List<DayScheduleBlock> _blocks = new List<DayScheduleBlock>();

        public int Count
        {
            get { return _blocks.Count; }
        }

        public DayScheduleBlock this[int i]
        {
            get { return _blocks[i]; }
        }

        public void Add(DayScheduleBlock block)
        {
            _blocks.Add(block);
        }
    }
}
