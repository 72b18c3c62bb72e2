using System;
using ValmeTec;
using ValmeTec.Logic;

/// <summary>
/// Checks the release feed given as argument through MainController's update system and prints
/// the status and the versions it found.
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
        Environment.Exit(0);
    }
}
