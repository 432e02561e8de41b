/*
 * Tracks the total byte size of the files under DataDir. CheckStorageSizeAsync rescans the folder
 * tree in the background, and AddSize adjusts the cached value between scans. While a scan is
 * still running, callers get that same task back and no new scan starts.
 */
using System.Threading;
using System.Threading.Tasks;
using Peltara.Framework;

namespace Peltara.Client.SharedDataService
{
    public class StorageSize : IStorageSize
    {
        private long Size { get; set; }

        public long GetStorageSize()
        {
            return Size;
        }

        private Task task;
        public Task CheckStorageSizeAsync(CancellationToken cancellationToken)
        {
            if(task == null || task.IsCompleted)
            {
                task = Task.Run(() =>
                {
                    long size = 0;
                    int i = 0;
                    foreach (var file in Config.DataDir.EnumerateFiles("*", System.IO.SearchOption.AllDirectories))
                    {
                        size += file.Length;
                        // Cancellation is checked on every hundredth file (i = 0, 100, 200, …) to
                        // keep the check cheap; a cancelled scan leaves Size unchanged.
                        if (i++ % 100 == 0) cancellationToken.ThrowIfCancellationRequested();
                    }
                    Size = size;
                }, cancellationToken);
            }
            return task;
        }

        public void AddSize(long delta)
        {
            Size += delta;
        }
    }
}
