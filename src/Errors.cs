/*
 * Reports validation problems for .md and .yml files in the Error List and lets a double-click
 * jump to the problem. Error is a task tied to an absolute file path, with an optional character
 * offset. ErrorList keeps one ErrorListProvider per file in a static dictionary keyed by the
 * lowercased path. AddErrors refills the provider of each file its errors name, attaching
 * OnNavigate to every task, and ClearErrors detaches that handler before emptying a provider.
 * Closing a solution or folder queues ClearAll, which disposes every provider on the main thread
 * once the shell is idle. Most of these methods must run on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Events;
using Microsoft.VisualStudio.Text;

#pragma warning disable VSTHRD011
namespace VsGoToMarket
{
    internal class Error : ErrorTask
    {
        public Error(string fileName, string text, TaskErrorCategory category) : this(fileName)
        {
            Text = text;
            ErrorCategory = category;
        }

        /// <summary>
        /// Position defaults to 0, the start of the document, and the category stays Error as set
        /// by the validating constructor.
        /// </summary>
        public Error(string fileName, string text, int position = 0) : this(fileName)
        {
            Text = text;
            Position = position;
        }

        public Error(string fileName, string text, int position, TaskErrorCategory category) : this(fileName)
        {
            Text = text;
            Position = position;
            ErrorCategory = category;
        }

        /// <summary>
        /// Every public constructor chains here, so validation runs before any property is set. The
        /// suffix check is case-sensitive, so ".MD" is rejected, and relative paths throw
        /// NotSupportedException.
        /// </summary>
        internal Error(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentNullException(fileName);

            if (!fileName.EndsWith(".md") && !fileName.EndsWith(".yml"))
                throw new ArgumentException("Only .md and .yml files are supported by the validator", fileName);

            if (!Path.IsPathRooted(fileName))
                throw new System.NotSupportedException("The file name must be absolute");

            Document = fileName;
            ErrorCategory = TaskErrorCategory.Error;
            Category = TaskCategory.BuildCompile;
            Priority = TaskPriority.Low;
        }

        /// <summary>
        /// Character offset into the document's text snapshot, where OnNavigate places the caret.
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// Maps the task category to an editor error type name: both Warning and Message map to the
        /// warning type, and everything else maps to a syntax error.
        /// </summary>
        public string EditorErrorType
        {
            get
            {
                switch (ErrorCategory)
                {
                    case TaskErrorCategory.Warning:
                        return "compiler warning";
                    case TaskErrorCategory.Message:
                        return "compiler warning";
                    default:
                        return "syntax error";
                }
            }
        }
    }

    internal static class ErrorList
    {
        /// <summary>
        /// Keys are lowercased file paths, and the same string is stored as each provider's
        /// ProviderName.
        /// </summary>
        public static Dictionary<string, ErrorListProvider> _providers;

        /// <summary>
        /// Runs on first use of ErrorList, so the close handlers are attached only once something
        /// has touched the class.
        /// </summary>
        static ErrorList()
        {
            _providers = new();
            SolutionEvents.OnAfterCloseSolution += OnClose;
            SolutionEvents.OnAfterCloseFolder += OnClose;
        }

        public static void AddErrors(string fileName, IEnumerable<ErrorTask> errors)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // A null or empty error list removes the provider for fileName. When errors are
            // present, fileName is ignored and each error's own Document decides where it goes.
            if (errors == null || !errors.Any())
            {
                ClearProvider(fileName);
                return;
            }

            var errorItems = errors.OrderBy(e => e.Document);
            // This yields one provider per error, not per file, so a file with three errors is
            // cleared and refilled three times. Because ClearErrors detaches OnNavigate each time,
            // a task still ends up with one handler.
            var providers = errorItems.Select(e => e.Document).Select(GetOrCreateProvider);

            foreach (ErrorListProvider provider in providers)
            {
                // The comparison ignores case because ProviderName holds the lowercased path while
                // Document keeps its original casing.
                var relevantErrors = errorItems.Where(e => e.Document.Equals(provider.ProviderName, StringComparison.OrdinalIgnoreCase));

                // Suspending refresh batches the clear and the re-adds into a single Error List
                // update.
                provider.SuspendRefresh();
                ClearErrors(provider);

                foreach (ErrorTask error in relevantErrors)
                {
                    error.Navigate += OnNavigate;
                    provider.Tasks.Add(error);
                }

                provider.ResumeRefresh();
            }
        }

        public static void ClearProvider(string fileName)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // Lowercasing lets callers pass the path in any casing. The provider is emptied before
            // disposal so its tasks lose their navigation handler.
            var key = fileName.ToLowerInvariant();
            if (_providers.TryGetValue(key, out var provider))
            {
                ClearErrors(provider);

                provider.Dispose();
                _providers.Remove(key);
            }
        }

        private static ErrorListProvider GetOrCreateProvider(string fileName)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var key = fileName.ToLowerInvariant();

            if (!_providers.ContainsKey(key))
            {
                var provider = new ErrorListProvider(ServiceProvider.GlobalProvider)
                {
                    ProviderName = key
                };
                _providers.Add(key, provider);
            }

            return _providers[key];
        }

        /// <summary>
        /// Run blocks this handler until the document is open. Only Error tasks move the caret; a
        /// plain ErrorTask just opens its file.
        /// </summary>
        private static void OnNavigate(object sender, EventArgs e)
        {
            ErrorTask task = sender as ErrorTask;

            ThreadHelper.JoinableTaskFactory.Run(async () =>
            {
                var view = await VS.Documents.OpenAsync(task.Document);

                if (task is Error error)
                {
                    var p = new SnapshotPoint(view.TextView.TextSnapshot, error.Position);
                    view.TextView.Caret.MoveTo(p);
                }
            });
        }

        private static void ClearErrors(ErrorListProvider provider)
        {
            // Detaching the handler from each task before clearing stops the same task from
            // getting a second handler if it is added again.
            foreach (ErrorTask error in provider.Tasks.OfType<ErrorTask>())
            {
                error.Navigate -= OnNavigate;
            }

            provider.Tasks.Clear();
        }

        private static void ClearAll()
        {
            // Deferred to idle time and switched to the main thread, because ClearProvider
            // requires the UI thread. The keys are copied first because ClearProvider removes
            // entries while the loop runs.
            ThreadHelper.JoinableTaskFactory.StartOnIdle(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                var keys = _providers.Keys.ToList();

                foreach (var key in keys)
                {
                    ClearProvider(key);
                }

                _providers.Clear();
            }).FireAndForget();
        }

        private static void OnClose(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            ClearAll();
        }
    }
}
#pragma warning restore VSTHRD011
