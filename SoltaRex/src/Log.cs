/*
 * Writes timestamped log lines to a file named from the user logs path, the time the file was
 * opened and SoltaRex.log. Each message is also mirrored to the SHVDN console and, optionally, the
 * process console. The static constructor opens the file on first use. Each level method checks
 * LogLevel, sets the console colour and hands the line to WriteLine, which writes under a lock and
 * resets the colour to white. Close writes a closing line, flushes and releases the writer, and
 * Open can reopen it afterwards.
 */
using System;
using System.IO;


namespace SoltaRex
{
    public static class Log
    {
        public static string LOG_FILE_NAME = "SoltaRex.log";
        /// <summary>
        /// Re-evaluated on each read, so each Open gets a file name with the current time.
        /// </summary>
        public static string LogFilePrefix { get { return Config.UserLogsPath + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "_"; } }
        private static StreamWriter _logWriter = null;
        private static readonly object _theLock = new object();

        public enum LogLevels { Fatal, Error, Warning, Information, Debug, Verbose }
        /// <summary>
        /// Levels are ordered from Fatal to Verbose, so a message is kept when its level is at or
        /// below this value.
        /// </summary>
        public static LogLevels LogLevel = LogLevels.Information;
        public static bool ConsoleOutput = false;

        private static bool IsOpen = false;

        static Log()
        {
            Open();
        }

        public static void Open()
        {
            try
            {
                if (!IsOpen)
                {
                    // A failure here leaves IsOpen false, so later writes skip the file but still
                    // reach the consoles.
                    _logWriter = new StreamWriter(LogFilePrefix + LOG_FILE_NAME);
                    _logWriter.WriteLine($"Log file open at {DateTime.Now:s}");
                    IsOpen = true;
                }
            }
            catch (Exception ex)
            {
                IsOpen = false;
                SHVDNReflectionAccess.LogToSHVDNConsole(LogLevels.Fatal, $"Error opening log file: {ex}\n");
            }
        }

        private static void WriteLine(string message, string logLevel)
        {
            var messageToWrite = $"{DateTime.Now:yyMMdd HH:mm:ss.fff} - {logLevel} - {message}\n";
            lock (_theLock)
            {
                if (IsOpen)
                {
                    try
                    {
                        _logWriter.Write(messageToWrite);
                        // At Debug or Verbose each write is flushed at once; at Information and
                        // below, lines are buffered until Flush or Close.
                        if (LogLevel > LogLevels.Information)
                            _logWriter.Flush();
                    }
                    catch (Exception ex)
                    {
                        SHVDNReflectionAccess.LogToSHVDNConsole(LogLevels.Fatal, $"Can't write to Log file: {ex}\n");
                    }
                }
                if (ConsoleOutput)
                {
                    Console.Write(messageToWrite);
                }
                // Restores the default colour after each line, since each level method sets its
                // own colour before calling.
                Console.ForegroundColor = ConsoleColor.White;
            }
        }

        public static void Information(string message)
        {
            if (LogLevel >= LogLevels.Information)
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
                WriteLine(message, "I");
                SHVDNReflectionAccess.LogToSHVDNConsole(LogLevels.Information, message);
            }
        }

        public static void Debug(string message)
        {
            if (LogLevel >= LogLevels.Debug)
            {
                Console.ForegroundColor = ConsoleColor.Magenta;
                WriteLine(message, "D");
                SHVDNReflectionAccess.LogToSHVDNConsole(LogLevels.Debug, message);
            }
        }

        public static void Verbose(string message)
        {
            if (LogLevel >= LogLevels.Verbose)
            {
                Console.ForegroundColor = ConsoleColor.Green;
                WriteLine(message, "V");
                SHVDNReflectionAccess.LogToSHVDNConsole(LogLevels.Verbose, message);
            }
        }

        public static void Warning(string message)
        {
            if (LogLevel >= LogLevels.Warning)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                WriteLine(message, "W");
                SHVDNReflectionAccess.LogToSHVDNConsole(LogLevels.Warning, message);
            }
        }

        public static void Error(string message)
        {
            if (LogLevel >= LogLevels.Error)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                WriteLine(message, "E");
                SHVDNReflectionAccess.LogToSHVDNConsole(LogLevels.Error, message);
            }
        }

        public static void Fatal(string message)
        {
            // Fatal is the lowest level, so this check always passes.
            if (LogLevel >= LogLevels.Fatal)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                WriteLine(message, "F");
                SHVDNReflectionAccess.LogToSHVDNConsole(LogLevels.Fatal, message);
            }
        }

        public static void Flush()
        {
            if (IsOpen)
                _logWriter.Flush();
        }

        /// <summary>
        /// Does nothing to the file when it is not open; IsOpen is cleared in every case.
        /// </summary>
        public static void Close()
        {
            if (IsOpen)
            {
                if (_logWriter != null)
                {
                    _logWriter.WriteLine($"Log file closed at {DateTime.Now}");
                    Flush();
                    _logWriter.Close();
                    _logWriter = null;
                }
            }
            IsOpen = false;
        }
    }
}
