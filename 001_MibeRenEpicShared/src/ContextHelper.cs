using Microsoft.VisualStudio.Threading;


namespace MibeRen.Epic.Shared
{
    /// <summary>
    /// Contains settings used throughout the extension.
    /// </summary>
    public static class ContextHelper
    {
        /// <summary>
        /// Gets or sets the JoinableTaskContext for this extension.
        /// </summary>
        public static JoinableTaskContext JoinableTaskContext
        {
            // Holds the shared JoinableTaskContext together with the single factory derived from
            // it, so the two never get out of step.
            get { return _joinableTaskContext; }

            set
            {
                // Skipping a repeat assignment of the same context keeps the existing collection
                // and factory, so tasks already tracked stay joinable.
                if (value == _joinableTaskContext)
                {
                    // don't re-execute the logic below with the same value.
                    return;
                }

                // Clearing the context also clears the factory, so callers must null-check
                // JoinableTaskFactory after a reset.
                if (null == value)
                {
                    _joinableTaskContext = null;
                    _joinableTaskFactory = null;

                }
                else
                {
                    _joinableTaskContext = value;
                    // Every new context gets a fresh collection, so tasks started from an earlier
                    // factory are not tracked by the new one.
                    var joinableTaskCollection = value.CreateCollection();

                    _joinableTaskFactory = value.CreateFactory(joinableTaskCollection);
                }
            }
        }

        /// <summary>
        /// Read-only. It changes only through the JoinableTaskContext setter.
        /// </summary>
        public static JoinableTaskFactory JoinableTaskFactory
        {
            get { return _joinableTaskFactory; }
        }


        static JoinableTaskContext _joinableTaskContext;
        static JoinableTaskFactory _joinableTaskFactory;
    }
}
