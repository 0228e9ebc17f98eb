/*
 * Runs the scheduled tasks. Every timer tick calls DoAction, which starts one worker thread that
 * walks Tasks and passes each enabled task to the handler chosen by the prefix of its ActionString.
 * DoLoadSetting rebuilds Tasks on its own thread, at load time and whenever evDbChange fires. Each
 * thread is guarded by a static field that is non-null while it runs, so a tick or reload arriving
 * meanwhile is dropped, not queued.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace SELDABEX
{
    class ClsServiceAction
    {
        static List<DateTimeSetting> Tasks = new List<DateTimeSetting>();
        static Thread ActionThread = null;
        /// <summary>
        /// Counts ticks so that every 60th tick, about once a minute at the one-second interval,
        /// writes a heartbeat log line.
        /// </summary>
        static int TickCount = 0;
        // Ticks arrive on pool threads and may overlap; one at a time keeps two walks from starting.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void DoAction(object sender, System.Timers.ElapsedEventArgs e)
        {
            IIS7Service.AddLog("开始执行服务:", true);
            DateTime dt=DateTime.Now;
            // Skips the tick while the previous walk is still running. The start line above is
            // logged regardless.
            if (ActionThread != null) return;
            ActionThread = new Thread(() =>
            {
                //检查任务种类哪些符合条件
                foreach (DateTimeSetting t in Tasks)
                {
                    IIS7Service.AddLog(string.Format("检测服务{0}:{1},{2},{3},{4}", t.Name, t.StartTime.ToString(), t.SplitNum, t.SplitUnit, t.ActionString),true);
                    if (!t.IsEnable) { 
                        continue;
                    }
                    else 
                    {
                        try
                        {
                            // Exceptions thrown by a handler are logged so that the walk can
                            // continue with the remaining tasks.
                            if (t.ActionString.StartsWith("IIS")) DoActionIIS(t);
                            if (t.ActionString.StartsWith("MySql")) DoActionMySql(t);
                            if (t.ActionString.StartsWith("RePair")) DoActionRePair(t);
                            if (t.ActionString.StartsWith("Backup")) DoActionBackup(t);
                        }
                        catch (Exception E)
                        {
                            IIS7Service.AddLog("执行服务出错！" + E.Message, true);
                        }
                    }
                }
                ActionThread = null;
            });
            ActionThread.Start();
            TickCount++;
            if (TickCount == 60) 
            {
                IIS7Service.AddLog("后台服务正常",true);
                TickCount = 0;
            }
            // The time measured covers only starting the worker thread, not the walk itself.
            IIS7Service.AddLog(string.Format("执行服务用时{0}ms\r\n",(DateTime.Now-dt).TotalMilliseconds),true);
        }

        public static void DoActionMySql(DateTimeSetting m) { }
        static Thread ThIIS = null;
        public static void DoActionIIS(DateTimeSetting m) 
        {
            // Returns at once if an earlier action is still running, or if ShouldRun on the
            // setting returns false.
            if (ThIIS != null) return;
            if (!m.ShouldRun("")) return;
            ThIIS = new Thread(() =>
            {
                IIS7Service.AddLog("执行IIS服务操作:", true);
                string s = m.ActionString.Trim();
                try
                {
                    if(s.StartsWith("IIS重启"))clsIISWebService.IISReStart(false);
                    if (s.StartsWith("IIS开启")) clsIISWebService.IISStart(false);
                    if (s.StartsWith("IIS关闭")) clsIISWebService.IISStop(true);
                }
                catch (Exception E) 
                {
                    IIS7Service.AddLog("执行IIS服务操作异常" + E.Message, true);
                }
                IIS7Service.AddLog("执行IIS服务操作结束", true);
                // Clearing the field lets the next matching tick start a new action.
                ThIIS = null;
            });
            ThIIS.Start();
        }
        public static void DoActionRePair(DateTimeSetting m) { }
        public static void DoActionBackup(DateTimeSetting m) { }
        public static void DoLoad() 
        {
            DoLoadSetting();
            glb.DB.evDbChange += new EventHandler(DB_evDbChange);
        }

        static void DB_evDbChange(object sender, EventArgs e)
        {
            DoLoadSetting();
        }

        static Thread LoadThSetting = null;
        public static void DoLoadSetting()
        {
            // A reload requested while one is in progress is dropped rather than run a second
            // time.
            if (LoadThSetting != null) return;
            LoadThSetting = new Thread(() => 
            {
                //检查任务设置
                //只保留一个备份任务，重新生成
                List<DateTimeSetting> ts = new List<DateTimeSetting>();
                DateTimeSetting IISDTSet = new DateTimeSetting("IIS");
                IISDTSet.Load();
                DateTimeSetting MySqlDTSet = new DateTimeSetting("MySql");
                MySqlDTSet.Load();
                DateTimeSetting rePairDTSet = new DateTimeSetting("RePair");
                rePairDTSet.Load();
                DateTimeSetting bkDTSet = new DateTimeSetting("DoBackUp");
                bkDTSet.Load();

                ts.Add(IISDTSet);
                ts.Add(MySqlDTSet);
                ts.Add(rePairDTSet);
                ts.Add(bkDTSet);
                // A walk in progress keeps the list it started on.
                Tasks = ts;
                LoadThSetting = null;
            });
            LoadThSetting.Start();
        }

    }
}
