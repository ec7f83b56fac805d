namespace XEvents.Library.Targets
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;

    /// <summary>
    /// Where a target's load stands. LoadData moves it on and raises StatusChanged each time.
    /// </summary>
    public enum LoadStatus
    {
        Requesting_Data,
        Processing_Data,
        Completed
    }

    /// <summary>
    /// Base of every target reader. The constructor runs InitalizeTarget, so the table and the
    /// counts are ready when a target hands out its data; LoadTargetData then runs LoadData on a
    /// background worker that reports progress and can be cancelled.
    /// </summary>
    public abstract class TargetData
    {
        internal DataTable targetinfo;
        internal Dictionary<string, int> tablecols;
        internal BackgroundWorker bw;
        private SqlServer server;
        private EventSessionTarget parent;
        private LoadStatus status;

        public event EventHandler StatusChanged;
        /// <summary>
        /// Raised from the load as soon as the table holds its first row.
        /// </summary>
        public event EventHandler TargetInfoUpdated;
        public event ProgressChangedEventHandler ProgressChanged;
        /// <summary>
        /// Raised when LoadData ends; Error holds what it threw and Cancelled tells a cancelled load.
        /// </summary>
        public event RunWorkerCompletedEventHandler LoadCompleted;

        protected TargetData(SqlServer server, EventSessionTarget parent)
        {
            this.server = server;
            this.parent = parent;
            this.bw = new BackgroundWorker();
            this.bw.WorkerReportsProgress = true;
            this.bw.WorkerSupportsCancellation = true;
            this.bw.DoWork += (sender, e) =>
            {
                LoadData();
                e.Cancel = this.bw.CancellationPending;
            };
            this.bw.ProgressChanged += (sender, e) => this.ProgressChanged?.Invoke(this, e);
            this.bw.RunWorkerCompleted += (sender, e) => this.LoadCompleted?.Invoke(this, e);
            InitalizeTarget();
        }

        protected abstract void InitalizeTarget();
        protected abstract void LoadData();

        protected void ChangeStatus(LoadStatus status)
        {
            this.status = status;
            this.StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        protected void TargetInfoChanged()
        {
            this.TargetInfoUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Starts LoadData on the worker and returns at once; LoadCompleted tells its end.
        /// </summary>
        public void LoadTargetData()
        {
            this.bw.RunWorkerAsync();
        }

        public void CancelLoad()
        {
            this.bw.CancelAsync();
        }

        public DataTable TargetInfo { get { return targetinfo; } }
        public LoadStatus Status { get { return status; } }
        public SqlServer Server { get { return server; } }
        public EventSessionTarget Parent { get { return parent; } }
    }
}
