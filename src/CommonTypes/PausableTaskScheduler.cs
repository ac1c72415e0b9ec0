/*
 * Abstract scheduler base that holds only a pause flag, which Pause and Continue set and clear and
 * IsPaused exposes to derived schedulers.
 */
using System.Threading.Tasks;

namespace BelraVex.ObmeRix.CommonTypes
{
    public abstract class PausableTaskScheduler : TaskScheduler
    {
        private bool _isPaused;

        public void Pause()
        {
            _isPaused = true;
        }

        public void Continue()
        {
            _isPaused = false;
        }

        public bool IsPaused => _isPaused;
    }
}
