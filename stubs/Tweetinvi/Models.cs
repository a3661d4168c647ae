// Stand-in for the Tweetinvi library (not served here): the query generators, parameters, JSON
// conversion, tweets, the signed-in user and the services that TweetinviContainer resolves.
namespace Tweetinvi.Core.Extensions
{
	using System.Text.RegularExpressions;

	public static class StringExtensions
	{
		static readonly Regex Link = new Regex(@"https?://\S+", RegexOptions.IgnoreCase);

		public static bool IsNullOrEmpty(this string value)
		{
			return string.IsNullOrEmpty(value);
		}

		/// <summary>The length Twitter counts: each link is 23 characters, and attached media adds 24 for its own link.</summary>
		public static int TweetLength(this string tweet, bool willBePublishedWithMedia)
		{
			return Link.Replace(tweet, new string('-', 23)).Length + (willBePublishedWithMedia ? 24 : 0);
		}
	}
}

namespace Tweetinvi.Core.Parameters
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// This class has no members, unlike Tweetinvi's, which holds custom query parameters for a
	/// request.
	/// </summary>
	public class CustomRequestParameters
	{
	}

	public class ChunkUploadInitParameters
	{
		public string MediaType { get; set; }

		public int TotalBinaryLength { get; set; }
	}

	public class ChunkUploadAppendParameters
	{
		/// <summary>The bytes travel in the caller's own multipart body; only the query's values are kept.</summary>
		public ChunkUploadAppendParameters(byte[] binary, string mediaType, TimeSpan? timeout)
		{
		}

		public CustomRequestParameters CustomRequestParameters { get; set; }

		public int SegmentIndex { get; set; }

		public long MediaId { get; set; }
	}

	public class PublishTweetOptionalParameters
	{
		public List<long> MediaIds { get; set; } = new List<long>();
	}

	public class PublishTweetParameters
	{
		public PublishTweetParameters(string text, PublishTweetOptionalParameters parameters)
		{
			Text = text;
			Parameters = parameters;
		}

		public string Text { get; }

		public PublishTweetOptionalParameters Parameters { get; }
	}
}

namespace Tweetinvi.Core.Interfaces
{
	public interface ITweet
	{
		string Url { get; }
	}
}

namespace Tweetinvi.Core.Interfaces.Models
{
	public interface IAccountSettings
	{
		string ScreenName { get; }
	}

	public interface IAuthenticatedUser
	{
		IAccountSettings GetAccountSettings();
	}
}

namespace Tweetinvi.Core.Interfaces.DTO
{
	using Newtonsoft.Json;

	public interface ITweetDTO
	{
		string IdStr { get; }

		string CreatedByScreenName { get; }
	}

	class TweetDTO : ITweetDTO
	{
		public class UserDTO
		{
			[JsonProperty("screen_name")]
			public string ScreenName { get; set; }
		}

		[JsonProperty("id_str")]
		public string IdStr { get; set; }

		[JsonProperty("user")]
		public UserDTO User { get; set; }

		public string CreatedByScreenName => User?.ScreenName;
	}
}

namespace Tweetinvi.Core.Interfaces.QueryGenerators
{
	using Tweetinvi.Core.Parameters;

	public interface ITweetQueryGenerator
	{
		string GetPublishTweetQuery(PublishTweetParameters parameters);
	}

	public interface IUploadQueryGenerator
	{
		string GetChunkedUploadInitQuery(ChunkUploadInitParameters parameters);

		string GetChunkedUploadAppendQuery(ChunkUploadAppendParameters parameters);

		string GetChunkedUploadFinalizeQuery(long mediaId);
	}

	class TweetQueryGenerator : ITweetQueryGenerator
	{
		public string GetPublishTweetQuery(PublishTweetParameters parameters)
		{
			return OAuth.Url("1.1/statuses/update.json", "status", parameters.Text, "media_ids", string.Join(",", parameters.Parameters.MediaIds));
		}
	}

	class UploadQueryGenerator : IUploadQueryGenerator
	{
		/// <summary>
		/// Uploads go to the same base address as every other call, whereas Tweetinvi sends them to
		/// upload.twitter.com.
		/// </summary>
		const string Upload = "1.1/media/upload.json";

		public string GetChunkedUploadInitQuery(ChunkUploadInitParameters parameters)
		{
			return OAuth.Url(Upload, "command", "INIT", "media_type", parameters.MediaType, "total_bytes", parameters.TotalBinaryLength);
		}

		public string GetChunkedUploadAppendQuery(ChunkUploadAppendParameters parameters)
		{
			return OAuth.Url(Upload, "command", "APPEND", "media_id", parameters.MediaId, "segment_index", parameters.SegmentIndex);
		}

		public string GetChunkedUploadFinalizeQuery(long mediaId)
		{
			return OAuth.Url(Upload, "command", "FINALIZE", "media_id", mediaId);
		}
	}
}

namespace Tweetinvi.Core.Helpers
{
	using System;
	using Newtonsoft.Json;
	using Tweetinvi.Core.Interfaces.DTO;

	public interface IJsonObjectConverter
	{
		T DeserializeObject<T>(string json);
	}

	class JsonObjectConverter : IJsonObjectConverter
	{
		public T DeserializeObject<T>(string json)
		{
			// Only ITweetDTO is mapped to a concrete class; Tweetinvi maps its other DTO
			// interfaces as well, while here any other interface type cannot be deserialized.
			Type type = typeof(T) == typeof(ITweetDTO) ? typeof(TweetDTO) : typeof(T);
			return (T)JsonConvert.DeserializeObject(json, type);
		}
	}
}

namespace Tweetinvi
{
	using System;
	using System.Collections.Generic;
	using System.Net.Http;
	using Newtonsoft.Json.Linq;
	using Tweetinvi.Core.Authentication;
	using Tweetinvi.Core.Helpers;
	using Tweetinvi.Core.Interfaces;
	using Tweetinvi.Core.Interfaces.DTO;
	using Tweetinvi.Core.Interfaces.Models;
	using Tweetinvi.Core.Interfaces.QueryGenerators;
	using Tweetinvi.Core.Web;
	using Tweetinvi.WebLogic;

	public static class TweetinviContainer
	{
		static readonly Dictionary<Type, object> Services = new Dictionary<Type, object>
		{
			[typeof(ITweetQueryGenerator)] = new TweetQueryGenerator(),
			[typeof(IUploadQueryGenerator)] = new UploadQueryGenerator(),
			[typeof(ITwitterQueryFactory)] = new TwitterQueryFactory(),
			[typeof(IHttpClientWebHelper)] = new HttpClientWebHelper(),
			[typeof(IJsonObjectConverter)] = new JsonObjectConverter(),
		};

		public static T Resolve<T>()
		{
			// Only the five registered types resolve; any other type throws KeyNotFoundException,
			// unlike Tweetinvi's container, which holds its full set of services.
			return (T)Services[typeof(T)];
		}
	}

	public static class Tweet
	{
		class PublishedTweet : ITweet
		{
			public string Url { get; set; }
		}

		public static ITweet GenerateTweetFromDTO(ITweetDTO tweetDTO)
		{
			return new PublishedTweet { Url = "https://twitter.com/" + tweetDTO.CreatedByScreenName + "/status/" + tweetDTO.IdStr };
		}
	}

	public static class User
	{
		class AuthenticatedUser : IAuthenticatedUser
		{
			class AccountSettings : IAccountSettings
			{
				public string ScreenName { get; set; }
			}

			public ITwitterCredentials Credentials;

			public IAccountSettings GetAccountSettings()
			{
				var settings = Get("1.1/account/settings.json", Credentials);
				return settings == null ? null : new AccountSettings { ScreenName = (string)settings["screen_name"] };
			}
		}

		/// <summary>The user the credentials belong to, or null when the service refuses them.</summary>
		public static IAuthenticatedUser GetAuthenticatedUser(ITwitterCredentials credentials)
		{
			return Get("1.1/account/verify_credentials.json", credentials) == null ? null : new AuthenticatedUser { Credentials = credentials };
		}

		/// <summary>A GET through the query hook; null when it fails.</summary>
		static JObject Get(string path, ITwitterCredentials credentials)
		{
			var query = new TwitterQueryFactory().Create(OAuth.Url(path), Core.Enum.HttpMethod.GET, credentials);
			try
			{
				using (var client = new HttpClient(new TwitterClientHandler { TwitterQuery = query }) { Timeout = query.Timeout })
				{
					var response = client.GetAsync(query.QueryURL).Result;
					return response.IsSuccessStatusCode ? JObject.Parse(response.Content.ReadAsStringAsync().Result) : null;
				}
			}
			catch (AggregateException)
			{
				return null;
			}
		}
	}
}
