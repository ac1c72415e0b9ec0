/*
 * A Task that carries a weight and can report whether it is blocked, meaning some task it was
 * given to wait on has not completed yet. The class only reports this state and does not wait on
 * those tasks itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BelraVex.ObmeRix.CommonTypes
{
    public class BlockableTask : Task, IBlockable, IWeighted
    {
        /// <summary>
        /// Starts as an empty sequence, so a task built without blocking tasks is never blocked.
        /// </summary>
        private IEnumerable<Task> BlockingTasks { get; set; } = Enumerable.Empty<Task>();

        public BlockableTask(Action action, uint weight = 0) : base(action)
        {
            Weight = weight;
        }

        public BlockableTask(Action action, IEnumerable<Task> blockingTasks, uint weight = 0) : this(action, weight)
        {
            if (blockingTasks == null)
            {
                throw new ArgumentException("Blocking task list shouldn't be null");
            }

            BlockingTasks = blockingTasks;
        }

        /// <summary>
        /// This overload does not set a weight, so Weight stays 0.
        /// </summary>
        public BlockableTask(Action<object> action, object state, IEnumerable<Task> blockingTasks) : base(action, state)
        {
            if (blockingTasks == null)
            {
                throw new ArgumentException("Blocking task list shouldn't be null");
            }

            BlockingTasks = blockingTasks;
        }

        /// <summary>
        /// Re-evaluated on every read by enumerating the sequence again, so a lazily built sequence
        /// runs again each time.
        /// </summary>
        public bool IsBlocked => BlockingTasks.Any(bt => !bt.IsCompleted);

        public uint Weight { get; }
    }
}
