// Stand-in for Twitter itself, for the stand-in host and the tests: a sign-in service and the
// API calls the plug-in makes, served by an HttpListener on 127.0.0.1. It checks that each 1.1
// call names an access token it issued, but doesn't check OAuth signatures.
namespace Host
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading;
	using Newtonsoft.Json;

	public class TwitterService : IDisposable
	{
		public class PublishedTweet
		{
			public long Id;
			public string Text;
			public byte[] Media;
		}

		class RequestToken
		{
			public string Secret;
			public string Callback;
			public string Verifier;
		}

		class Media
		{
			public long TotalBytes;
			public int NextSegment;
			public bool Finalized;
			public readonly MemoryStream Bytes = new MemoryStream();
		}

		static readonly string[] Endpoints = { "/media/upload", "/statuses/update", "/account/verify_credentials", "/account/settings", "/application/rate_limit_status" };
		static readonly TimeSpan Window = TimeSpan.FromMinutes(15);
		static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

		readonly HttpListener _listener = new HttpListener();
		readonly string _screenName;
		readonly int _callsPerWindow;
		readonly Dictionary<string, RequestToken> _requestTokens = new Dictionary<string, RequestToken>();
		readonly Dictionary<string, string> _accessTokens = new Dictionary<string, string>();
		readonly Dictionary<long, Media> _media = new Dictionary<long, Media>();
		readonly Dictionary<string, int> _calls = new Dictionary<string, int>();
		DateTime _windowStart = DateTime.UtcNow;
		long _nextId = 1000;

		public TwitterService(string screenName, int callsPerWindow = 180)
		{
			_screenName = screenName;
			_callsPerWindow = callsPerWindow;
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
			probe.Stop();
			_listener.Prefixes.Add(BaseUrl);
			_listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public string BaseUrl { get; }

		/// <summary>When set, oauth/authorize redirects to the callback with denied and no verifier.</summary>
		public bool RefuseAuthorization { get; set; }

		public int Authorizations { get; private set; }

		public List<PublishedTweet> Published { get; } = new List<PublishedTweet>();

		public void Dispose()
		{
			_listener.Close();
		}

		void Serve()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = _listener.GetContext();
				}
				catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
				{
					return;
				}
				var response = context.Response;
				var reply = Handle(context.Request, out int status, out string location);
				response.StatusCode = status;
				if (location != null)
					response.RedirectLocation = location;
				var bytes = Encoding.UTF8.GetBytes(reply);
				response.OutputStream.Write(bytes, 0, bytes.Length);
				response.Close();
			}
		}

		/// <summary>
		/// Every failure answers with the bare message text and its status code, unlike Twitter,
		/// which answers with a JSON object listing errors.
		/// </summary>
		string Handle(HttpListenerRequest request, out int status, out string location)
		{
			var path = request.Url.AbsolutePath.Trim('/');
			var query = request.QueryString;
			var oauth = Regex.Matches(request.Headers["Authorization"] ?? "", "(\\w+)=\"([^\"]*)\"").Cast<Match>()
				.ToDictionary(m => m.Groups[1].Value, m => Uri.UnescapeDataString(m.Groups[2].Value));
			oauth.TryGetValue("oauth_token", out string token);
			status = 200;
			location = null;

			switch (path)
			{
				case "oauth/request_token":
					var requestToken = NewToken();
					var secret = NewToken();
					_requestTokens[requestToken] = new RequestToken { Secret = secret, Callback = oauth["oauth_callback"] };
					return "oauth_token=" + requestToken + "&oauth_token_secret=" + secret + "&oauth_callback_confirmed=true";
				case "oauth/authorize":
					if (!_requestTokens.TryGetValue(query["oauth_token"] ?? "", out RequestToken authorized))
						return Fail(400, "unknown request token", out status);
					Authorizations++;
					status = 302;
					location = authorized.Callback + (authorized.Callback.Contains("?") ? "&" : "?");
					if (RefuseAuthorization)
						location += "denied=" + query["oauth_token"];
					else
						location += "oauth_token=" + query["oauth_token"] + "&oauth_verifier=" + (authorized.Verifier = NewToken());
					return "";
				case "oauth/access_token":
					if (token == null || !_requestTokens.TryGetValue(token, out RequestToken traded) || traded.Verifier == null || !oauth.TryGetValue("oauth_verifier", out string verifier) || verifier != traded.Verifier)
						return Fail(401, "invalid verifier", out status);
					_requestTokens.Remove(token);
					var accessToken = NewToken();
					_accessTokens[accessToken] = NewToken();
					// The reply has no user_id, which Twitter sends along with screen_name.
					return "oauth_token=" + accessToken + "&oauth_token_secret=" + _accessTokens[accessToken] + "&screen_name=" + _screenName;
			}

			if (!path.StartsWith("1.1/"))
				return Fail(404, "not found", out status);
			if (token == null || !_accessTokens.ContainsKey(token))
				return Fail(401, "unknown access token", out status);

			var endpoint = path.Substring(3).Replace(".json", "");
			// Calls are counted per endpoint for all access tokens together, while Twitter keeps
			// limits on user calls separately for each user.
			if (DateTime.UtcNow - _windowStart >= Window)
			{
				_calls.Clear();
				_windowStart = DateTime.UtcNow;
			}
			_calls.TryGetValue(endpoint, out int calls);
			if (calls >= _callsPerWindow)
				return Fail(429, "rate limit exceeded", out status);
			_calls[endpoint] = calls + 1;

			switch (endpoint)
			{
				case "/media/upload":
					return Upload(request, out status);
				case "/statuses/update":
					var media = (query["media_ids"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(id => FindMedia(id)).ToList();
					// A status without media_ids is refused here, while Twitter posts text-only
					// tweets; of several media only the first one's bytes are kept.
					if (media.Count == 0 || media.Any(m => m == null || !m.Finalized))
						return Fail(400, "media is not finalized", out status);
					var tweet = new PublishedTweet { Id = _nextId++, Text = query["status"], Media = media[0].Bytes.ToArray() };
					Published.Add(tweet);
					return JsonConvert.SerializeObject(new { id = tweet.Id, id_str = tweet.Id.ToString(), text = tweet.Text, user = new { screen_name = _screenName } });
				case "/account/verify_credentials":
					return JsonConvert.SerializeObject(new { id = 1, id_str = "1", screen_name = _screenName });
				case "/account/settings":
					return JsonConvert.SerializeObject(new { screen_name = _screenName });
				case "/application/rate_limit_status":
					var reset = new DateTimeOffset(_windowStart + Window).ToUnixTimeSeconds();
					var resources = Endpoints.GroupBy(e => e.Split('/')[1]).ToDictionary(family => family.Key, family => family.ToDictionary(
						e => e, e => new { limit = _callsPerWindow, remaining = _callsPerWindow - (_calls.TryGetValue(e, out int used) ? used : 0), reset }));
					return JsonConvert.SerializeObject(new { resources });
				default:
					return Fail(404, "not found", out status);
			}
		}

		/// <summary>The chunked upload: INIT, APPEND in segment order, then FINALIZE once every byte came.</summary>
		string Upload(HttpListenerRequest request, out int status)
		{
			var query = request.QueryString;
			var media = FindMedia(query["media_id"]);
			switch (query["command"])
			{
				case "INIT":
					var id = _nextId++;
					_media[id] = new Media { TotalBytes = long.Parse(query["total_bytes"]) };
					status = 202;
					return JsonConvert.SerializeObject(new { media_id = id, media_id_string = id.ToString(), expires_after_secs = 86400 });
				case "APPEND":
					var bytes = MultipartField(request, "media");
					if (media == null || media.Finalized || query["segment_index"] != media.NextSegment.ToString() || bytes == null)
						return Fail(400, "segment out of order", out status);
					media.Bytes.Write(bytes, 0, bytes.Length);
					media.NextSegment++;
					status = 204;
					return "";
				case "FINALIZE":
					if (media == null || media.Bytes.Length != media.TotalBytes)
						return Fail(400, "the bytes received differ from total_bytes", out status);
					media.Finalized = true;
					status = 201;
					return JsonConvert.SerializeObject(new { media_id = query["media_id"], size = media.TotalBytes });
				default:
					return Fail(400, "unknown command", out status);
			}
		}

		Media FindMedia(string id)
		{
			return long.TryParse(id, out long mediaId) && _media.TryGetValue(mediaId, out Media media) ? media : null;
		}

		/// <summary>The bytes of one multipart/form-data field, or null when the body has none.</summary>
		static byte[] MultipartField(HttpListenerRequest request, string name)
		{
			var boundary = Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
			string body;
			using (var reader = new StreamReader(request.InputStream, Latin1))
				body = reader.ReadToEnd();
			foreach (var part in body.Split(new[] { "--" + boundary }, StringSplitOptions.None))
			{
				var headersEnd = part.IndexOf("\r\n\r\n");
				if (boundary.Length > 0 && headersEnd >= 0 && Regex.IsMatch(part.Substring(0, headersEnd), "\\bname=\"?" + name + "\"?(;|\\r|$)"))
					return Latin1.GetBytes(part.Substring(headersEnd + 4, part.Length - headersEnd - 6));
			}
			return null;
		}

		static string Fail(int code, string message, out int status)
		{
			status = code;
			return message;
		}

		static string NewToken()
		{
			return Guid.NewGuid().ToString("N");
		}
	}
}
