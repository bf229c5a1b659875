/*
 * Wraps an async device API in synchronous RFID calls by blocking on each awaited call through the
 * shared joinable task factory; with no API supplied, every call reports failure.
 */
using Miberen.SDK;
using MibeRen.Epic.Shared;
using System;

namespace DrareDor
{
    public class LocalRfidProxy : IRfidProxy, IDisposable
    {
        private readonly MiberenApi _api;
        private static readonly NLog.Logger _logger = NLog.LogManager.GetLogger("axscrpt-rfdprxy");
        public LocalRfidProxy(MiberenApi api) => _api = api;
		

        public (bool isSuccess, string rfidCode) GetRfidData()
        {
            bool success = false;
            string data = string.Empty;
            if (_api != null)
            {
                // Blocks until the capture completes, so the locals below are set before the tuple
                // is returned.
                ContextHelper.JoinableTaskFactory.Run(async () =>
                {
                    data = (await _api.CaptureRFIDAsync());
                    // A null or empty code counts as a failed read.
                    success = !string.IsNullOrEmpty(data);
                    _logger.Trace($"GetRfidData - { success }");
                });
            }
            return (success, data);
        }

        public bool IsDeviceConnected()
        {
            return ContextHelper.JoinableTaskFactory.Run(async () => { return _api != null && await _api.RFIDConnectedAsync(); });
        }

        public bool EnableTapToLogoff(bool enable)
        {

            // The && short-circuits, so with no API this returns false without touching the
            // device.
            return ContextHelper.JoinableTaskFactory.Run(async () => { return _api != null && await _api.EnableTapToLogoffAsync(enable); });
        }
        #region IDisposable Support
        /// <summary>
        /// Nothing to release here; subclasses can override it.
        /// </summary>
        protected virtual void Dispose(bool disposing) { }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
