/*
 * Tracks background setup tasks so that callers can wait for all of them. Completion drops
 * finished tasks and then combines the rest with Task.WhenAll.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Daybreak.Core;

namespace Dawn
{
	public static class SetupExecutor
	{
		static readonly List<Task> SetupTasks = new List<Task>();

		public static Task<TResult> Run<TResult>(Func<TResult> function, CancellationToken token)
		{
			var task = Task.Run(function, token);
			SetupTasks.Add(task);

			return task;
		}

		public static Task Completion()
		{
			SetupTasks.RemoveAll(t => t.IsCanceled || t.IsCompleted || t.IsFaulted);

			return Task.WhenAll(SetupTasks);
		}
	}
}
