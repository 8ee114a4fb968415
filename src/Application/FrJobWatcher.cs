using System.IO;

namespace LannoLix.Core.Application
{
    /// <summary>
    /// Watches a job's iterations folder and adds every new iteration folder to the job.
    /// </summary>
    public class FrJobWatcher
    {
        private FileSystemWatcher watcher;

        public FrJobWatcher(FrJob job)
        {
            // The job paths use backslashes; with the platform's separator the watcher sees the
            // folder on every platform.
            watcher = new FileSystemWatcher(job.ITERATIONS_FOLDER.Replace('\\', Path.DirectorySeparatorChar));
            watcher.NotifyFilter = NotifyFilters.DirectoryName;
            watcher.Created += (sender, e) => job.addIteration(e.FullPath);
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Stops watching; no iteration is added after this.
        /// </summary>
        public void stopFileWatcher()
        {
            watcher.Dispose();
        }
    }
}
