// Stand-in for the host's framework (Talnelio.Common): the stop/pause signals the wizard gives a running export.
namespace Talnelio.Common
{
    public class ProgressStatusIndicator
    {
        private volatile bool _stop;
        private volatile bool _paused;

        public bool StopSignaled => _stop;
        public bool PausedSignaled => _paused;

        public void SignalStop() { _stop = true; }
        public void SignalPause() { _paused = true; }
        public void SignalResume() { _paused = false; }
    }
}
