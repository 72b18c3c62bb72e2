/*
 * Checks the Windows service named "Bonjour Service" and, when it is running, launches the app's
 * Bonjour helper with the "-r" argument through VistaSecurity. Each Start call reports two
 * statuses in order: NotStarted first, then Working, NotWorking or UnknownFailure, each raising
 * OnStatusChanged through setStatus.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Windows;

namespace ValmeTec.Logic {
    /// <summary>
    /// Detects if Bonjour is working or not.
    /// </summary>
    public class BonjourDetector {
        private BonjourStatus status;

        public event Action OnStatusChanged;

        /// <summary>
        /// Starts the detector.
        /// </summary>
        public void Start() {
            Log.Debug("BonjourService readded.");

            setStatus(BonjourStatus.NotStarted);
            // Null when no service has exactly this name; the final status turns that case into
            // UnknownFailure.
            var service = ServiceController.GetServices().Where((s) => s.ServiceName == "Bonjour Service").FirstOrDefault();

            if(service != null) {
                if(service.Status == ServiceControllerStatus.Running) {
                    var app = Application.Current as App;

                    if(app != null) {
                        VistaSecurity.RunProcess(app.BonjourApp, "-r");
                    }
                }
            }

            setStatus(service == null ? BonjourStatus.UnknownFailure : service.Status == ServiceControllerStatus.Running ? BonjourStatus.Working : BonjourStatus.NotWorking);
        }

        public BonjourStatus Status { get { return status;  } }

        private void setStatus(BonjourStatus value) {
            // The value is stored before listeners are notified, so handlers that read Status see
            // the new value.
            status = value;

            RunOnUIThread.DoTask(() => {
                if(OnStatusChanged != null) {
                    OnStatusChanged();
                }
            });
        }
    }
}
