// Stand-in for the Tweetinvi library (not served here): queries, the handler that raises the
// query hook and signs each request, and the rate-limit lookup.
namespace Tweetinvi.Core
{
	public enum RateLimitTrackerMode
	{
		None,
		TrackOnly,
	}
}

namespace Tweetinvi.Core.Enum
{
	public enum HttpMethod
	{
		GET,
		POST,
	}
}

namespace Tweetinvi.Core.Events.EventArguments
{
	using System;

	public class QueryBeforeExecuteEventArgs : EventArgs
	{
		public QueryBeforeExecuteEventArgs(string queryURL)
		{
			QueryURL = queryURL;
		}

		public string QueryURL { get; }

		/// <summary>Set by a handler to stop the query from being sent.</summary>
		public bool Cancel { get; set; }
	}
}

namespace Tweetinvi.Core.Web
{
	using System;
	using System.Net.Http;
	using System.Threading.Tasks;
	using Tweetinvi.Core.Authentication;
	using Tweetinvi.WebLogic;
	using HttpMethod = Tweetinvi.Core.Enum.HttpMethod;

	public interface ITwitterQuery
	{
		string QueryURL { get; }

		HttpMethod HttpMethod { get; }

		ITwitterCredentials TwitterCredentials { get; }

		TimeSpan Timeout { get; }
	}

	public interface ITwitterQueryFactory
	{
		ITwitterQuery Create(string queryURL, HttpMethod httpMethod, ITwitterCredentials credentials);
	}

	public interface IHttpClientWebHelper
	{
		Task<HttpResponseMessage> GetHttpResponse(ITwitterQuery twitterQuery, HttpContent httpContent);
	}

	class TwitterQueryFactory : ITwitterQueryFactory
	{
		class TwitterQuery : ITwitterQuery
		{
			public string QueryURL { get; set; }

			public HttpMethod HttpMethod { get; set; }

			public ITwitterCredentials TwitterCredentials { get; set; }

			public TimeSpan Timeout { get; set; }
		}

		public ITwitterQuery Create(string queryURL, HttpMethod httpMethod, ITwitterCredentials credentials)
		{
			return new TwitterQuery { QueryURL = queryURL, HttpMethod = httpMethod, TwitterCredentials = credentials, Timeout = TimeSpan.FromSeconds(10) };
		}
	}

	class HttpClientWebHelper : IHttpClientWebHelper
	{
		public Task<HttpResponseMessage> GetHttpResponse(ITwitterQuery twitterQuery, HttpContent httpContent)
		{
			var client = new HttpClient(new TwitterClientHandler { TwitterQuery = twitterQuery }) { Timeout = twitterQuery.Timeout };
			// Unlike Tweetinvi, which sends each request with the query's own HttpMethod, this
			// stub always posts the content, so a GET query goes out as a POST here.
			return client.PostAsync(twitterQuery.QueryURL, httpContent);
		}
	}
}

namespace Tweetinvi.WebLogic
{
	using System;
	using System.Net.Http;
	using System.Threading;
	using System.Threading.Tasks;
	using Tweetinvi.Core.Events.EventArguments;
	using Tweetinvi.Core.Web;

	/// <summary>Sends the query's request, after the query hook and with the query's credentials' signature.</summary>
	public class TwitterClientHandler : HttpClientHandler
	{
		public ITwitterQuery TwitterQuery { get; set; }

		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			var args = new QueryBeforeExecuteEventArgs(TwitterQuery.QueryURL);
			TweetinviEvents.RaiseQueryBeforeExecute(this, args);
			if (args.Cancel)
				throw new OperationCanceledException("The query was cancelled before it was sent: " + TwitterQuery.QueryURL);

			request.Headers.TryAddWithoutValidation("Authorization", OAuth.Header(request.Method.Method, request.RequestUri.AbsoluteUri, TwitterQuery.TwitterCredentials));
			return base.SendAsync(request, cancellationToken);
		}
	}
}

namespace Tweetinvi
{
	using System;
	using System.Linq;
	using System.Net.Http;
	using Newtonsoft.Json.Linq;
	using Tweetinvi.Core;
	using Tweetinvi.Core.Events.EventArguments;

	public static class TweetinviEvents
	{
		public static event EventHandler<QueryBeforeExecuteEventArgs> QueryBeforeExecute;

		internal static void RaiseQueryBeforeExecute(object sender, QueryBeforeExecuteEventArgs args)
		{
			QueryBeforeExecute?.Invoke(sender, args);
		}
	}

	public class EndpointRateLimit
	{
		public int Remaining { get; set; }

		/// <summary>Seconds until the limit is reset.</summary>
		public double ResetDateTimeInSeconds { get; set; }
	}

	public static class RateLimit
	{
		public static RateLimitTrackerMode RateLimitTrackerMode { get; set; }

		/// <summary>
		/// The limit of the endpoint that a query URL calls, as application/rate_limit_status
		/// gives it; null while tracking is off, nobody is signed in or no limit is known.
		/// </summary>
		public static EndpointRateLimit GetQueryRateLimit(string queryURL)
		{
			var credentials = Auth.Credentials;
			var path = new Uri(queryURL).AbsolutePath;
			var version = path.IndexOf("/1.1/");
			if (RateLimitTrackerMode == RateLimitTrackerMode.None || credentials == null || version < 0)
				return null;

			var endpoint = path.Substring(version + 4).Replace(".json", "");
			var response = OAuth.Send(HttpMethod.Get, OAuth.Url("1.1/application/rate_limit_status.json"), credentials);
			if (!response.IsSuccessStatusCode)
				return null;

			var limit = JObject.Parse(response.Content.ReadAsStringAsync().Result)["resources"]
				.Children<JProperty>().Select(family => family.Value[endpoint]).FirstOrDefault(entry => entry != null);
			if (limit == null)
				return null;

			return new EndpointRateLimit
			{
				Remaining = (int)limit["remaining"],
				ResetDateTimeInSeconds = Math.Max(0, (long)limit["reset"] - DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
			};
		}
	}
}
