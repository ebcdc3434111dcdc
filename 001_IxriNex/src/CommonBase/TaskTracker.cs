using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace IxriNex.CommonBase
{
	/// <summary>
	/// Keeps track of all the Tasks (threads) that a class creates, so that
	/// we can terminate those tasks when the class is disposed.
	/// </summary>
	public sealed class TaskTracker : IEnumerable<Task>
	{
		// Object used for locking purposes.
		private readonly object taskLocker = new();
		// Keeps track of the tasks.
		private readonly List<Task> started = [];

		/// <summary>
		/// Tracks a task. You should only track tasks that you might need to
		/// terminate before their intended completion time.
		/// </summary>
		/// <param name="task">Task to track</param>
		public void Add(Task? task)
		{
			// Null tasks are ignored, so callers can pass the result of an optional start without
			// checking it first.
			if (task is null)
			{
				return;
			}

			lock (taskLocker)
			{
				// Completed tasks are pruned on every add, which keeps the list from growing
				// without bound in long-running services; a finished task is never returned by
				// enumeration after the next add.
				_ = started.RemoveAll(c => c.IsCompleted);
				started.Add(task);
			}
		}

		/// <summary>
		/// Gets an enumerator that enumerates all the Tasks that are being tracked.
		/// </summary>
		/// <returns>Enumerator that enumerates the Tasks that are currently being tracked.</returns>
		public IEnumerator<Task> GetEnumerator()
		{
			Task[] snapshot;
			lock (taskLocker)
			{
				// The snapshot is copied under the lock so callers can enumerate (and await)
				// without holding it, and later adds cannot invalidate the enumeration.
				snapshot = [.. started];
			}

			// The snapshot may still contain tasks that completed after the last add, so callers
			// should expect some to be already finished.
			return ((IEnumerable<Task>) snapshot).GetEnumerator();
		}

		/// <summary>
		/// Gets an enumerator that enumerates all the Tasks that are being tracked.
		/// </summary>
		/// <returns>Enumerator that enumerates the Tasks that are currently being tracked.</returns>
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
