/*
 * Wraps setup steps and external processes so failures are logged and turned into boolean results
 * instead of exceptions. SafeCallMixin reports each wrapped step to Analytics under the calling
 * member's name; process runs and directory removal log their outcomes through Lumberjack.
 */
using Daybreak.Core;
using Dawn.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace Dawn
{
	public static class Mixins
	{
		public static bool SafeCallMixin(Func<bool> func, string title, [CallerMemberName] string caller = "")
		{
			var timestamp = DateTime.Now;
			bool result;
			var failureReason = "";
			try
			{
				// Any exception marks the step as failed and records its message as the failure
				// reason.
				result = func();
			}
			catch (Exception e)
			{
				Lumberjack.Log(Lumberjack.Severity.Error, $"Uncaught exception!{Environment.NewLine}{e}");
				result = false;
				failureReason = e.Message;
			}

			Lumberjack.Log(Lumberjack.Severity.Debug, $"{caller} '{title}' {(result ? "succeeded" : "failed")}.");

			Analytics.LogSetupStep(title, caller, timestamp, result, failureReason);

			return result;
		}

		public static bool ExecuteProcessMixin(string path, string arguments, List<int> additionalExitCodes = null)
		{
			var exitCode = ExecuteProcessMixinRet(path, arguments);
			// A null exit code from a process that never started fails both tests, so it is always
			// a failure; a nonzero code succeeds only if listed.
			var success = exitCode == 0 || (exitCode.HasValue && additionalExitCodes != null && additionalExitCodes.Contains(exitCode.Value));

			Lumberjack.Log(
				success ? Lumberjack.Severity.Debug : Lumberjack.Severity.Error,
				$"Process {path} exited with code {exitCode} ({(success ? "success" : "failure")}).");

			return success;
		}

		public static int? ExecuteProcessMixinRet(string path, string arguments)
		{
			var info = new ProcessStartInfo();

			info.FileName = path;
			info.Arguments = arguments;
			info.UseShellExecute = false;
			info.CreateNoWindow = true;

			using (Process p = Process.Start(info))
			{
				if (p == null)
				{
					Lumberjack.Log(Lumberjack.Severity.Error, $"Failed to start {path}.");
					return null;
				}

				// Waits with no timeout, so a hung child blocks the caller.
				p.WaitForExit();

				return p.ExitCode;
			}
		}

		public static void ReallyDeleteDirectory(string path)
		{
			if (!Directory.Exists(path))
			{
				return;
			}

			try
			{
				// Deletes recursively; if that throws, the path is handed to Kernel.DeleteOnReboot
				// instead.
				Directory.Delete(path, true);
			}
			catch (Exception e)
			{
				Lumberjack.Log(
					Lumberjack.Severity.Warning,
					$"Exception deleting '{path}':{Environment.NewLine}{e}");
				Kernel.DeleteOnReboot(path);
			}
		}
	}
}
