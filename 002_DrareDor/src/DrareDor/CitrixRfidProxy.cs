/*
 * Forwards RFID reads, connection checks and tap-to-logoff switching to the workstation controller
 * singleton, and turns any exception into a logged warning plus a failure result. The static
 * factory returns this proxy inside a Citrix session and a local proxy otherwise.
 */
using System;
using NLog;
using System.Windows.Forms;

namespace DrareDor
{
    public class CitrixRfidProxy : IRfidProxy, IDisposable
    {
        private static readonly Logger _logger = LogManager.GetLogger("axscrpt-lclrfdprxy");
        private System.Threading.Mutex _mutex = null; 

        public (bool isSuccess, string rfidCode) GetRfidData()
        {
            try
            {  
                // The controller's tuple is passed through unchanged; only an exception yields
                // (false, empty string).
                return DrareDor.SubSpace.WorkStationController.GetController().GetRfidData();  
            }
            catch (Exception ex)
            {
                string msg = "Exception in GetRfidData " + ex.Message;
                _logger.Warn( msg );
            }
            return (false, string.Empty);
        }

        public bool IsDeviceConnected()
        {
            // Stays false and is returned only when the controller call throws, so the exit trace
            // below is logged only on that failure path.
            bool isConnected = false;
            try
            { 
                return DrareDor.SubSpace.WorkStationController.GetController().IsRfidConnected();
            }
            catch (Exception ex)
            {
                string msg = "Exception in IsDeviceConnected " + ex.Message;
                _logger.Warn(msg);
            }
            _logger.Trace("IsDeviceConnected exit");
            return isConnected;
        }

        public static IRfidProxy Create(Miberen.SDK.MiberenApi api)
        {
            // The session check alone chooses the proxy; the API handle goes only to the local
            // one.
            if (DrareDor.Citrix.WinFrameApi.IsCitrixSession())
                return new CitrixRfidProxy();
            return new LocalRfidProxy(api);
        }

        const int MAGIC_NUMBER = 20200804;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Empty virtual hook that subclasses may override.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Generic function to enable or disable taptologoff mode
        /// </summary>
        public bool EnableTapToLogoff(bool enable)
        {
            try
            {
                // Returns false if the controller throws.
                return SubSpace.WorkStationController.GetController().EnableTapToLogoff(enable);
            }
            catch (Exception ex)
            { 
                string msg = "Exception in EnableTapToLogoff " + ex.Message;
                _logger.Warn(msg);
            }
            return false;
        }
    }	// CitrixRfidProxy
}
