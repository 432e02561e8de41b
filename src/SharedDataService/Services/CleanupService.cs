/*
 * Hosted background loop that runs one cleanup pass every 30 seconds. Each pass removes expired
 * JSON and binary documents, deletes stored files with no matching database row, compacts the
 * database, prunes old logs and empty storage folders, and then rescans the storage size. Binary
 * files are deleted before their rows, and the orphan scan runs right after, so it catches any
 * file whose deletion failed. Most steps catch and log their own errors. A failure in
 * ShrinkDbAsync, or an unhandled one in CleanupLogsAsync, reaches the loop's catch instead and
 * skips the rest of that pass.
 */
using Peltara.Client.SharedDataService.Entities;
using Peltara.Framework;
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Peltara.Client.SharedDataService.Services
{
    public class CleanupService : BackgroundService
    {
        /// <summary>
        /// Stored files are named as bare GUIDs in 8-4-4-4-12 hex, in any case; the orphan scan
        /// ignores files with any other name.
        /// </summary>
        private static readonly Regex BinaryFileRegex = new Regex("^[0-9A-F]{8}-(?:[0-9A-F]{4}-){3}[0-9A-F]{12}$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private IStorageSize storageSize;

        public CleanupService(IStorageSize storageSize)
        {
            this.storageSize = storageSize;
        }

        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // Task.Run moves the loop off the thread that calls StartAsync, so startup does not
            // wait for the first pass to reach an await.
            return Task.Run(async () =>
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    Log.Dbg("Running cleanup");
                    try
                    {
                        await CleanupJsonDocumentsAsync(cancellationToken);
                        await CleanupBinaryDocumentsAsync(cancellationToken);
                        await DeleteOrphanedFilesAsync(cancellationToken);
                        await ShrinkDbAsync(cancellationToken);
                        await CleanupLogsAsync(cancellationToken);
                        await DeleteEmptyFoldersAsync(cancellationToken);

                        // Runs after all deletions so the reported size reflects them; StorageSize
                        // returns a scan that is still running instead of starting a new one.
                        await storageSize.CheckStorageSizeAsync(cancellationToken);

                        Log.Dbg($"Storage size: {storageSize.GetStorageSize() / 1024.0 / 1024.0} MB");
                    }
                    catch (Exception ex)
                    {
                        Log.Exc(ex);
                    }

                    // WaitOne returns as soon as cancellation is signalled, so stopping does not
                    // wait out the full 30 seconds.
                    cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(30));
                }
            }, cancellationToken);
        }

        private static Task CleanupLogsAsync(CancellationToken cancellationToken)
        {
            // A day count of zero or less turns off log pruning.
            if (Config.KeepLogsXDays <= 0) return Task.CompletedTask;

            return Task.Run(() =>
            {
                foreach (var file in Config.LogDir.GetFiles("????????.log"))
                {
                    if (cancellationToken.IsCancellationRequested) return;

                    // Both sides use local time; with the default of 10 days, a log last written
                    // 11 days ago is deleted.
                    if (file.LastWriteTime.AddDays(Config.KeepLogsXDays) < DateTime.Now)
                    {
                        try
                        {
                            // Delete errors are swallowed; the file still matches the pattern and
                            // is tried again on a later pass.
                            file.Delete();
                        }
                        catch { }
                    }
                }

            }, cancellationToken);
        }


        private static async Task ShrinkDbAsync(CancellationToken cancellationToken)
        {
            using var db = new Db();
            await db.Database.ExecuteSqlRawAsync("VACUUM", cancellationToken);

        }

        private static async Task DeleteOrphanedFilesAsync(CancellationToken cancellationToken)
        {
            try
            {
                // All subfolders are searched; new Guid(file.Name) below cannot fail because the
                // regex already enforces the GUID format.
                var files = Config.FileStorageDir.GetFiles("*", SearchOption.AllDirectories).Where(x => BinaryFileRegex.IsMatch(x.Name)).ToList();

                using var db = new Db();

                // A HashSet makes each file's lookup constant-time instead of scanning a list for
                // every file.
                var docGuids = (await db.BinaryDocuments.Select(x => x.Guid).ToListAsync(cancellationToken)).ToHashSet();

                foreach (var file in files)
                {
                    var guid = new Guid(file.Name);

                    if (!docGuids.Contains(guid) && file.Exists)
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch (Exception ex)
                        {
                            Log.Warn($"Failed to delete {file.FullName}! Exception: {ex.GetBaseException().Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exc(ex);
            }
        }

        private static Task DeleteEmptyFoldersAsync(CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                try
                {
                    // Only top-level folders are tested. A folder whose entire subtree holds no
                    // files is deleted recursively, and a folder with files anywhere below it is
                    // kept.
                    var dirs = Config.FileStorageDir.GetDirectories("*", SearchOption.TopDirectoryOnly);

                    foreach (var dir in dirs)
                    {
                        if (cancellationToken.IsCancellationRequested) return;

                        if (!dir.EnumerateFiles("*", SearchOption.AllDirectories).Any())
                        {
                            try
                            {
                                dir.Delete(true);
                            }
                            catch { }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exc(ex);
                }
            }, cancellationToken);
        }

        private static async Task CleanupJsonDocumentsAsync(CancellationToken cancellationToken)
        {
            try
            {
                using var db = new Db();

                // The filter compares against UtcNow, so ExpiresUtc values must be stored in UTC.
                var jsonDocuments = await db.JsonDocuments.Where(x => x.ExpiresUtc <= DateTime.UtcNow).ToListAsync(cancellationToken);

                db.JsonDocuments.RemoveRange(jsonDocuments);
                await db.SaveChangesAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                Log.Exc(ex);
            }

        }

        private static async Task CleanupBinaryDocumentsAsync(CancellationToken cancellationToken)
        {
            try
            {
                using var db = new Db();

                var binaryDocuments = await db.BinaryDocuments.Where(x => x.ExpiresUtc <= DateTime.UtcNow).ToListAsync(cancellationToken);

                foreach (var document in binaryDocuments)
                {
                    // A file that fails to delete is only logged; its row is still removed below,
                    // and the orphan scan retries the file.
                    var file = new FileInfo(document.GetFilePath());

                    try
                    {
                        if (file.Exists)
                        {
                            file.Delete();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warn($"Failed to delete {file.FullName}! Exception: {ex.GetBaseException().Message}");
                    }
                }

                // Rows are removed even when their file could not be deleted.
                db.BinaryDocuments.RemoveRange(binaryDocuments);

                await db.SaveChangesAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                Log.Exc(ex);
            }
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Any exception from the base stop is swallowed so host shutdown continues.
                await base.StopAsync(cancellationToken);
            }
            catch { }
        }
    }
}
