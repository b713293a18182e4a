/*
 * Hands the command line to the controller on an STA thread, and its result becomes the process
 * exit code.
 */
using System;

namespace Dawn
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            return DawnController.ActualMain(args);
        }
    }
}
