/*
 * Hooks process-wide handlers so that crashes on any thread, and exceptions from tasks nobody
 * observed, are written to the log. Each call adds another pair of handlers, so Initialise should
 * run once, early.
 */
using System;
using System.Threading.Tasks;

namespace Dawn
{
    public static class ExceptionHandler
    {
        public static void Initialise()
        {
            AppDomain.CurrentDomain.UnhandledException += (s, a) =>
                Lumberjack.Log(Lumberjack.Severity.Fatal, $"Unhandled exception!{Environment.NewLine}{a.ExceptionObject}");
            TaskScheduler.UnobservedTaskException += (s, a) =>
                Lumberjack.Log(Lumberjack.Severity.Error, $"Unobserved task exception!{Environment.NewLine}{a.Exception}");
        }
    }
}
