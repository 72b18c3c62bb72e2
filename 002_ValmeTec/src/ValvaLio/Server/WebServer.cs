/*
 * Serves HTTP on an HttpListener bound to one host:port prefix, routing each request by matching
 * its raw URL against registered regular expressions. Start launches a thread running Listen,
 * which polls GetContextAsync and queues each context to the thread pool, where ProcessRequest
 * calls the first matching handler and writes its bytes back. A set of request Guids guarded by
 * requestsLock tracks work in flight, so Stop waits for it to drain before joining the thread and
 * stopping the listener. If opening fails with certain error codes, Listen prompts for permissions
 * and clears the thread so Start can retry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net;
using System.Text.RegularExpressions;
using System.Linq;
using System.Diagnostics;
using System.ComponentModel;

namespace ValvaLio.Server
{
	public partial class WebServer: IDisposable
	{
		readonly HttpListener listener = new HttpListener();
		bool isRunning = false;
		bool isWaitingUser = false;
		Thread listenerThread;
		/// <summary>
		/// Guids of queued but unfinished requests: added in Listen, removed in ProcessRequest's
		/// finally, read by Stop.
		/// </summary>
		HashSet<Guid> requests;
		object requestsLock;
		/// <summary>
		/// Backing delegate for OnListenerOpenFailed, replaced atomically by the event accessors.
		/// </summary>
		Action OnListenerOpenFailedInternal;

		//Store the class that handles requests as func. webRequestReceivedCallback
		private readonly Dictionary<string, WebRequestReceivedDelegate> endpoints;
		//Store the last time the endpoint was hit
		private readonly Dictionary<string, DateTime> endpointLastRequestDateTimes;

		//Store the port we are listening on
		private int activePort;
		private string prefix;

		/// <summary>
		/// Created lazily by Instance from the configured port.
		/// </summary>
		private static WebServer instance;

		public WebServer(int port)
		{
			requests = new HashSet<Guid> ();
			requestsLock = new object ();
			endpoints = new Dictionary<string, WebRequestReceivedDelegate> ();
			endpointLastRequestDateTimes = new Dictionary<string, DateTime> ();
			activePort = port;
			prefix = string.Format ("http://{0}:{1}/", ValmeTec.Configuration.Instance.ListenHost, port);
			listener.Prefixes.Add (prefix);
		}

		public event Action OnListenerOpenFailed {
			add {
				Action old, assumed;
				// Retries until no other thread swapped the delegate between the read and the
				// exchange, so concurrent subscriptions are not lost.
				do {
					assumed = OnListenerOpenFailedInternal;
					old = System.Threading.Interlocked.CompareExchange(
						ref OnListenerOpenFailedInternal, assumed + value, assumed);
				} while (assumed != old);
			}
			remove {
				Action old, assumed;
				do {
					assumed = OnListenerOpenFailedInternal;
					old = System.Threading.Interlocked.CompareExchange(
						ref OnListenerOpenFailedInternal, assumed - value, assumed);
				} while (assumed != old);
			}
		}

		public int Port { get { return activePort; } }

		public bool IsRunning { get { return isRunning; } }

		public bool IsWaitingUser { get { return isWaitingUser; } }

		public static WebServer Instance { get {
				if (instance == null) {
					instance = new WebServer (ValmeTec.Configuration.Instance.Port);
				}
				return instance;
			} }

		public string GetListenerPrefix() { return prefix; }

		public void Dispose()
		{
			Stop();
		}

		public void Stop()
		{
			isRunning = false;

			// Wait a bit
			bool shouldWait;
			// Polls every 100 ms until no request Guid remains; the sleep runs once even when
			// nothing is pending.
			do {
				lock (requestsLock) {
					shouldWait = requests.Any ();
				}

				Thread.Sleep (100);
			} while (shouldWait);

			// Listen returns once it sees isRunning false, so this join ends within about one 10
			// ms poll.
			if (listenerThread != null)
				listenerThread.Join ();

			listener.Stop();
		}

		public void Start()
		{
			// Listen clears listenerThread only when opening the listener throws
			// HttpListenerException.
			if (isRunning || listenerThread != null) {
				ValmeTec.Devel.LogInfo ("WebServer already running.");
				return;
			}

			listenerThread = new Thread (Listen);
			listenerThread.Name = "Web server listener";
			listenerThread.Start ();
		}

		public void Listen (object o)
		{
			try {
				listener.Start ();
				isRunning = true;
			}
			catch (HttpListenerException e) {
				// Only these two error codes lead to the permission prompt; other listener errors
				// are just logged.
				if (e.ErrorCode == 5 || e.ErrorCode == 183) {
					PromptUserForPermissions ();
				}
				ValmeTec.Devel.LogWarning (e, "Error starting to listen");
				// Let a later Start try again, once the user has granted the permissions.
				listenerThread = null;
				return;
			}
			catch (Exception e) {
				// Other startup failures fall through with isRunning still false, so the loop
				// below does not run.
				ValmeTec.Devel.LogError (e, "Error starting to listen");
			}
			while (isRunning) {
				try {
					// Polls every 10 ms so a Stop is noticed even while no request arrives.
					var request = listener.GetContextAsync ();
					while (!request.IsCompleted) {
						if (!isRunning)
							return;
						Thread.Sleep (10);
					}
					// Registered before queueing so Stop already waits for a request whose worker
					// has not started yet.
					var requestId = Guid.NewGuid ();
					lock (requestsLock) {
						requests.Add (requestId);
					}
					ThreadPool.QueueUserWorkItem((x) => {
						ProcessRequest (requestId, request.Result);
					});
				}
				catch (HttpListenerException e) {
					ValmeTec.Devel.LogError (e, "An http listener exception occurred");
				}
				catch (InvalidOperationException e) {
					ValmeTec.Devel.LogError (e, "An invalid operation exception occurred");
				}
			}
		}

		public void DestroyExistingEndpoints()
		{
			// Removes keys one at a time until the dictionary is empty.
			while (endpoints.Count > 0)
				endpoints.Remove (endpoints.First().Key);
		}

		//Register an endpoint
		public void RegisterEndpoint(string endpointRegex, WebRequestReceivedDelegate handler)
		{
			//Break right away if the endpoint already exists
			if (endpoints.ContainsKey(endpointRegex)) {
				ValmeTec.Devel.LogInfo ("Endpoint already registered: " + endpointRegex);
				return;
			}

			//Try to register immediately
			endpoints[endpointRegex] = handler;
		}

		//Return the last time an endpoint was hit
		public DateTime GetLastRequestTimeUtcForEndpoint(string endpointRegex)
		{
			// Locked because pool threads update these times in ProcessRequest; an endpoint never
			// hit yields DateTime.MaxValue.
			lock (endpointLastRequestDateTimes) {
				if (!endpointLastRequestDateTimes.ContainsKey (endpointRegex))
					return DateTime.MaxValue;

				return endpointLastRequestDateTimes [endpointRegex];
			}
		}

		//Process a full request
		void ProcessRequest(Guid requestId, HttpListenerContext request)
		{
			try {
				request.Response.StatusCode = (int)HttpStatusCode.OK;

				ValmeTec.Devel.LogInfo ("Received Request: " + request.Request.RawUrl);

				byte[] data = null; //Package to send back

				//Find a matching endpoint and call it's function
				string endpoint = findRegexThatMatchesOnString(request.Request.RawUrl, endpoints.Keys.ToList());
				if (endpoint != null) {
					lock (endpointLastRequestDateTimes)
						endpointLastRequestDateTimes [endpoint] = DateTime.UtcNow;
					WebRequestReceivedDelegate handler = endpoints [endpoint];
					// The handler receives every match of its pattern in the raw URL, so capture
					// groups can carry parameters.
					data = handler (request, Regex.Matches (request.Request.RawUrl, endpoint));
				} else {
					request.Response.StatusCode = (int)HttpStatusCode.NotFound;
					request.Response.ContentType = "text/html";
					data = Encoding.UTF8.GetBytes ("Sorry, that page does not exist");
				}


				//Write the response info
				request.Response.ContentLength64 = data.Length;

				try {
					try {
						request.Response.OutputStream.Write (data, 0, data.Length);
						request.Response.OutputStream.Flush ();
					} catch (Exception e) {
						ValmeTec.Devel.LogError (e, "Writing to response stream failed");
					}
				} 
				finally {
					// Closing the stream ends the response even when the write failed.
					request.Response.OutputStream.Close();
				}
			}
			catch (Exception e) {
				ValmeTec.Devel.LogError(e, "Error processing web request");
				ValmeTec.Devel.DebuggerBreak();
			}
			finally {
				// Runs on every path so Stop never waits on a finished request.
				lock (requestsLock) {
					requests.Remove (requestId);
				}
			}
		}
			


		//Find out if a regex matches in a string
		public static string findRegexThatMatchesOnString(string matchingString, List<string> regularExpressions)
		{
			// Matching is unanchored: pattern "status" also matches "/api/status?x=1"; the first
			// pattern in key enumeration order that matches wins.
			foreach (string regex in regularExpressions) {
				if (Regex.IsMatch (matchingString, regex))
					return regex;
			}

			return null;
		}

		//Request to open listener permissions failed
		void HandleListenerOpenFailed (string errStr)
		{
			// The error text is not passed on; subscribers only learn that opening failed.
			if(OnListenerOpenFailedInternal != null)
				OnListenerOpenFailedInternal ();
		}

		void PromptUserForPermissions ()
		{
			// IsWaitingUser reads true only while the prompt call runs.
			isWaitingUser = true;
			try 
			{
				// Windows specific
				Cove.Utils.Utilities.PromptUserForAclPermissions (true);
			}
			catch (Win32Exception) {
				HandleListenerOpenFailed ("Permission denied: Cannot use Network");
			}
			finally {
				isWaitingUser = false;
			}
		}

		public delegate byte[] WebRequestReceivedDelegate(HttpListenerContext request, MatchCollection matches);
	}
}
