/*
 * Swaps in updated program files by moving whole directories. Update first moves the current
 * target folder into a fresh backup folder, then moves the source folder into the target location,
 * and finally recreates the Logs and Temp folders. Each step catches its own errors and logs them,
 * then reports failure through the return value instead of throwing. Rollback attempts three moves
 * in turn to put the folders back, through the origin folder. Dispose only sets a flag.
 */
using System;
using System.Diagnostics;
using System.IO;
using Privobex;

#nullable disable

namespace Privobex.Agents.Service
{
    internal sealed class ServerUpdater : IDisposable
    {
        public string SourcePath => this.sourcePath;
        public string TargetPath => this.targetPath;
        public string ServiceName => this.serviceName;
        public int ServiceId => this.processId;

        private readonly string originPath;
        private readonly string sourcePath;
        private readonly string targetPath;
        private readonly string backupPath;
        private readonly string serviceName;
        private readonly int processId;
        private bool disposed;

        public ServerUpdater(string sourcePath, string targetPath, string originPath, string backupPath, string serviceName, int processId)
        {
            (this.sourcePath, this.targetPath, this.originPath, this.backupPath, this.serviceName, this.processId) = (sourcePath, targetPath, originPath, backupPath, serviceName, processId);
        }

        public bool Update()
        {
            try
            {
                this.BackupFiles();
            }
            catch (Exception ex)
            {
                // A backup failure stops the update before any new files are moved.
                Log.Error("Could not backup existing program files; " + GetInendoExceptionMessage(ex));
                return false;
            }

            try
            {
                this.DeployUpdateFiles();
            }
            catch (Exception ex)
            {
                // A deploy failure returns false and leaves the backup folder in place for
                // Rollback.
                Log.Error("Could not deploy update files; " + GetInendoExceptionMessage(ex));
                return false;
            }

            try
            {
                Directory.CreateDirectory(Path.Combine(this.targetPath, "Logs"));
                Directory.CreateDirectory(Path.Combine(this.targetPath, "Temp"));
            }
            catch (Exception ex)
            {
                // Failing to recreate the Logs or Temp folder is only logged at debug level and
                // does not fail the update.
                Log.Debug("Could not recreate directories; " + GetInendoExceptionMessage(ex));
            }

            return true;
        }
        /// <summary>
        /// Each move is attempted even if an earlier one failed; a failure to restore the backup
        /// or of the last move makes the result false.
        /// </summary>
        public bool Rollback()
        {
            var restored = true;
            try
            {
                this.MoveDirectory(this.targetPath, this.originPath);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to move " + this.targetPath + " to " + this.originPath);
                Log.Error(ex.ToString());
            }

            try
            {
                this.MoveDirectory(this.backupPath, this.targetPath);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to move " + this.backupPath + " to " + this.targetPath);
                Log.Error(ex.ToString());
                restored = false;
            }

            try
            {
                this.MoveDirectory(this.originPath, this.sourcePath);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to move " + this.originPath + " to " + this.sourcePath);
                Log.Error(ex.ToString());
                return false;
            }

            return restored;
        }
        private void BackupFiles()
        {
            Log.Debug("Deleting old backup files...");

            // Any previous backup is deleted recursively, so only the latest backup is kept.
            if (Directory.Exists(this.backupPath))
                Directory.Delete(this.backupPath, true);

            Directory.CreateDirectory(this.backupPath);
            Log.Debug("Backup path: " + this.backupPath);

            // no need to store the service updater in our backup...
            if (File.Exists(Path.Combine(this.targetPath, "ISUD.exe")))
                File.Move(Path.Combine(this.targetPath, "ISUD.exe"), Path.Combine(this.sourcePath, "ISUD.exe"));

            this.MoveDirectory(this.targetPath, this.backupPath);
        }
        private void DeployUpdateFiles()
        {
            // if a temp directory exists, obviously there was an issue doing a prior upgrade
            // so let's just remove it
            if (Directory.Exists(this.originPath))
            {
                Log.Debug("Deleting temp files from prior installation...");
                Directory.Delete(this.originPath, true);
            }

            Directory.CreateDirectory(this.originPath);
            Log.Debug("Source path: " + this.sourcePath);

            this.MoveDirectory(this.sourcePath, this.targetPath);
        }
        /// <summary>
        /// Moves a folder in place of an empty one, then tries to recreate an empty folder at the
        /// old path; any error from recreating it is ignored.
        /// </summary>
        private void MoveDirectory(string opDir, string npDir)
        {
            if (Directory.Exists(npDir))
                Directory.Delete(npDir);
            Directory.Move(opDir, npDir);
            try { Directory.CreateDirectory(opDir); } catch { }
        }
        private static string GetInendoExceptionMessage(Exception ex)
        {
            // For exceptions whose type name begins with "Privobex." only the message is logged;
            // other exceptions get their full text with stack trace, followed by the message.
            if (ex.GetType().FullName.StartsWith("Privobex."))
                return ex.Message;

            return $"{ex} ({ex.Message})";
        }

        /// <summary>
        /// Only the flag is set; no files or folders are touched.
        /// </summary>
        public void Dispose() => this.disposed = true;
    }
}
