/*
 * Adds LaunchMediaPlayer to the cast client, which starts the custom receiver app and returns its
 * typed controller for playback commands.
 */
namespace ValmeTec.Devices
{
    using SharpCaster;
    using SharpCaster.Controllers;
    using System.Threading.Tasks;

    public static class MediaPlayerControllerExtension
    {
        public async static Task<ChromecastAppMediaPlayerController> LaunchMediaPlayer(this ChromeCastClient client)
        {
            var controller = await client.LaunchAppAsync(new ChromecastAppMediaPlayerController());
            return controller;
        }
    }
}
