using System.Diagnostics;

namespace TalriRel.Windows;

static class Program
{
    [STAThread]
    static void Main() => new System.Windows.Application().Run(new MainWindow());

    internal static class Log
    {
        /// <summary>
        /// Errors that end background work without anyone to report them to are traced, so they
        /// are not lost.
        /// </summary>
        public static void HandleError(Exception error) => Trace.TraceError("{0}", error);
    }
}
