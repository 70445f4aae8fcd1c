/*
 * Sends JSON POST and plain GET requests through one shared HttpClient, which the static
 * constructor builds once with cookie handling off and a five-second timeout. The POST method
 * reports its outcome in a PostResult rather than throwing, while GET throws on a failure status
 * or transport error.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace bradelio.Utils;

public class HttpUtil
{
	public class PostResult
	{
		public bool Ok;
		public string Body;
		public int StatusCode;
	}

	/// <summary>
	/// Shared by both methods, so its timeout and cookie setting apply to every request.
	/// </summary>
	private static readonly HttpClient client;

	public static async Task<PostResult> PostAsyncJson(string url, string json, Dictionary<string, string> header = null)
	{
		try
		{
			HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, url);
			if (header != null)
			{
				foreach (KeyValuePair<string, string> item in header)
				{
					// The returned bool is ignored, so a header that cannot be added is silently
					// left out.
					httpRequestMessage.Headers.TryAddWithoutValidation(item.Key, item.Value);
				}
			}
			httpRequestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");
			using HttpResponseMessage response = await client.SendAsync(httpRequestMessage);
			string text = await response.Content.ReadAsStringAsync();
			// Ok stays false, and Body holds status text such as "HTTP 404 Not Found" instead of
			// the response text.
			if (!response.IsSuccessStatusCode)
			{
				return new PostResult
				{
					StatusCode = (int)response.StatusCode,
					Body = "HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase
				};
			}
			return new PostResult
			{
				Ok = true,
				StatusCode = (int)response.StatusCode,
				Body = text
			};
		}
		catch (Exception ex)
		{
			// Any failure, timeouts included, yields Ok false, StatusCode 0 and the exception text
			// as Body.
			return new PostResult
			{
				Body = ex.ToString()
			};
		}
	}

	public static async Task<string> GetAsync(string url, Dictionary<string, string> header = null)
	{
		HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, url);
		if (header != null)
		{
			foreach (KeyValuePair<string, string> item in header)
			{
				httpRequestMessage.Headers.TryAddWithoutValidation(item.Key, item.Value);
			}
		}
		using HttpResponseMessage response = await client.SendAsync(httpRequestMessage);
		// Throws on a non-2xx status, unlike PostAsyncJson.
		response.EnsureSuccessStatusCode();
		return await response.Content.ReadAsStringAsync();
	}

	static HttpUtil()
	{
		// With UseCookies false, no cookies are kept between calls, and a Cookie entry in the
		// header dictionary is sent as given.
		client = new HttpClient(new HttpClientHandler
		{
			UseCookies = false
		})
		{
			Timeout = TimeSpan.FromSeconds(5.0)
		};
	}
}
