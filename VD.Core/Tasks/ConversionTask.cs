/*
 * Joins the result files of its source tasks into the target file with the given profile, once
 * every source has finished. The join holds one of the TaskManager's conversion slots for its
 * whole run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VD.Core.VideoConversion;

namespace VD.Core.Tasks
{
    /// <summary>
    /// Joins the results of its source tasks into one file in the profile's format, once they are
    /// all done.
    /// </summary>
    public class ConversionTask : Task
    {
        public ConversionTask(IList<Task> sources, string targetFile, VideoConversionProfile profile)
            : base(System.IO.Path.GetFileNameWithoutExtension(targetFile), targetFile)
        {
            Sources = sources;
            Profile = profile;
        }

        public IList<Task> Sources { get; private set; }

        public VideoConversionProfile Profile { get; private set; }

        internal override TaskStatus WorkingStatus
        {
            get { return TaskStatus.Converting; }
        }

        internal override bool IsReady
        {
            // Error and NoDownload count as finished so the task doesn't wait forever; Run then
            // rejects them.
            get { return Sources.All(source => source.Status == TaskStatus.Completed || source.Status == TaskStatus.Error || source.Status == TaskStatus.NoDownload); }
        }

        internal override void Run(CancellationToken token)
        {
            logger.Trace(string.Format("Run {0}", SpecifiedTargetFile));
            if (Sources.Any(source => source.Status != TaskStatus.Completed))
                throw new TelmeLinException("A video to join was not downloaded");
            // This may block until a slot frees. The finally below releases the slot even when the
            // join fails.
            TaskManager.Instance.WaitForConversionSlot(this, token);
            try
            {
                VideoConverter.Join(Sources.Select(source => source.ResultFile).ToList(), SpecifiedTargetFile, Profile, token);
            }
            finally
            {
                TaskManager.Instance.ReleaseConversionSlot();
            }
            // ResultFile is set only after a successful join, so a failed one leaves no result.
            ResultFile = SpecifiedTargetFile;
        }
    }
}
