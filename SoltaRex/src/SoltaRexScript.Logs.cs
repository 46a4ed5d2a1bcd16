// SoltaRexScript, logs: the start keeps the host's logs, checks for a game crash,
// lists the pending logs and reads the latest versions file; the About screen's button and a crash
// start a send that the tick carries on, one log at a time.
using System;
using GTA;
using GTA.UI;
using SoltaRex.Network;
using SoltaRex.Properties;
using SoltaRex.UI;

namespace SoltaRex
{
    public partial class SoltaRexScript
    {
        partial void InitLogs()
        {
            LogReport.MoveExternalLogsAfterClosing();
            LogReport.CheckReportNeeded();
            Menus.SetLogSendingHandler(() => LogReport.LogSendingType = LogReport.RequestType.MANUAL);
            LatestVersions.OnLatestVersionRetrieved += ready => RunOnNextTick(() => ReportOutdatedVersions(ready));
            LatestVersions.Retrieve();
        }

        partial void TickLogs()
        {
            if (LogReport.LogSendingType != LogReport.RequestType.NONE)
                LogReport.SendNextPendingLogFile(Game.Player.Name);
        }

        /// <summary>
        /// Posts the OutdatedVersion ticker for the mod and for the script host when the versions file
        /// names a newer one.
        /// </summary>
        private static void ReportOutdatedVersions(bool ready)
        {
            if (!ready)
                return;
            Version host = SHVDNReflectionAccess.SHVDNAssembly?.GetName().Version;
            if (!LatestVersions.IsModUpToDate(Config.ModVersion))
                ReportOutdated("SoltaRex", Config.ModVersion, LatestVersions.LatestModVersion);
            if (host != null && !LatestVersions.IsScriptHookVDotNetUpToDate(host))
                ReportOutdated("ScriptHookVDotNet", host, LatestVersions.LatestScriptHookVDotNetVersion);
        }

        private static void ReportOutdated(string part, Version current, Version latest)
        {
            Log.Information($"{part} {current} is older than {latest}");
            Notification.PostTicker(Utils.Format(Strings.OutdatedVersion, part), true, true);
        }
    }
}
