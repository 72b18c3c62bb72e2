/*
 * Start sets the Searching state at once, then does the lookup and any restart on a thread-pool
 * task. A stopped service gets a message box, a "net START" process and a re-check of its state.
 * Every state change goes through SetStatus, which raises OnStatusChanged only when the value
 * actually changes. Listeners may therefore be called on the background thread.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
namespace ValmeTec.Logic
{
  public class BonjourDetector
  {
    private BonjourStatus status;
    public event Action OnStatusChanged;
    public void Start()
    {
      // This is set before Task.Run, so any change to Searching is reported on the caller's thread
      // before the lookup begins.
      this.SetStatus(BonjourStatus.Searching);
      Task.Run(() =>
      {
        Debug.WriteLine("Testing results now:");
        // Only the service name is lowercased, so any casing of "bonjour service" matches.
        // FirstOrDefault gives null when no service matches.
        ServiceController serviceController = ServiceController.GetServices().FirstOrDefault(e => e.ServiceName.ToLower() == "bonjour service");
        if (serviceController == null)
        {
          Debug.WriteLine("Not Installed");
          this.SetStatus(BonjourStatus.NotInstalled);
        }
        else if (serviceController.Status == ServiceControllerStatus.Running)
        {
          Debug.WriteLine("Installed and Running");
          this.SetStatus(BonjourStatus.InstalledAndRunning);
        }
        else
        {
          try
          {
            MessageBox.Show("ValmeTec has detected that the Bonjour Service (required for finding your Apple TV or Chromecast on the network) is installed but not running. Don't worry, we can start it for you! Please click OK, then answer YES if prompted for permission to make changes.");
            Process process = VistaSecurity.RunProcess("net", string.Format("START \"{0}\"", serviceController.ServiceName));
            // The wait is at most 30 seconds, and the timeout result is ignored. Execution then
            // continues to the status check either way.
            process.WaitForExit(30000);
          }
          catch (Exception ex)
          {
            Devel.LogWarning(ex, "There was an error attempting to start the Bonjour service");
          }
          // ServiceController caches Status, so without Refresh the check below would still see
          // the stopped state.
          serviceController.Refresh();
          // Any state other than Running counts as a failure, including StartPending after a slow
          // start.
          if (serviceController.Status != ServiceControllerStatus.Running)
          {
            Debug.WriteLine("Installed but failed to start");
            this.SetStatus(BonjourStatus.InstalledButFailedToStart);
            return;
          }
          Debug.WriteLine("Installation was successful! Mostly...");
          this.SetStatus(BonjourStatus.InstalledAndRunning);
        }
      });
    }
    public BonjourStatus Status
    {
      get { return this.status; }
    }
    private void SetStatus(BonjourStatus value)
    {
      // Repeated identical values are dropped, so listeners hear each state only once per change.
      if (this.status == value)
        return;
      this.status = value;
      this.RaiseOnStatusChanged();
    }
    private void RaiseOnStatusChanged()
    {
      if (this.OnStatusChanged == null)
        return;
      this.OnStatusChanged();
    }
  }
}
