/*
 * While the connection manager reports the connection as Started, samples the traffic counters of
 * matching network adapters once a second and appends the growth since the previous sample as a
 * row in an SQLite file. Start subscribes to StateChanged and launches a long-running task; Stop
 * unsubscribes and cancels it. The state handler sets a flag that the loop polls. While the flag
 * is false, the loop zeroes the baseline record every half second, so the first sample after
 * reconnecting stores the adapter's full counters.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace ConnectionManagerCore
{
    public class StatisticManager
    {
        private ConnectionManager _ConnManager;
        private Task _StatTask;
        private CancellationTokenSource _CancelTokenSource;
        private CancellationToken _CancelToken;

        /// <summary>
        /// Counter values from the last stored sample, which serve as the baseline for the next
        /// delta.
        /// </summary>
        private StatisticRecord _StatisticRecord;

        /// <summary>
        /// Set by the StateChanged handler and polled by the sampling loop; it is true only while
        /// the last reported state is Started.
        /// </summary>
        private bool _IsConnected;

        public StatisticManager(ConnectionManager connMgr)
        {
            _ConnManager = connMgr;
            _StatisticRecord = new StatisticRecord();
        }

        /// <summary>
        /// Subscribes before the task starts, so state changes from then on reach the loop; the
        /// token is handed to the task as its state object.
        /// </summary>
        public void Start()
        {
            _ConnManager.PostLogMessage("---- STATISTIC TASK STARTED -----", true);
            _IsConnected = false;

            _ConnManager.StateChanged += ConnManager_OnStateChanged;

            _CancelTokenSource = new CancellationTokenSource();
            _CancelToken = _CancelTokenSource.Token;

            _StatTask = new Task(MainTask, _CancelToken, TaskCreationOptions.LongRunning);
            _StatTask.Start();
        }
        /// <summary>
        /// Cancellation is noticed only at the top of the loop, so the task ends after its current
        /// sleep and sample. If Start never ran, the null check skips the cancel.
        /// </summary>
        public void Stop()
        {
            _ConnManager.StateChanged -= ConnManager_OnStateChanged;

            if (_CancelTokenSource != null)
                _CancelTokenSource.Cancel();

            _ConnManager.PostLogMessage("---- STATISTIC TASK STOPPED -----", true);
        }

        /// <summary>
        /// Runs on whichever thread raises StateChanged; any state other than Started counts as
        /// disconnected.
        /// </summary>
        private void ConnManager_OnStateChanged(object sender, ServiceStateChangedEventArgs e)
        {
            _IsConnected = e.ServiceState.ConnectionState == ServiceState.ConnectionState.Started;
        }

        private void MainTask(object state)
        {
            // The state object is the CancellationToken that Start passed;
            // ThrowIfCancellationRequested ends the task by throwing once Stop has cancelled.
            CancellationToken token = (CancellationToken)state;
            _ConnManager.PostLogMessage("Statistic: Start Statistics Task...", true);
            
            while(true)
            {
                token.ThrowIfCancellationRequested();

                // While disconnected, the baseline is zeroed every half second, so the first row
                // after reconnecting holds the whole counters.
                if(!_IsConnected)
                {
                    _StatisticRecord.DateRecord = DateTime.MinValue;
                    _StatisticRecord.BytesSent = 0;
                    _StatisticRecord.BytesReceived = 0;
                    Thread.Sleep(500);
                    continue;
                }

                try
                {
                    // Every adapter whose description contains the configured text is sampled,
                    // each one against the same baseline. Any enumeration or statistics error is
                    // ignored, and sampling is tried again after the one-second wait.
                    NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                    foreach(NetworkInterface adapter in nics)
                    {
                        if (adapter.Description.Contains(_ConnManager.Cfg.NetworkAdapter))
                        {
                            IPv4InterfaceStatistics interfaceStats = adapter.GetIPv4Statistics();
                            UpdateStatisticFiles(interfaceStats);
                        }
                    }
                }
                catch
                {
                }

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Stores the growth of the counters since the baseline as one row. Example: with a
        /// baseline of 5000 received bytes and a counter now at 7500, the row stores 2500; a
        /// counter now at 300 is below the baseline, so 300 is stored.
        /// </summary>
        private void UpdateStatisticFiles(IPv4InterfaceStatistics stats)
        {
            Int64 bytesReceived = stats.BytesReceived - _StatisticRecord.BytesReceived;
            Int64 bytesSent = stats.BytesSent - _StatisticRecord.BytesSent;

            // A counter lower than the baseline means it restarted, so its whole value is the
            // growth since then.
            if (bytesReceived < 0)
                bytesReceived = stats.BytesReceived;
            if (bytesSent < 0)
                bytesSent = stats.BytesSent;

            // A connection is opened and closed for every sample.
            System.Data.SQLite.SQLiteConnection sqlite = null;

            string dbFile = _ConnManager.Cfg.StatisticDbFile;

            try
            {
                bool tableCreated = false;
                // A new file is only logged at this point; the table itself is created below in
                // every case.
                if (false == System.IO.File.Exists(dbFile))
                {
                    _ConnManager.PostLogMessage("Service: Create Statistic Database", true);
                    System.Data.SQLite.SQLiteConnection.CreateFile(dbFile);
                    tableCreated = true;
                }

                sqlite = new System.Data.SQLite.SQLiteConnection(string.Format("Data Source={0};Version=3;", dbFile));
                sqlite.Open();

                // Returning here skips the baseline update, so the next row includes this growth.
                if (sqlite.State != System.Data.ConnectionState.Open)
                {
                    return;
                }
                
                if (tableCreated)
                {
                    _ConnManager.PostLogMessage("Service: Create Statistic Table", true);
                }
                // The table is also created in a file that exists without it.
                using var createTable = new System.Data.SQLite.SQLiteCommand("CREATE TABLE IF NOT EXISTS Statistic (Id INTEGER PRIMARY KEY ASC, DateRecord REAL, BytesReceived INT, BytesSent INT)", sqlite);
                createTable.ExecuteNonQuery();

                using var cmd = new System.Data.SQLite.SQLiteCommand(
                    "INSERT INTO Statistic (DateRecord, BytesReceived, BytesSent) VALUES (@dateRecord, @bytesReceived, @bytesSent)",
                    sqlite);
                // DateRecord receives the current local time as ticks.
                cmd.Parameters.AddWithValue("@dateRecord", DateTime.Now.Ticks);
                cmd.Parameters.AddWithValue("@bytesReceived", bytesReceived);
                cmd.Parameters.AddWithValue("@bytesSent", bytesSent);
                cmd.ExecuteNonQuery();

                // The baseline advances only after the row is written; on any failure it stays, so
                // the next row carries the growth that was missed.
                _StatisticRecord.BytesReceived = stats.BytesReceived;
                _StatisticRecord.BytesSent = stats.BytesSent;

                return;
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, and the loop keeps sampling.
                _ConnManager.PostLogMessage("Service: Error in statistic task", true);
                _ConnManager.PostLogMessage("Service: " + ex.Message, true);
                _ConnManager.PostLogMessage("Service: " + ex.StackTrace, true);
                return;
            }
            finally
            {
                // Closes the connection on every exit path, including the early return.
                if (sqlite != null && sqlite.State != System.Data.ConnectionState.Closed)
                    sqlite.Close();
                sqlite = null;
            }
        }
    }

    /// <summary>
    /// Baseline of cumulative adapter counters; zero values make the next delta equal to the full
    /// counters.
    /// </summary>
    public class StatisticRecord
    {
        public Int64 BytesReceived = 0;
        public Int64 BytesSent = 0;
        public DateTime DateRecord = DateTime.MinValue;

        public StatisticRecord()
        {
        }
        /// <summary>
        /// Copies the three fields from r.
        /// </summary>
        public StatisticRecord(StatisticRecord r)
        {
            DateRecord = r.DateRecord;
            BytesReceived = r.BytesReceived;
            BytesSent = r.BytesSent;
        }
    }
}
