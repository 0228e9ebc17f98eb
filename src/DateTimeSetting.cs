/*
 * One scheduled task, read from the settings keys <Name>.IsEnable, <Name>.StartTime,
 * <Name>.SplitNum, <Name>.SplitUnit and <Name>.ActionString; a task with no lines is disabled.
 * The task falls due at StartTime and then every SplitNum SplitUnit (分钟, 小时 or 天). ShouldRun
 * answers true once for each due moment after Load, so moments that passed before it are not
 * caught up.
 */
using System;

namespace SELDABEX
{
    class DateTimeSetting
    {
        public string Name;
        public DateTime StartTime;
        public int SplitNum;
        public string SplitUnit = "";
        public string ActionString = "";
        public bool IsEnable;
        DateTime LastCheck;

        public DateTimeSetting(string name)
        {
            Name = name;
        }

        public void Load()
        {
            bool.TryParse(glb.DB.GetValue(Name + ".IsEnable"), out IsEnable);
            DateTime.TryParse(glb.DB.GetValue(Name + ".StartTime"), out StartTime);
            int.TryParse(glb.DB.GetValue(Name + ".SplitNum"), out SplitNum);
            SplitUnit = glb.DB.GetValue(Name + ".SplitUnit");
            ActionString = glb.DB.GetValue(Name + ".ActionString");
            LastCheck = DateTime.Now;
        }

        /// <summary>
        /// time is the moment to check, "" meaning now. True when a due moment lies after the
        /// previous check (or the load) and not after time.
        /// </summary>
        public bool ShouldRun(string time)
        {
            DateTime now = time == "" ? DateTime.Now : DateTime.Parse(time);
            TimeSpan step = TimeSpan.Zero;
            if (SplitUnit == "分钟") step = TimeSpan.FromMinutes(SplitNum);
            if (SplitUnit == "小时") step = TimeSpan.FromHours(SplitNum);
            if (SplitUnit == "天") step = TimeSpan.FromDays(SplitNum);
            // The last due moment not after now; without a positive interval only StartTime.
            DateTime due = StartTime;
            if (step > TimeSpan.Zero && now > StartTime) due = StartTime.AddTicks((now - StartTime).Ticks / step.Ticks * step.Ticks);
            bool run = due > LastCheck && due <= now;
            LastCheck = now;
            return run;
        }
    }
}
