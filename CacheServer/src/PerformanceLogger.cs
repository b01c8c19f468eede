using System;
using System.Collections.Generic;
using System.Reflection;
using System.Timers;
using System.Text;
using System.IO;

using log4net;
using log4net.Core;
using log4net.Layout;
using log4net.Appender;
using log4net.Repository.Hierarchy;

using CacheServerShared;

namespace CacheServer
{
    /// <summary>
    /// Appends one PDH-CSV row of counter values per timer tick to a size-rolled file whose header
    /// names each counter column.
    /// </summary>
    public class PerformanceLogger
    {
        // log pattern has 2 tokens: datetime (ODBC format), counter values
        private const string LogPattern = "\"%date{MM/dd/yyyy HH:mm:ss.fff}\"%message%newline";

        // log header has 3 tokens: timezone, utcoffset, counter names
        private const string LogHeaderFormat = "\"(PDH-CSV 4.0) ({0})({1})\"{2}\n";

        // counter name has 3 tokens: machine name, category, counter name
        private const string CounterNameColumnFormat = ",\"\\\\{0}\\{1}\\{2}\"";

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly ILog perfLog;
        private string loggerName;
        private List<ICachePerformanceCounter> counters = new List<ICachePerformanceCounter>();
        private System.Timers.Timer updateCSVTimer;

        public PerformanceLogger(string name, List<ICachePerformanceCounter> counters, IStatsConfiguration config)
        {
            this.loggerName = name;
            this.perfLog = LogManager.GetLogger(name);
            // The same list sets the order of the header columns and of every row, so it must not
            // change after construction or rows will no longer line up with the header.
            this.counters = counters;

            // Create and configure the RollingFileAppender for logging.
            Logger log = perfLog.Logger as Logger;
            if (log != null)
            {
                PatternLayout statLayout = new PatternLayout(LogPattern);
                // The header is built once here, so its time zone and UTC offset reflect
                // construction time.
                statLayout.Header = ConstructLogFileHeader();
                statLayout.ActivateOptions();

                RollingFileAppender fileAppender = new RollingFileAppender();

                fileAppender.Name = "CSVRollingAppender_" + name;
                fileAppender.Layout = statLayout;
                fileAppender.File = config.File;
                fileAppender.MaximumFileSize = config.MaxSize;
                fileAppender.MaxSizeRollBackups = config.MaxBackups;
                fileAppender.RollingStyle = RollingFileAppender.RollingMode.Size;
                fileAppender.Encoding = Encoding.ASCII;
                fileAppender.StaticLogFileName = true;
                // Each start begins a new file rather than appending, so the file opens with this
                // run's header.
                fileAppender.AppendToFile = false;
                fileAppender.ActivateOptions();

                Log.InfoFormat("stats.enabled: {0}", config.Enabled);
                Log.InfoFormat("stats.file: {0}", fileAppender.File);
                Log.InfoFormat("stats.interval: {0} seconds", config.Interval);
                Log.InfoFormat("stats.maxSize: {0} Bytes", fileAppender.MaxFileSize);
                Log.InfoFormat("stats.maxBackups: {0}", fileAppender.MaxSizeRollBackups);

                log.Level = Level.All;
                // Without this, CSV rows would also reach the parent loggers' appenders.
                log.Additivity = false;
                log.AddAppender(fileAppender);

                // Setup the csv file updation timer
                updateCSVTimer = new System.Timers.Timer();
                //only start timer if perf stats are enabled
                if (config.Enabled)
                {
                    updateCSVTimer.Elapsed += new ElapsedEventHandler(OnUpdateCSVTimer);
                    // Interval is in seconds but the timer takes milliseconds, so 15 becomes
                    // 15000.
                    updateCSVTimer.Interval = config.Interval * 1000;
                    updateCSVTimer.Start();
                }
            }
        }

        ~PerformanceLogger()
        {
            updateCSVTimer.Stop();
        }

        private void OnUpdateCSVTimer(object source, ElapsedEventArgs e)
        {
            Log.Verbose("Logging a line in the CSV file.");

            // log counter values
            StringBuilder logEntry = new StringBuilder();
            foreach (ICachePerformanceCounter counter in counters)
            {
                // Each value is quoted and led by a comma, following the quoted date column that
                // the layout writes first.
                logEntry.AppendFormat(",\"{0}\"", counter.Value);
            }
            perfLog.Info(logEntry);
        }

        string ConstructLogFileHeader()
        {
            // log header has 3 tokens: timezone, utcoffset, counter names
            TimeZone localZone = TimeZone.CurrentTimeZone;

            // Append all counters in the counter logger as a counter name format
            StringBuilder counterHeader = new StringBuilder();
            foreach (ICachePerformanceCounter counter in counters)
            {
                counterHeader.AppendFormat(CounterNameColumnFormat, counter.MachineName, counter.Category, counter.Name);
            }

            // The offset is negated: a zone at UTC+2 gives 120 minutes, written as -120.
            return string.Format(LogHeaderFormat, localZone.DaylightName,
                -1 * localZone.GetUtcOffset(DateTime.Now).TotalMinutes,
                counterHeader);
        }
    }
}
