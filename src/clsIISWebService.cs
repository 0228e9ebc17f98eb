/*
 * Restarts, starts or stops IIS by running Windows' iisreset command and waiting for it to end.
 * force false adds /noforce, so that IIS is not stopped by force. A command that cannot be run or
 * that exits with an error throws.
 */
using System;
using System.Diagnostics;

namespace SELDABEX
{
    class clsIISWebService
    {
        public static void IISReStart(bool force)
        {
            IISReset("/restart", force);
        }

        public static void IISStart(bool force)
        {
            IISReset("/start", force);
        }

        public static void IISStop(bool force)
        {
            IISReset("/stop", force);
        }

        static void IISReset(string action, bool force)
        {
            ProcessStartInfo info = new ProcessStartInfo("iisreset", force ? action : action + " /noforce");
            info.UseShellExecute = false;
            using (Process p = Process.Start(info))
            {
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception("iisreset " + info.Arguments + " 退出码 " + p.ExitCode);
            }
        }
    }
}
