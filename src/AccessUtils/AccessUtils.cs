using System;
using System.Collections.Generic;
using log4net;

namespace AccessUtils
{
    /// <summary>The loggers of the service, configured from the program's App.config.</summary>
    public class AccessUtils
    {
        public static ILog Log { get; } = LogManager.GetLogger("AccessTrack");

        public static ILog LogPush { get; } = LogManager.GetLogger("PushServer");
    }

    /// <summary>One block of a day in a time zone: from StartHour to StopHour.</summary>
    public class DayScheduleBlock
    {
        public DateTime StartHour { get; set; }
        public DateTime StopHour { get; set; }
    }

    public class DayScheduleBlockCollection
    {
        private readonly List<DayScheduleBlock> _blocks = new List<DayScheduleBlock>();

        public int Count => _blocks.Count;

        public DayScheduleBlock this[int index] => _blocks[index];

        public void Add(DayScheduleBlock block) => _blocks.Add(block);
    }
}
