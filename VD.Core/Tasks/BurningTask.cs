/*
 * Copies a finished file to the root of the disc drive named in the settings, overwriting a file
 * of the same name there, and records the copy as the task's result.
 */
using System.IO;
using System.Threading;

namespace VD.Core.Tasks
{
    /// <summary>
    /// Writes a file to the root of the disc drive that the settings name.
    /// </summary>
    public class BurningTask : Task
    {
        public BurningTask(string file)
            : base(Path.GetFileNameWithoutExtension(file), file)
        {
        }

        internal override TaskStatus WorkingStatus
        {
            get { return TaskStatus.Burning; }
        }

        internal override void Run(CancellationToken token)
        {
            logger.Trace(string.Format("Run {0}", SpecifiedTargetFile));
            string drive = ApplicationSettings.Instance.BurnerDrive;
            // An unset drive, or one whose root can't be seen, stops the task before any copy.
            if (string.IsNullOrEmpty(drive) || !Directory.Exists(drive))
                throw new TelmeLinException("No disc drive is ready to write");
            string target = Path.Combine(drive, Path.GetFileName(SpecifiedTargetFile));
            File.Copy(SpecifiedTargetFile, target, true);
            ResultFile = target;
        }
    }
}
