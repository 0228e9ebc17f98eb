/*
 * Hosts the scheduler as a Windows service. The constructor records the executable's folder and
 * loads the task settings. OnStart creates or re-enables a timer that raises
 * ClsServiceAction.DoAction every SecondCount seconds, and OnStop only disables it. AddLog appends
 * GB2312 text to a per-day file in a Log folder beside the executable.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.ServiceProcess;
using System.Timers;
using System.Reflection;
using System.Text;

namespace SELDABEX
{
    class IIS7Service : ServiceBase
    {
        Timer timer1 = null;
        private int SecondCount = 1;           //执行间隔(单位为秒)
        private System.ComponentModel.IContainer components = null;
        static String ServicePath = "", serviceName= "SolteFen";
        public IIS7Service()
        {
            InitializeComponent();
            ServiceName = serviceName;
            // The log folder is based on the entry assembly's location, not the current directory,
            // which for a service is normally the system folder.
            ServicePath = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            ClsServiceAction.DoLoad();
        }
        protected override void OnStart(string[] args)
        {
            AddLog(serviceName + "服务启动",true);
            // Reusing the existing timer on a later start avoids attaching DoAction to it a second
            // time.
            if (timer1 == null)
            {
                timer1 = new Timer();
                timer1.Interval = 1000 * SecondCount;
                timer1.Elapsed += new ElapsedEventHandler(ClsServiceAction.DoAction);
                timer1.Enabled = true;
            }
            else
            {
                timer1.Enabled = true;
            }

        }

        protected override void OnStop()
        {
            if(timer1!=null)timer1.Enabled = false;
            AddLog("服务终止",true);
        }

        public void SynData(object sender, ElapsedEventArgs e)
        {
            
        }
        public static string LogFilePath
        {
            get
            {
               
                // One file per day, named yyyyMMdd.log.
                return LogRoot + @"\" + DateTime.Now.ToString("yyyyMMdd") + ".log";
            }
        }
        static String LogRoot
        {
            get { String wd = ServicePath + @"\Log"; 
                // Creates the Log folder the first time any path is requested.
                if (!Directory.Exists(wd))Directory.CreateDirectory(wd);
                return wd;
            }
        }
     
        // The timer and the worker threads log at the same moments; one write at a time keeps
        // the file from being opened twice.
        static object LogLock = new object();
        public static void AddLog(string logtxt,bool AddTime=false)
        {
            // Without AddTime the text is written exactly as given, with no timestamp and no line
            // break.
            if(AddTime)
            logtxt =  DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+":"+ logtxt+"\r\n";
            lock (LogLock) File.AppendAllText(LogFilePath, logtxt, Encoding.GetEncoding("GB2312"));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    }
}
