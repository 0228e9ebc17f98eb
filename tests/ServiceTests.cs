/*
 * Runs the service through ServiceRun and checks its log and the recorded iisreset calls. The
 * checks cover the startup and shutdown lines, the four task checks on each tick, reloading on a
 * settings save, and a single IIS restart when due. One test calls reload and walk directly in a
 * tight loop, and another compares the installer's service name with the one the service sets.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Xunit;

namespace SELDABEX.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void ServiceStartsWalksTheFourTasksEachTickAndStops()
        {
            using (ServiceRun svc = new ServiceRun())
            {
                // Two DoBackUp check lines mean that at least two ticks have walked all the tasks.
                svc.WaitFor("检测服务DoBackUp:", 2);
                svc.Stop();
                string log = svc.Log;
                Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), log);
                Assert.Contains(":SolteFen服务启动\r\n", log);
                Assert.True(ServiceRun.CountOf(log, ":开始执行服务:\r\n") >= 2);
                Assert.Contains(":检测服务IIS:", log);
                // The IIS check line ends with SplitNum, SplitUnit and ActionString as read from
                // the built Setting.txt.
                Assert.Contains(",1,天,IIS重启\r\n", log);
                foreach (string task in new[] { "MySql", "RePair", "DoBackUp" })
                    Assert.Contains(":检测服务" + task + ":", log);
                Assert.EndsWith(":服务终止\r\n", log);
            }
        }

        [Fact]
        public void TasksReloadWhenTheSettingsFileIsSaved()
        {
            using (ServiceRun svc = new ServiceRun())
            {
                svc.WaitFor(",1,天,IIS重启\r\n");
                // The new file has MySql lines only, so after the reload the IIS task reads no
                // keys.
                File.WriteAllText(svc.SettingsFile, "MySql.IsEnable=false\nMySql.StartTime=2026-01-01 02:30:00\nMySql.SplitNum=5\nMySql.SplitUnit=分钟\nMySql.ActionString=MySql备份\n", Encoding.UTF8);
                string log = svc.WaitFor(",5,分钟,MySql备份\r\n");
                int reloaded = log.IndexOf(",5,分钟,MySql备份\r\n");
                // Across the two ticks after the reload line, the old IIS values must no longer be
                // logged.
                Assert.DoesNotContain(",1,天,IIS重启", svc.WaitFor("开始执行服务:", 2, reloaded).Substring(reloaded));
            }
        }

        [Fact]
        public void ReloadsAndTicksAtTheSameMomentsLeaveTheWalkAndTheLogWorking()
        {
            string dir = Path.Combine(Path.GetTempPath(), "SolteFen-" + Guid.NewGuid().ToString("N"));
            // Points the private static ServicePath at a fresh folder so that the log is written
            // there.
            typeof(IIS7Service).GetField("ServicePath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, dir);
            // 3000 reloads, each followed by a walk on the same thread.
            for (int n = 0; n < 3000; n++)
            {
                ClsServiceAction.DoLoadSetting();
                ClsServiceAction.DoAction(null, null);
            }
            Thread.Sleep(500);
            ClsServiceAction.DoAction(null, null);
            Thread.Sleep(500);
            string log = File.ReadAllText(IIS7Service.LogFilePath, Encoding.GetEncoding("GB2312"));
            // The expected line shows the default DateTime, SplitNum 0 and an empty unit and
            // action, which are the values of a task with no settings lines.
            Assert.EndsWith(":检测服务DoBackUp:01/01/0001 00:00:00,0,,\r\n", log);
            File.Delete(IIS7Service.LogFilePath);
            Directory.Delete(dir + @"\Log", true);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        [Fact]
        public void AnEnabledIISTaskRunsOnceWhenDueAndADisabledOneNever()
        {
            // Both tasks fall due four seconds from now, to the second, but only IIS is enabled.
            string due = DateTime.Now.AddSeconds(4).ToString("yyyy-MM-dd HH:mm:ss");
            using (ServiceRun svc = new ServiceRun(
                "IIS.IsEnable=true\nIIS.StartTime=" + due + "\nIIS.SplitNum=1\nIIS.SplitUnit=天\nIIS.ActionString=IIS重启\n" +
                "RePair.IsEnable=false\nRePair.StartTime=" + due + "\nRePair.SplitNum=1\nRePair.SplitUnit=分钟\nRePair.ActionString=IIS关闭\n"))
            {
                string log = svc.WaitFor("执行IIS服务操作结束");
                // Three more ticks after the IIS action give a second run time to show in the log.
                svc.WaitFor("开始执行服务:", 3, log.Length);
                svc.Stop();
                Assert.Equal(1, ServiceRun.CountOf(svc.Log, "执行IIS服务操作:"));
                string[] calls = File.ReadAllLines(svc.IisState);
                Assert.Single(calls);
                // The first 16 characters of due are its date, hour and minute.
                Assert.StartsWith(due.Substring(0, 16), calls[0]);
                // force false gives /noforce.
                Assert.EndsWith(" iisreset /restart /noforce -> running", calls[0]);
            }
        }

        [Fact]
        public void InstallerRegistersTheNameTheServiceSets()
        {
            ServiceInstaller installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
            // The field is read by reflection because it is private static, and the installer must
            // register that same name.
            object serviceName = typeof(IIS7Service).GetField("serviceName", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal(serviceName, installer.ServiceName);
        }
    }
}
