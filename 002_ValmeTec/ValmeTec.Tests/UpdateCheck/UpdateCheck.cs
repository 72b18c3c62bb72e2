using System;
using ValmeTec;
using ValmeTec.Logic;

/// <summary>
/// Checks the release feed given as argument through MainController's update system and prints
/// the status and the versions it found; applies a downloaded update and prints the status again.
/// </summary>
static class UpdateCheck
{
    static void Main(string[] args)
    {
        AppConstants.SoftwareUpdatesUri = args[0];
        var controller = new MainController();
        controller.UpdateSystem.Start().Wait();
        Console.WriteLine(controller.SoftwareUpdateStatus);
        foreach (var release in controller.AvailableSoftwareUpdates ?? new System.Collections.Generic.List<Squirrel.ReleaseEntry>())
            Console.WriteLine(release.Version);
        if (controller.SoftwareUpdateStatus == ValmeTec.ViewModel.SoftwareUpdateStatus.UpdatesDownloaded)
        {
            // UpdateNow is async void: what it throws goes to the caller's context. Unlicensed,
            // the update lies outside the maintenance period.
            var context = new CatchingContext();
            System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            controller.UpdateSystem.UpdateNow();
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            Console.WriteLine(context.Thrown?.Message);
            controller.ApplySoftwareUpdate();
            for (int i = 0; i < 400 && controller.SoftwareUpdateStatus != ValmeTec.ViewModel.SoftwareUpdateStatus.UpdatesApplied; i++)
                System.Threading.Thread.Sleep(50);
            Console.WriteLine(controller.SoftwareUpdateStatus);
        }
        Environment.Exit(0);
    }

    class CatchingContext : System.Threading.SynchronizationContext
    {
        public Exception Thrown;

        public override void Post(System.Threading.SendOrPostCallback callback, object state)
        {
            try { callback(state); } catch (Exception e) { Thrown = e; }
        }
    }
}
