/*
 * Serves files stored inside a container as an EmbedIO module that ends every request it receives.
 * The constructor opens the container through IContainerService once, and each request then reuses
 * that open reader. A request path is stripped of its leading slash, percent-decoded and
 * normalized to a rooted form by sanitizePath. The path is then checked with FileExists and either
 * answered with 404 or streamed in 16 KB blocks, with a content type looked up by file extension.
 * Failures while streaming become a 500, and the output stream is closed on every branch before
 * the completed task is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using App.Shared;
using EmbedIO;
using ObroZa.Client.Core.Services.Contracts;

namespace ObroZa.Client.Maui.LocalWeb
{
	public class LocalVideoVaultModule : WebModuleBase
	{
		/// <summary>
		/// Shared by every request: opened once in the constructor, then used for the existence
		/// checks and file reads in OnRequestAsync.
		/// </summary>
		private IContainerService cvReader;


		/// <inheritdoc />
		public LocalVideoVaultModule(IContainerService containerService, string basePath = "/", string containerPath = null) : base(basePath)
		{
			this.cvReader = containerService;
			ContainerPath = containerPath;
			// Opening here, before the module can receive requests, lets OnRequestAsync assume an
			// open container; an exception from Open propagates and the module is not constructed.
			cvReader.Open(ContainerPath, ResourceStrings.LookupText(35991), false);
			BasePath = basePath;
		}

		public string ContainerPath { get; }

		public string BasePath { get; }

		/// <inheritdoc />
		public override bool IsFinalHandler => true;

		private const char Replacement = ':';

		private static readonly bool IsLinux
			= false
			;

		private static readonly bool IsMac
			= false
			;

		/// <summary>
		/// The keys are compared case-insensitively against the Path.GetExtension result, so an
		/// extension in upper or lower case finds the same entry; a duplicate key in this
		/// initializer would throw when the type is first used.
		/// </summary>
		private static readonly IDictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
		{
			{ ResourceStrings.LookupText(36455), ResourceStrings.LookupText(36450) },
			{ ResourceStrings.LookupText(36467), ResourceStrings.LookupText(36450) },
			{ ResourceStrings.LookupText(36366), ResourceStrings.LookupText(36357) },
			{ ResourceStrings.LookupText(36415), ResourceStrings.LookupText(36410) },
			{ ResourceStrings.LookupText(36600), ResourceStrings.LookupText(36593) },
			{ ResourceStrings.LookupText(36506), ResourceStrings.LookupText(36499) },
			{ ResourceStrings.LookupText(36623), ResourceStrings.LookupText(36618) },
			{ ResourceStrings.LookupText(36815), ResourceStrings.LookupText(36806) },
			{ ResourceStrings.LookupText(36821), ResourceStrings.LookupText(36593) },
			{ ResourceStrings.LookupText(36816), ResourceStrings.LookupText(36618) },
			{ ResourceStrings.LookupText(36834), ResourceStrings.LookupText(36593) },
			{ ResourceStrings.LookupText(36849), ResourceStrings.LookupText(36593) },
			{ ResourceStrings.LookupText(36748), ResourceStrings.LookupText(36747) },
			{ ResourceStrings.LookupText(36754), ResourceStrings.LookupText(36593) },
			{ ResourceStrings.LookupText(36777), ResourceStrings.LookupText(36593) },
			{ ResourceStrings.LookupText(36772), ResourceStrings.LookupText(36771) },
			{ ResourceStrings.LookupText(36791), ResourceStrings.LookupText(36786) },
			{ ResourceStrings.LookupText(32836), ResourceStrings.LookupText(32835) },
			{ ResourceStrings.LookupText(32874), ResourceStrings.LookupText(32865) },
			{ ResourceStrings.LookupText(32880), ResourceStrings.LookupText(32783) },
			{ ResourceStrings.LookupText(32769), ResourceStrings.LookupText(32783) },
			{ ResourceStrings.LookupText(32799), ResourceStrings.LookupText(32794) },
			{ ResourceStrings.LookupText(32809), ResourceStrings.LookupText(36593) },
			{ ResourceStrings.LookupText(32804), ResourceStrings.LookupText(36593) },
			{ ResourceStrings.LookupText(32803), ResourceStrings.LookupText(36747) },
			{ ResourceStrings.LookupText(32830), ResourceStrings.LookupText(32817) },
			{ ResourceStrings.LookupText(32977), ResourceStrings.LookupText(33004) },
			{ ResourceStrings.LookupText(32992), ResourceStrings.LookupText(33022) },
			{ ResourceStrings.LookupText(32925), ResourceStrings.LookupText(32923) },
			{ ResourceStrings.LookupText(32940), ResourceStrings.LookupText(32923) },
			{ ResourceStrings.LookupText(32939), ResourceStrings.LookupText(32935) },
			{ ResourceStrings.LookupText(33102), ResourceStrings.LookupText(33093) },
			{ ResourceStrings.LookupText(33113), ResourceStrings.LookupText(33108) },
			{ ResourceStrings.LookupText(33128), ResourceStrings.LookupText(33127) },
			{ ResourceStrings.LookupText(33143), ResourceStrings.LookupText(33138) },
			{ ResourceStrings.LookupText(33031), ResourceStrings.LookupText(33053) },
			{ ResourceStrings.LookupText(33046), ResourceStrings.LookupText(33053) },
			{ ResourceStrings.LookupText(33069), ResourceStrings.LookupText(36593) },
			{ ResourceStrings.LookupText(33064), ResourceStrings.LookupText(36593) },
			{ ResourceStrings.LookupText(33063), ResourceStrings.LookupText(36593) },
			{ ResourceStrings.LookupText(33058), ResourceStrings.LookupText(33081) },
			{ ResourceStrings.LookupText(33221), ResourceStrings.LookupText(33216) },
			{ ResourceStrings.LookupText(33232), ResourceStrings.LookupText(36618) },
			{ ResourceStrings.LookupText(33263), ResourceStrings.LookupText(33259) },
			{ ResourceStrings.LookupText(33268), ResourceStrings.LookupText(33259) },
			{ ResourceStrings.LookupText(33264), ResourceStrings.LookupText(33167) },
			{ ResourceStrings.LookupText(33153), ResourceStrings.LookupText(33081) },
			{ ResourceStrings.LookupText(33180), ResourceStrings.LookupText(33176) },
			{ ResourceStrings.LookupText(33194), ResourceStrings.LookupText(33185) },
			{ ResourceStrings.LookupText(33348), ResourceStrings.LookupText(33347) },
			{ ResourceStrings.LookupText(33406), ResourceStrings.LookupText(33397) },
			{ ResourceStrings.LookupText(33292), ResourceStrings.LookupText(33291) },
			{ ResourceStrings.LookupText(33296), ResourceStrings.LookupText(33327) },
			{ ResourceStrings.LookupText(33337), ResourceStrings.LookupText(32783) },
			{ ResourceStrings.LookupText(33334), ResourceStrings.LookupText(33485) },
			{ ResourceStrings.LookupText(33499), ResourceStrings.LookupText(33494) },
			{ ResourceStrings.LookupText(33524), ResourceStrings.LookupText(33523) },
			{ ResourceStrings.LookupText(33437), ResourceStrings.LookupText(33523) },
			{ ResourceStrings.LookupText(33433), ResourceStrings.LookupText(33428) },
			{ ResourceStrings.LookupText(33449), ResourceStrings.LookupText(36747) },
			{ ResourceStrings.LookupText(33444), ResourceStrings.LookupText(33442) },
			{ ResourceStrings.LookupText(33602), ResourceStrings.LookupText(33652) },
			{ ResourceStrings.LookupText(33541), ResourceStrings.LookupText(33397) },
			{ ResourceStrings.LookupText(33536), ResourceStrings.LookupText(33567) },
			{ ResourceStrings.LookupText(33575), ResourceStrings.LookupText(33570) },
			{ ResourceStrings.LookupText(33586), ResourceStrings.LookupText(33053) },
		};

		/// <inheritdoc />
		protected override Task OnRequestAsync(IHttpContext context)
		{
			// One buffer per request; its 16384-byte size is also the threshold for chunked
			// transfer below.
			var buffer = new byte[16384];
			var path = context.Request.Url.AbsolutePath;

			// Drops the leading slash and decodes escapes, e.g. /clips/my%20part.ts becomes
			// clips/my part.ts; a bare / becomes an empty string.
			path = Uri.UnescapeDataString(path.Substring(1));
			// Puts the slash back in a uniform way, so FileExists receives /clips/my part.ts, and
			// the empty string from a bare / becomes /.
			path = sanitizePath(path);

			if (!cvReader.FileExists(path))
			{
				// No body is written; the output stream is still closed after the if/else.
				context.Response.StatusCode = 404; //not found
			}
			else
			{
				try
				{
					// The using declaration disposes the stream when the try block exits,
					// including when the copy throws.
					using var fileStream = cvReader.OpenFile(path, "r", "");
					var extension = Path.GetExtension(path);
					// A path without a dot gives an empty extension from Path.GetExtension, which
					// has no entry, so it is served as application/octet-stream.
					var mime = MimeTypes.TryGetValue(extension, out var referenceMime) ? referenceMime : "application/octet-stream";
					context.Response.ContentType = mime;
					context.Response.StatusCode = 200; // OK
					// Only files larger than one buffer are sent chunked, e.g. a 16384-byte file
					// is not, while a 16385-byte file is.
					context.Response.SendChunked = fileStream.Length > 16384;
					context.Response.ContentLength64 = fileStream.Length;
					int bytesRead;
					// Copies until Read returns 0; a short read just writes fewer bytes, so a
					// container stream that returns partial blocks is still copied whole.
					while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
					{
						context.Response.OutputStream.Write(buffer, 0, bytesRead);
					}
					context.Response.OutputStream.Flush();
					fileStream.Close();
				}
				catch (Exception e)
				{
					// Any failure while opening or copying becomes a 500, and the exception
					// message is used as the status text.
					context.Response.StatusCode = 500;
					context.Response.StatusDescription = e.Message;
				}
			}
			// Ends the response on every path; returning a completed task is enough because all
			// the work above runs synchronously.
			context.Response.OutputStream.Close();
			return Task.FromResult(true);
		}


		private readonly string[] _indexFiles =
			{
			"file.m3u8",
		};

		/// <summary>
		/// Normalizes a request path to rooted form. A drive-style prefix is dropped only when the
		/// string is longer than two characters, and then a slash is added if one is missing. For
		/// example, C:/a.ts becomes /a.ts and a.ts becomes /a.ts, while C: alone keeps its prefix
		/// and becomes /C:.
		/// </summary>
		private static string sanitizePath(string inputPath)
		{
			var sanitized = inputPath;
			// remove a DOS drive prefix (e.g. C:/temp -> /temp)
			if (inputPath.Length > 2 && inputPath[1] == ':')
				sanitized = sanitized.Remove(0, 2);
			// make relative paths absolute
			if (!sanitized.StartsWith("/"))
				sanitized = "/" + sanitized;
			// adjust the case for the platform
			if (IsMac)
				sanitized = sanitized.ToUpper();
			if (IsLinux)
				sanitized = sanitized.ToLower();
			return sanitized;
		}
	}
}
