/*
 * Collects log files and uploads them one at a time to a log server. CheckReportNeeded runs once
 * on a background thread. It scans the Windows Application event log for new GTA5.exe errors; if
 * any are found it writes them to a crash log and switches the send mode to AUTO. It then trims
 * the log folder when it holds more than the file limit, builds the list of files to send, and
 * sets the generated flag. Each call to SendNextPendingLogFile takes the first unsent file and
 * posts it through SendLogFile, which deletes the file on an OK response and clears the upload
 * flag. MoveExternalLogsAfterClosing separately copies the script hook logs to names starting with
 * Log.LogFilePrefix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json;
using GTA;
using GTBikeNetworkMessages;
using SoltaRex.Properties;
using RageCoop.Core;
using GTA.UI;
using System.Windows.Forms;
using RageCoop.Client.Scripting;

namespace SoltaRex.Network
{
    /// <summary>
    /// Log Send functionality
    /// </summary>
    internal static class LogReport
    {
        /// <summary>
        /// Type of resquest when sending log
        /// </summary>
        public enum RequestType
        {
            /// <summary>
            /// No sending
            /// </summary>
            NONE,
            /// <summary>
            /// User ask to send
            /// </summary>
            MANUAL,
            /// <summary>
            /// Crash detection
            /// </summary>
            AUTO,
        }

        /// <summary>
        /// Represent an element contained in the log repport
        /// </summary>
        private class LogFile
        {
            /// <summary>
            /// File absolute path
            /// </summary>
            public string Path;
            /// <summary>
            /// Specify of the file is sent
            /// </summary>
            public bool Sent;

            /// <summary>
            /// A new entry starts with Sent false, so it is picked by SendNextPendingLogFile and
            /// counted by LogsAvailable.
            /// </summary>
            public LogFile(string path)
            {
                Path = path;
            }

        }

        /// <summary>
        /// When the folder holds more files than this, CheckReportNeeded deletes only the group
        /// sharing the oldest timestamp prefix in one run, so the folder can still stay above the
        /// limit afterwards.
        /// </summary>
        const int MAX_LOG_FILES_IN_DIR = 50;
        static readonly string LOGREPORT_URL = Config.LogServerURL;
        /// <summary>
        /// Query-string start that SendLogFile places directly after the base URL, followed by
        /// "&amp;" and the name and mode parameters.
        /// </summary>
        const string SOLTAREX_KEY = "?code=YOUR_LOG_UPLOAD_KEY";
        const string SCHV_LOG_FILE = "ScriptHookV.log";
        const string SCHVDN_LOG_FILE = "ScriptHookVDotNet.log";
        /// <summary>
        /// Written under the log prefix by SearchEventLogForErrors; files ending with this name
        /// join the send list whatever their age.
        /// </summary>
        static string GTA_CRASH_LOG_FILE = "GTA5_crash.log";
        /// <summary>
        /// Null until the CheckReportNeeded thread finishes; LogsAvailable treats null as no logs.
        /// </summary>
        static LogFile[] logFiles;
        /// <summary>
        /// Guard that allows one upload thread at a time. SendNextPendingLogFile sets it, and
        /// SendLogFile clears it when an upload ends or SendNextPendingLogFile clears it when no
        /// file is left.
        /// </summary>
        static bool uploadInProgress = false;
        static StreamWriter _logReportWriter;
        /// <summary>
        /// Set once, after logFiles is assigned. It gates all sending, and it stops
        /// CheckReportNeeded from starting again.
        /// </summary>
        static bool logReportGenerated = false;
        /// <summary>
        /// MANUAL or AUTO enables sending. The server receives it as m=y for MANUAL and m=n
        /// otherwise. It goes back to NONE once every file is marked sent.
        /// </summary>
        public static RequestType LogSendingType = RequestType.NONE;

        /// <summary>
        /// One shared HttpClient is reused for every upload.
        /// </summary>
        static HttpClient client = new HttpClient();

        /// <summary>
        /// Maintain a backup copy of the external game log files
        /// </summary>
        public static void MoveExternalLogsAfterClosing()
        {
            // The copying runs on its own thread so the caller is not blocked by file I/O.
            Thread t = new Thread(() =>
            {
                try
                {
                    // Each log is copied only if it exists. An exception from either copy is
                    // logged and ends the thread, so a failure on the first file also skips the
                    // second.
                    if (File.Exists(SCHV_LOG_FILE))
                    {
                        DateTime fileDate = File.GetCreationTime(SCHV_LOG_FILE);
                        File.Copy(SCHV_LOG_FILE, Log.LogFilePrefix + SCHV_LOG_FILE);
                    }
                    if (File.Exists(SCHVDN_LOG_FILE))
                    {
                        DateTime fileDate = File.GetCreationTime(SCHVDN_LOG_FILE);
                        File.Copy(SCHVDN_LOG_FILE, Log.LogFilePrefix + SCHVDN_LOG_FILE);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Error creating copies of external logs: " + e.Message);
                }
            });
            t.Start();
        }

        /// <summary>
        /// Returns false before the list is built, and returns true while at least one entry has
        /// not been marked sent.
        /// </summary>
        public static bool LogsAvailable()
        {
            return logFiles != null && logFiles.Any(f => !f.Sent);
        }

        /// <summary>
        /// Send Log file to URL with authentication
        /// </summary>
        /// <param name="logFile">Source file</param>
        private static async void SendLogFile(LogFile logFile, string playerName)
        {
            // Only one upload runs at a time: SendNextPendingLogFile takes the upload flag before it
            // starts the thread that calls this. Nothing is sent before the file list has been built.
            if (logReportGenerated)
            {
                // A missing file is logged and skipped. The upload flag is still cleared at the
                // end so the next call can move on.
                if (File.Exists(logFile.Path))
                {
                    // Sets TLS 1.2 for the whole process before the request is made.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    try
                    {
                        // The whole file is read into memory. A read error, such as a locked file,
                        // lands in the outer catch and is logged as a warning.
                        using (ByteArrayContent content = new ByteArrayContent(File.ReadAllBytes(logFile.Path)))
                        {
                            try
                            {
                                using (MultipartFormDataContent formData = new MultipartFormDataContent())
                                {
                                    // The form part is named "logfile", and the file's path is
                                    // given as its file name.
                                    formData.Add(content, "logfile", logFile.Path);
                                    // For player "A B" in manual mode this yields "&n=A%20B&m=y".
                                    // A null name sends an empty n value.
                                    string urlParameters = "&n=" + Uri.EscapeDataString(playerName ?? string.Empty) + "&m=";
                                    urlParameters += (LogSendingType == RequestType.MANUAL ? 'y' : 'n');
                                    // The first await returns control to the calling thread, so
                                    // SendNextPendingLogFile marks the file sent before the server
                                    // answers.
                                    HttpResponseMessage response = await client.PostAsync(LOGREPORT_URL + SOLTAREX_KEY + "&" + urlParameters, formData);
                                    if (response != null)
                                    {
                                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                                        {
                                            Log.Verbose($"Log file {logFile.Path} sent successfully for user {playerName}, {LogSendingType}");
                                            // The file is deleted only on 200 OK. On other
                                            // statuses it stays on disk but has already been
                                            // marked sent for this session.
                                            File.Delete(logFile.Path);
                                        }
                                        else
                                        {
                                            Log.Error($"Log file {logFile.Path} failed to send. HTTP Response is {response.StatusCode}");
                                        }
                                    }

                                }
                            }
                            catch (Exception e)
                            {
                                Log.Error("Error sending logs to the server: " + e.Message);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Warning("The Log file " + logFile.Path + " can't be open. Skip sending. " + e.Message);
                    }
                }
                else
                {
                    Log.Warning("Log File " + logFile.Path + " not found. Skip sending.");
                }
                // This is reached after success, an HTTP or read failure, or a missing file.
                // Clearing the flag lets the next SendNextPendingLogFile call start another
                // upload.
                uploadInProgress = false;
            }
        }

        /// <summary>
        /// Event Log system check from the Windows OS
        /// </summary>
        /// <returns>Return the amount of relevant GTA5.exe errors. Filters on entries newer than the last crash time whose message names the application</returns>
        private static int SearchEventLogForErrors()
        {
            string eventLogType = "Application";
            string applicationName = "GTA5.exe";
            int dataCount = 0;
            try
            {
                Log.Verbose("Start creation of GTA5_Crash.log file");
                using EventLog eventLog = new EventLog(eventLogType);
                // Keeps Error entries newer than the stored crash time, compared in ticks, whose
                // message contains "GTA5.exe", ordered newest first.
                List<EventLogEntry> finalList = eventLog.Entries.Cast<EventLogEntry>().Where(entry => (entry.EntryType == EventLogEntryType.Error) &&
                                                                                                entry.TimeGenerated.Ticks > Config.LastGTAVCrashTime &&
                                                                                                (entry.Message.Contains(applicationName))).
                                                                                                OrderByDescending(entry => entry.TimeGenerated).ToList();
                // This count is returned; the result is 0 when nothing matches or when an
                // exception is thrown.
                dataCount = finalList.Count;
                if (finalList.Count > 0)
                {
                    // Creates or overwrites the crash log under the current log prefix.
                    _logReportWriter = new StreamWriter(Log.LogFilePrefix + GTA_CRASH_LOG_FILE);
                    _logReportWriter.WriteLine("Collection of event of type Error from the windows event log " + eventLogType + "\n");
                    foreach (EventLogEntry entry in finalList)
                    {
                        // Advances the stored crash time so the next search skips these entries.
                        // For example, with a stored value of 100 and entries at 300 and 200
                        // ticks, the first entry sets it to 300 and the second leaves it
                        // unchanged.
                        if (entry.TimeGenerated.Ticks > Config.LastGTAVCrashTime)
                            Config.LastGTAVCrashTime = entry.TimeGenerated.Ticks; 
                        _logReportWriter.WriteLine(string.Format("Time   : {0}", entry.TimeGenerated));
                        _logReportWriter.WriteLine("Source : " + entry.Source);
                        _logReportWriter.WriteLine("Message: " + entry.Message);
                        _logReportWriter.WriteLine("-------------------------------------------------");
                    }
                    _logReportWriter.Close();
                    Log.Verbose("GTA5_Crash.log file created successfully");
                }
                else
                {
                    Log.Verbose("No new crashes found in the Event Log");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Searching for GTA5.exe errors in event log failed: " + ex.Message);
            }
            return dataCount;
        }

        /// <summary>
        /// Send the first log file not yet sent
        /// </summary>
        public static void SendNextPendingLogFile(string playerName)
        {
            // Three conditions must all hold: the list is built, a send mode is requested, and no
            // upload is running.
            if (logReportGenerated && LogSendingType != RequestType.NONE && !uploadInProgress)
            {
                // The flag is taken before the thread starts, so a second call made right after
                // this one is rejected.
                uploadInProgress = true;
                Thread t = new Thread(() =>
                {
                    // Get the first log file not yet sent
                    LogFile logFileToSend = logFiles.FirstOrDefault(f => f.Sent == false);
                    // Each call handles at most one file; the caller has to keep calling to drain
                    // the list.
                    if (logFileToSend != null)
                    {
                        SendLogFile(logFileToSend, playerName);
                        // This runs as soon as SendLogFile hits its first await, so a file whose
                        // upload later fails is not retried in this session.
                        logFileToSend.Sent = true;
                        return;
                    }
                    // With nothing left, the flag is cleared and sending is switched off, so later
                    // calls do nothing until a mode is set again.
                    uploadInProgress = false;
                    LogSendingType = RequestType.NONE;
                });
                t.Start();
            }

        }

        /// <summary>
        /// Prepare structures
        /// </summary>
        public static void CheckReportNeeded()
        {
            // Once logReportGenerated is true, later calls do nothing.
            if (!logReportGenerated)
            {
                Thread t = new Thread(() =>
                {
                    // New crash entries switch to automatic sending; otherwise the current mode is
                    // kept.
                    if (SearchEventLogForErrors() != 0)
                    {
                        LogSendingType = RequestType.AUTO;
                    }
                    // Sorted by path so that names starting with a timestamp come oldest first.
                    var dirLogFiles = Directory.GetFiles(Config.UserLogsPath).OrderBy(s => s).ToArray();
                    if (dirLogFiles.Length > MAX_LOG_FILES_IN_DIR)
                    {
                        // Clean old files based on oldest filename date/hour
                        string delDatetime = Path.GetFileName(dirLogFiles[0]).Substring(0, "yyyymmdd-hhmm".Length);
                        // Takes the first 13 characters of the oldest name and deletes every file
                        // in the folder that starts with them, including the oldest file itself.
                        string[] delFiles = Directory.GetFiles(Config.UserLogsPath, delDatetime + "*");
                        foreach (string fileToDeletePath in delFiles)
                        {
                            File.Delete(fileToDeletePath);
                            Log.Verbose("Deleting old Log file " + fileToDeletePath);
                        }
                    }
                    // Now refresh the list with the new log file from user data
                    logFiles = Directory.GetFiles(Config.UserLogsPath).Where(f => File.GetCreationTime(f) < DateTime.Now.AddMinutes(-5) || f.EndsWith(GTA_CRASH_LOG_FILE)).OrderBy(s => s).Select(s => new LogFile(s)).ToArray();
                    // Set only after logFiles is assigned, so sending never sees a null list.
                    logReportGenerated = true;
                });
                t.Start();
            }

        }
    }
}
