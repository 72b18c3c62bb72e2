/*
 * The request and response payloads of the Cast v2 receiver and media namespaces that the
 * program sends and reads (part of the NCast replacement).
 */
using Newtonsoft.Json;

namespace NCast.Devices.Chromecast.Entities.Request
{
    public class Media
    {
        public Media(string contentId, string contentType)
        {
            this.contentId = contentId;
            this.contentType = contentType;
        }

        public string contentId { get; }
        public string contentType { get; }
        /// <summary>
        /// streamType is fixed at BUFFERED here, whereas the Cast v2 media namespace also defines
        /// NONE and LIVE streams, which this stub can't request.
        /// </summary>
        public string streamType => "BUFFERED";
    }

    public abstract class RequestBase
    {
        protected RequestBase(string type) { this.type = type; }

        public string type { get; }
        public int requestId { get; } = MessageFactory.NextRequestId();

        public string ToJson() => JsonConvert.SerializeObject(this, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
    }

    public class GetStatusRequest : RequestBase
    {
        public GetStatusRequest() : base("GET_STATUS") { }
    }

    public class LoadRequest : RequestBase
    {
        public LoadRequest(string sessionId, Media media, bool autoplay, double currentTime, object customData) : base("LOAD")
        {
            this.sessionId = sessionId;
            this.media = media;
            this.autoplay = autoplay;
            this.currentTime = currentTime;
            this.customData = customData;
        }

        public string sessionId { get; }
        public Media media { get; }
        public bool autoplay { get; }
        public double currentTime { get; }
        public object customData { get; }
    }

    public class SeekRequest : RequestBase
    {
        public SeekRequest(long mediaSessionId, double currentTime) : base("SEEK")
        {
            this.mediaSessionId = mediaSessionId;
            this.currentTime = currentTime;
        }

        public long mediaSessionId { get; }
        public double currentTime { get; }
    }

    public class PauseRequest : RequestBase
    {
        public PauseRequest(long mediaSessionId) : base("PAUSE") { this.mediaSessionId = mediaSessionId; }
        public long mediaSessionId { get; }
    }

    public class PlayRequest : RequestBase
    {
        public PlayRequest(long mediaSessionId) : base("PLAY") { this.mediaSessionId = mediaSessionId; }
        public long mediaSessionId { get; }
    }

    public class StopRequest : RequestBase
    {
        public StopRequest(string sessionId) : base("STOP") { this.sessionId = sessionId; }
        public string sessionId { get; }
    }
}

namespace NCast.Devices.Chromecast.Entities.Response
{
    public class ApplicationStatus
    {
        public string SessionId { get; set; }
        public string TransportId { get; set; }
    }

    public class ReceiverStatus
    {
        public ApplicationStatus[] Applications { get; set; }
    }

    public class ReceiverStatusResponse
    {
        public ReceiverStatus status { get; set; }
    }

    public class MediaInformation
    {
        public double Duration { get; set; }
    }

    public class MediaStatus
    {
        public long mediaSessionId { get; set; }
        public double currentTime { get; set; }
        public float playbackRate { get; set; }
        public string playerState { get; set; }
        public MediaInformation media { get; set; }
    }

    public class MediaStatusResponse
    {
        public MediaStatus[] status { get; set; }
    }
}
