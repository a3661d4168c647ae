using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using Tweetinvi;
using Tweetinvi.Core.Enum;
using Tweetinvi.Core.Events.EventArguments;
using Tweetinvi.Core.Extensions;
using Tweetinvi.Core.Interfaces;
using Tweetinvi.Core.Interfaces.Models;
using Tweetinvi.Core.Parameters;
using Tweetinvi.Core.Web;
using Tweetinvi.WebLogic;
using Newtonsoft.Json;
using Tweetinvi.Core.Interfaces.Credentials;
using Tweetinvi.Core.Interfaces.DTO;
using Tweetinvi.Core.Interfaces.QueryGenerators;
using Tweetinvi.Core.Helpers;
using HttpMethod = Tweetinvi.Core.Enum.HttpMethod;

namespace TwitterOutput
{
    internal class TweetinviHelper
    {
	    // Link to services of Tweetinvi library
	    readonly ITweetQueryGenerator _tweetQueryGenerator = TweetinviContainer.Resolve<ITweetQueryGenerator>();
	    readonly IUploadQueryGenerator _uploadQueryGenerator = TweetinviContainer.Resolve<IUploadQueryGenerator>();
	    readonly ITwitterQueryFactory _queryFactory = TweetinviContainer.Resolve<ITwitterQueryFactory>();
	    readonly IHttpClientWebHelper _clientHelper = TweetinviContainer.Resolve<IHttpClientWebHelper>();
	    readonly IJsonObjectConverter _jsonConverter = TweetinviContainer.Resolve<IJsonObjectConverter>();

	    /// <summary>
	    /// Section 1 of 3 required to upload media
	    /// </summary>
	    /// <remarks>Must be called once per upload, before AppendBytesToUpload()</remarks>
	    /// <param name="mediaType">Media type of the uploaded data</param>
	    /// <param name="byteCount">Total number of bytes to upload</param>
		/// <param name="mediaId">Media ID of the media to attach to the tweet</param>
		public bool InitUpload(string mediaType, int byteCount, out long mediaId)
		{
			// The total byte count declared here has to match the sum of all appended segments, or
			// finalizing will fail.
			var uploadInitUrl = _uploadQueryGenerator.GetChunkedUploadInitQuery(new ChunkUploadInitParameters
																			 {
																				 MediaType = mediaType,
																				 TotalBinaryLength = byteCount,
																			 });

			ITwitterQuery uploadInitQuery = _queryFactory.Create(uploadInitUrl, HttpMethod.POST, AuthenticationManager.UserCredentials);
			// A plain HttpClient is used so the raw status code and body can be checked;
			// TwitterClientHandler signs the request from the query.
			HttpClient client = new HttpClient(new TwitterClientHandler { TwitterQuery = uploadInitQuery }) {Timeout = uploadInitQuery.Timeout};
			var response = client.SendAsync(new HttpRequestMessage(System.Net.Http.HttpMethod.Post, uploadInitQuery.QueryURL)).Result;

			// Success is taken to mean 202 Accepted only; any other code, including 200, counts as
			// failure and gives mediaId -1.
			if (response != null && response.StatusCode == HttpStatusCode.Accepted)
			{
				// The initial upload response contains the Media ID that we pass back to Twitter
				// when appending the data.
				var initResponse = JsonConvert.DeserializeObject<InitUploadResponse>(response.Content.ReadAsStringAsync().Result);
				mediaId = initResponse.MediaId;
				return true;
			}

			// -1 marks no media; callers must check the return value before using it.
			mediaId = -1;
			return false;
		}

	    /// <summary>
	    /// Section 2 of 3 required to upload media
	    /// </summary>
	    /// <remarks>This response includes no content
	    /// HttpStatusCode.NoContent denotes successful response</remarks>
		/// <param name="mediaType">Media type, match this to the InitUpload() call</param>
	    /// <param name="mediaId">Media ID from InitUpload() response</param>
		/// <param name="bytes">Data to transfer</param>
		/// <param name="segmentIndex">This number must be sequential</param>
	    public bool AppendBytesToUpload(string mediaType, long mediaId,  byte[] bytes, int segmentIndex)
	    {
			// It seems that any content type not specifically enumerated in Tweetinvi results in octet-stream content type
			// media type gif = OK
			// media type png = Error
		    var uploadAppendParams = new ChunkUploadAppendParameters(bytes, mediaType, TimeSpan.FromSeconds(5))
		                           {
			                           CustomRequestParameters = new CustomRequestParameters(), 
									   SegmentIndex = segmentIndex,
									   MediaId = mediaId
		                           };
		    // The append URL carries the media ID and segment index as query parameters, while the
		    // bytes go in the multipart body.
		    var appendUrl = _uploadQueryGenerator.GetChunkedUploadAppendQuery(uploadAppendParams);

		    ITwitterQuery mediaAppendQuery = _queryFactory.Create(appendUrl, HttpMethod.POST, AuthenticationManager.UserCredentials);
		    MultipartFormDataContent request = new MultipartFormDataContent();
		    var data = new ByteArrayContent(bytes);
		    // The part is always sent as octet-stream whatever mediaType is, matching the
		    // content-type behaviour noted above.
		    data.Headers.Add("Content-Type", "application/octet-stream");
		    // The form field must be named "media"; "0" is only a placeholder file name for the
		    // part.
		    request.Add(data, "media", "0");
		    
			var result = _clientHelper.GetHttpResponse(mediaAppendQuery, request).Result;
			// Append returns no body, so 204 NoContent is the only success signal.
			return result != null && result.StatusCode == HttpStatusCode.NoContent;
	    }

	    /// <summary>
		/// Section 3 of 3 required to upload media
		/// If the appended media is a video, the response from this endpoint may return the processing_info object specifying the current state of the asynchronous processing.
		/// </summary>
		/// <param name="mediaId">Media ID from InitUpload() response</param>
	    public bool FinalizeUpload(long mediaId)
		{
			var uploadFinalizeUrl = _uploadQueryGenerator.GetChunkedUploadFinalizeQuery(mediaId);
			ITwitterQuery query = _queryFactory.Create(uploadFinalizeUrl, HttpMethod.POST, AuthenticationManager.UserCredentials);
		    HttpClient client = new HttpClient(new TwitterClientHandler { TwitterQuery = query }) {Timeout = query.Timeout};
		    var response = client.SendAsync(new HttpRequestMessage(System.Net.Http.HttpMethod.Post, query.QueryURL)).Result;
		    // Only 201 Created counts as success; any other code, including 200, is treated as
		    // failure here.
		    return response != null && response.StatusCode == HttpStatusCode.Created;
		}

		/// <summary>
		/// After completing section 3 of media upload, call this function to create a tweet with the uploaded media
		/// </summary>
		/// <param name="tweet">The tweet that is published to the user's timeline.</param>
		/// <returns> Returns True if the request was successful.</returns>
		public bool PublishTweet(string tweetText, long mediaId, out ITweet tweet)
		{
			// The tweet is tied to the upload only through this media ID, so finalizing must have
			// succeeded before publishing.
			PublishTweetParameters param = new PublishTweetParameters(tweetText,
			                                                          new PublishTweetOptionalParameters
			                                                          {
				                                                          MediaIds = new List<long> {mediaId}
			                                                          });
			var postUrl = _tweetQueryGenerator.GetPublishTweetQuery(param);
			var postTweetQuery = _queryFactory.Create(postUrl, HttpMethod.POST, AuthenticationManager.UserCredentials);
			HttpClient postTweetClient = new HttpClient(new TwitterClientHandler {TwitterQuery = postTweetQuery}) {Timeout = postTweetQuery.Timeout};
			var postTweetResponse = postTweetClient.SendAsync(new HttpRequestMessage(System.Net.Http.HttpMethod.Post, postTweetQuery.QueryURL)).Result;
			if (postTweetResponse != null && postTweetResponse.StatusCode == HttpStatusCode.OK)
			{
				var responseContent = postTweetResponse.Content.ReadAsStringAsync().Result;
				// The response body is a full tweet object, turned into an ITweet for the caller.
				var tweetDTO = _jsonConverter.DeserializeObject<ITweetDTO>(responseContent);
				tweet = Tweet.GenerateTweetFromDTO(tweetDTO);
				return true;
			}
			else
			{
				tweet = null;
				return false;
			}
		}

		// Response of the upload initialization request
		private struct InitUploadResponse
		{
			/// <summary>
			/// JSON names follow the upload endpoint's snake_case reply; only MediaId is read
			/// elsewhere.
			/// </summary>
			[JsonProperty("media_id")]
			public long MediaId { get; set; }

			[JsonProperty("media_id_string")]
			public string MediaIdString { get; set; }

			[JsonProperty("expires_after_secs")]
			public long ExpiresAfterSeconds { get; set; }
		}
	}
}
