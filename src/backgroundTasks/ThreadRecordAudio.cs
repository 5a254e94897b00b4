using System.Threading;
using evranex.com.magic.vm;
using evranex.com.utils;

namespace evranex.com.magic.backgroundTasks
{
    /// <summary>Recording clock of an audio attachment, run as RecordAudioVM's recording thread (aborted when the recording stops).</summary>
    public class ThreadRecordAudio
    {
        /// <summary>Longest attachment recording, in seconds.</summary>
        private const int ATTACHMENT_LIMIT_SECONDS = 300;

        private readonly SynchronizationContext _objContext = SynchronizationContext.Current;

        /// <summary>Adds one to RecordAudioVM.TimeElapsedInRecording each second; at the limit stops the recording (on the creating thread's context) and ends.</summary>
        public void Recording()
        {
            while (RecordAudioVM.Instance.TimeElapsedInRecording < ATTACHMENT_LIMIT_SECONDS)
            {
                Thread.Sleep(1000);
                RecordAudioVM.Instance.TimeElapsedInRecording++;
            }

            CommonUtil.RunOn(_objContext, () => RecordAudioVM.Instance.OnStopRecordingAudio(true));
        }
    }
}
