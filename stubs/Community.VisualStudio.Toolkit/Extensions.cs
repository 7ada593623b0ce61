// Replaces the Community.VisualStudio.Toolkit package, which NuGet does not serve here: the extension
// methods the extension calls, in the namespaces its files have in scope.
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Threading;

namespace Microsoft.VisualStudio.Shell
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Lets the task run on without waiting for it; a failure is written to the activity log when
        /// logOnFailure is set.
        /// </summary>
        public static void FireAndForget(this Task task, bool logOnFailure = false)
        {
            _ = task.ContinueWith(t =>
            {
                if (logOnFailure)
                {
                    t.Exception.Log();
                }
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        public static void FireAndForget(this JoinableTask joinableTask, bool logOnFailure = false)
        {
            joinableTask.Task.FireAndForget(logOnFailure);
        }
    }
}

namespace Microsoft.VisualStudio.Text
{
    public static class TextBufferExtensions
    {
        /// <summary>
        /// The path of the document behind the buffer, or null when the buffer has none.
        /// </summary>
        public static string GetFileName(this ITextBuffer buffer)
        {
            return buffer.Properties.TryGetProperty(typeof(ITextDocument), out ITextDocument document) ? document.FilePath : null;
        }
    }
}

namespace System
{
    public static class ExceptionExtensions
    {
        public static void Log(this Exception exception)
        {
            exception.LogAsync().FireAndForget();
        }

        public static async Task LogAsync(this Exception exception)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            ActivityLog.LogError(exception.Source ?? "VS GTM", exception.ToString());
        }
    }
}
