/*
 * Serves the playlist text held in AppConstants at /file.m3u8, but only while both the client id
 * and the secret are set.
 */
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using ObroZa.Shared.Dtos;
using System;
using System.Threading.Tasks;

namespace ObroZa.Client.Maui.LocalWeb
{
	public class StreamController : WebApiController
	{
		[Route(HttpVerbs.Get, "/file.m3u8")]
		public async Task GetM3u8()
		{
			//User or Security Violation
			if (AppConstants.M3u8ClientId == null 
				|| AppConstants.M3u8ClientSecret == null)
			{
				HttpContext.Response.StatusCode = 404; // not found
			}
			else
			{
				try
				{
					using var responseText = HttpContext.OpenResponseText();
					HttpContext.Response.ContentType = MimeType.PlainText;
					// The secret is cleared after this write, so later requests take the 404
					// branch unless the secret is set again.
					await responseText.WriteAsync(AppConstants.M3u8File);
					// To avoid bad usage clear the secret
					AppConstants.M3u8ClientSecret = null;
				}
				catch (Exception e)
				{
					// Write failures are also reported as 404, not as a server error.
					HttpContext.Response.StatusCode = 404; // not found
				}


			}
		}
	}

}
