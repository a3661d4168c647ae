// Stand-in for the Tweetinvi library (not served here): credentials, the OAuth 1.0a sign-in flow
// and request signing. Every address is made from the setting TWITTER_API_URL, the environment
// variable that points the plug-in at a Twitter service.
namespace Tweetinvi.Core.Interfaces.Credentials
{
	public interface IConsumerCredentials
	{
		string ConsumerKey { get; }

		string ConsumerSecret { get; }
	}
}

namespace Tweetinvi.Core.Authentication
{
	using Tweetinvi.Core.Interfaces.Credentials;

	public interface ITwitterCredentials : IConsumerCredentials
	{
		string AccessToken { get; }

		string AccessTokenSecret { get; }

		bool AreSetupForUserAuthentication();
	}

	public interface IAuthenticationContext
	{
		string AuthorizationURL { get; }
	}
}

namespace Tweetinvi
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net.Http;
	using System.Security.Cryptography;
	using System.Text;
	using Tweetinvi.Core.Authentication;
	using Tweetinvi.Core.Interfaces.Credentials;

	public class ConsumerCredentials : IConsumerCredentials
	{
		public ConsumerCredentials(string consumerKey, string consumerSecret)
		{
			ConsumerKey = consumerKey;
			ConsumerSecret = consumerSecret;
		}

		public string ConsumerKey { get; }

		public string ConsumerSecret { get; }
	}

	public class TwitterCredentials : ConsumerCredentials, ITwitterCredentials
	{
		public TwitterCredentials(string consumerKey, string consumerSecret, string accessToken, string accessTokenSecret)
			: base(consumerKey, consumerSecret)
		{
			AccessToken = accessToken;
			AccessTokenSecret = accessTokenSecret;
		}

		public string AccessToken { get; }

		public string AccessTokenSecret { get; }

		public bool AreSetupForUserAuthentication()
		{
			return new[] { ConsumerKey, ConsumerSecret, AccessToken, AccessTokenSecret }.All(key => !string.IsNullOrEmpty(key));
		}
	}

	/// <summary>The credentials that queries without their own use.</summary>
	public static class Auth
	{
		public static ITwitterCredentials Credentials { get; private set; }

		/// <summary>
		/// One credential set is kept for every thread, whereas Tweetinvi keeps these credentials
		/// per thread, beside separate application-wide ones.
		/// </summary>
		public static void SetCredentials(ITwitterCredentials credentials)
		{
			Credentials = credentials;
		}
	}

	public static class AuthFlow
	{
		class AuthenticationContext : IAuthenticationContext
		{
			public IConsumerCredentials Application;
			public string RequestToken;
			public string RequestTokenSecret;

			public string AuthorizationURL { get; set; }
		}

		static AuthenticationContext _lastStarted;

		/// <summary>Gets a request token and gives the page where the user authorizes it.</summary>
		public static IAuthenticationContext InitAuthentication(IConsumerCredentials application, string callbackURL)
		{
			var token = OAuth.RequestToken("oauth/request_token", new TwitterCredentials(application.ConsumerKey, application.ConsumerSecret, null, null), "oauth_callback", callbackURL);
			if (token == null)
				return null;

			return _lastStarted = new AuthenticationContext
			{
				Application = application,
				RequestToken = token["oauth_token"],
				RequestTokenSecret = token["oauth_token_secret"],
				AuthorizationURL = OAuth.Url("oauth/authorize", "oauth_token", token["oauth_token"]),
			};
		}

		/// <summary>
		/// Trades the verifier in the callback URL for the user's tokens; a null context means the
		/// last one started. Gives null when there is no verifier or the service refuses.
		/// </summary>
		public static ITwitterCredentials CreateCredentialsFromCallbackURL(string callbackURL, IAuthenticationContext authContext)
		{
			var context = (AuthenticationContext)(authContext ?? _lastStarted);
			var verifier = OAuth.ParseQuery(new Uri(callbackURL).Query).FirstOrDefault(p => p.Key == "oauth_verifier").Value;
			if (context == null || string.IsNullOrEmpty(verifier))
				return null;

			var app = context.Application;
			var token = OAuth.RequestToken("oauth/access_token", new TwitterCredentials(app.ConsumerKey, app.ConsumerSecret, context.RequestToken, context.RequestTokenSecret), "oauth_verifier", verifier);
			return token == null ? null : new TwitterCredentials(app.ConsumerKey, app.ConsumerSecret, token["oauth_token"], token["oauth_token_secret"]);
		}
	}

	/// <summary>Addresses on the service and OAuth 1.0a HMAC-SHA1 request signing.</summary>
	static class OAuth
	{
		public static string Url(string path, params object[] parameters)
		{
			var baseUrl = Environment.GetEnvironmentVariable("TWITTER_API_URL") ?? "https://api.twitter.com/";
			var query = string.Join("&", Enumerable.Range(0, parameters.Length / 2).Select(i => parameters[2 * i] + "=" + Uri.EscapeDataString(parameters[2 * i + 1].ToString())));
			return baseUrl.TrimEnd('/') + "/" + path + (query.Length > 0 ? "?" + query : "");
		}

		public static IEnumerable<KeyValuePair<string, string>> ParseQuery(string query)
		{
			return query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(pair => pair.Split(new[] { '=' }, 2))
				.Select(pair => new KeyValuePair<string, string>(Uri.UnescapeDataString(pair[0]), Uri.UnescapeDataString(pair.Length > 1 ? pair[1] : "")));
		}

		/// <summary>The Authorization header for a request; the query string is signed, a body is not.</summary>
		public static string Header(string method, string url, ITwitterCredentials credentials, params string[] oauthParameters)
		{
			var oauth = new Dictionary<string, string>
			{
				["oauth_consumer_key"] = credentials.ConsumerKey,
				["oauth_nonce"] = Guid.NewGuid().ToString("N"),
				["oauth_signature_method"] = "HMAC-SHA1",
				["oauth_timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
				["oauth_version"] = "1.0",
			};
			if (!string.IsNullOrEmpty(credentials.AccessToken))
				oauth["oauth_token"] = credentials.AccessToken;
			for (int i = 0; i + 1 < oauthParameters.Length; i += 2)
				oauth[oauthParameters[i]] = oauthParameters[i + 1];

			var uri = new Uri(url);
			var signedParameters = oauth.Concat(ParseQuery(uri.Query))
				.Select(p => new { Key = Uri.EscapeDataString(p.Key), Value = Uri.EscapeDataString(p.Value) })
				.OrderBy(p => p.Key, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal)
				.Select(p => p.Key + "=" + p.Value);
			var signatureBase = method.ToUpperInvariant() + "&" + Uri.EscapeDataString(uri.GetLeftPart(UriPartial.Path)) + "&" + Uri.EscapeDataString(string.Join("&", signedParameters));
			var signingKey = Uri.EscapeDataString(credentials.ConsumerSecret ?? "") + "&" + Uri.EscapeDataString(credentials.AccessTokenSecret ?? "");
			using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(signingKey)))
				oauth["oauth_signature"] = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signatureBase)));

			return "OAuth " + string.Join(", ", oauth.Select(p => Uri.EscapeDataString(p.Key) + "=\"" + Uri.EscapeDataString(p.Value) + "\""));
		}

		/// <summary>Sends a signed request straight to the service, without the query hook.</summary>
		public static HttpResponseMessage Send(HttpMethod method, string url, ITwitterCredentials credentials, params string[] oauthParameters)
		{
			using (var client = new HttpClient())
			{
				var request = new HttpRequestMessage(method, url);
				request.Headers.TryAddWithoutValidation("Authorization", Header(method.Method, url, credentials, oauthParameters));
				return client.SendAsync(request).Result;
			}
		}

		/// <summary>POSTs to a token endpoint and gives the form-encoded reply, or null when refused.</summary>
		public static Dictionary<string, string> RequestToken(string path, ITwitterCredentials credentials, params string[] oauthParameters)
		{
			var response = Send(HttpMethod.Post, Url(path), credentials, oauthParameters);
			if (!response.IsSuccessStatusCode)
				return null;
			return ParseQuery(response.Content.ReadAsStringAsync().Result).ToDictionary(p => p.Key, p => p.Value);
		}
	}
}
