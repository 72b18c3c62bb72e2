/*
 * Holds application-wide settings: a development flag, a 900-second demo length, service
 * addresses, the statistic keys ChunkManager records under, and the application name set by the
 * static constructor.
 */
namespace ValmeTec
{
    public class AppConstants
    {
        public const bool IsDevelopment = false;
        public const int DemoDurationSeconds = 15 * 60;
        public const string PaymentUrl = "https://payment.mediavendor.example";
        public const string STATISTIC_ID_LAST_TRANSCODE_TIME = "LTT"; 
        public const string STATISTIC_ID_CHUNK_GENERATION = "CG";
        
        public static string SoftwareUpdatesUri;
        public static string AppName;

		static AppConstants()
		{
            SoftwareUpdatesUri = "http://updates.mediavendor.example";
            AppName = "ValmeTec";
		}
	}
}
