/*
 * Serves web content stored inside a container as a final-handler EmbedIO module. The constructor
 * opens the container once through IContainerService, and the finalizer closes it, so the
 * container stays open for as long as the module object lives. Each request path is decoded and
 * normalized by sanitizePath, and an empty path or one matching a looked-up string is replaced by
 * an index file name. The file is then checked and streamed in 16 KB blocks. Unknown extensions
 * are served as text/html, and the output stream is closed on every branch.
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
	public class LocalWebVaultModule : WebModuleBase
	{
		/// <summary>
		/// Assigned once in the constructor, used by every request, and closed by the finalizer.
		/// </summary>
		private IContainerService cvReader;

		/// <inheritdoc />
		public LocalWebVaultModule(IContainerService containerService, string basePath = "/", string containerPath = null) : base(basePath)
		{
			ContainerPath = containerPath;
			BasePath = basePath;
			if (cvReader == null)
			{
				cvReader = containerService;
			}

			// Opens the container before any request can reach OnRequestAsync; if Open throws,
			// construction fails and the finalizer still runs on the partial object, where the
			// reader is already set.
			cvReader.Open(ContainerPath, ResourceStrings.LookupText(33721), false);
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
		/// The keys are matched case-insensitively against the Path.GetExtension result; a
		/// duplicate key in this initializer would throw when the type is first used.
		/// </summary>
		private static readonly IDictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
		{
			{ ResourceStrings.LookupText(33911), ResourceStrings.LookupText(33906) },
			{ ResourceStrings.LookupText(33795), ResourceStrings.LookupText(33906) },
			{ ResourceStrings.LookupText(33822), ResourceStrings.LookupText(33813) },
			{ ResourceStrings.LookupText(33829), ResourceStrings.LookupText(33824) },
			{ ResourceStrings.LookupText(33846), ResourceStrings.LookupText(33997) },
			{ ResourceStrings.LookupText(34004), ResourceStrings.LookupText(34003) },
			{ ResourceStrings.LookupText(34047), ResourceStrings.LookupText(34042) },
			{ ResourceStrings.LookupText(33951), ResourceStrings.LookupText(33946) },
			{ ResourceStrings.LookupText(33965), ResourceStrings.LookupText(33997) },
			{ ResourceStrings.LookupText(33960), ResourceStrings.LookupText(34042) },
			{ ResourceStrings.LookupText(33959), ResourceStrings.LookupText(33997) },
			{ ResourceStrings.LookupText(34124), ResourceStrings.LookupText(33997) },
			{ ResourceStrings.LookupText(34116), ResourceStrings.LookupText(34115) },
			{ ResourceStrings.LookupText(34154), ResourceStrings.LookupText(33997) },
			{ ResourceStrings.LookupText(34145), ResourceStrings.LookupText(33997) },
			{ ResourceStrings.LookupText(34172), ResourceStrings.LookupText(34171) },
			{ ResourceStrings.LookupText(34063), ResourceStrings.LookupText(34058) },
			{ ResourceStrings.LookupText(34076), ResourceStrings.LookupText(34075) },
			{ ResourceStrings.LookupText(34082), ResourceStrings.LookupText(34105) },
			{ ResourceStrings.LookupText(34248), ResourceStrings.LookupText(34247) },
			{ ResourceStrings.LookupText(34265), ResourceStrings.LookupText(34247) },
			{ ResourceStrings.LookupText(34263), ResourceStrings.LookupText(34258) },
			{ ResourceStrings.LookupText(34273), ResourceStrings.LookupText(33997) },
			{ ResourceStrings.LookupText(34300), ResourceStrings.LookupText(33997) },
			{ ResourceStrings.LookupText(34299), ResourceStrings.LookupText(34115) },
			{ ResourceStrings.LookupText(34294), ResourceStrings.LookupText(34185) },
			{ ResourceStrings.LookupText(34376), ResourceStrings.LookupText(34385) },
			{ ResourceStrings.LookupText(34403), ResourceStrings.LookupText(34426) },
			{ ResourceStrings.LookupText(34329), ResourceStrings.LookupText(34327) },
			{ ResourceStrings.LookupText(34344), ResourceStrings.LookupText(34327) },
			{ ResourceStrings.LookupText(34343), ResourceStrings.LookupText(34339) },
			{ ResourceStrings.LookupText(34506), ResourceStrings.LookupText(34497) },
			{ ResourceStrings.LookupText(34517), ResourceStrings.LookupText(34512) },
			{ ResourceStrings.LookupText(34532), ResourceStrings.LookupText(34531) },
			{ ResourceStrings.LookupText(34547), ResourceStrings.LookupText(34446) },
			{ ResourceStrings.LookupText(34435), ResourceStrings.LookupText(34457) },
			{ ResourceStrings.LookupText(34450), ResourceStrings.LookupText(34457) },
			{ ResourceStrings.LookupText(34473), ResourceStrings.LookupText(33997) },
			{ ResourceStrings.LookupText(34468), ResourceStrings.LookupText(33997) },
			{ ResourceStrings.LookupText(34467), ResourceStrings.LookupText(33997) },
			{ ResourceStrings.LookupText(34494), ResourceStrings.LookupText(34485) },
			{ ResourceStrings.LookupText(34625), ResourceStrings.LookupText(34652) },
			{ ResourceStrings.LookupText(34668), ResourceStrings.LookupText(34042) },
			{ ResourceStrings.LookupText(34667), ResourceStrings.LookupText(34663) },
			{ ResourceStrings.LookupText(34672), ResourceStrings.LookupText(34663) },
			{ ResourceStrings.LookupText(34572), ResourceStrings.LookupText(34571) },
			{ ResourceStrings.LookupText(34589), ResourceStrings.LookupText(34485) },
			{ ResourceStrings.LookupText(34584), ResourceStrings.LookupText(34580) },
			{ ResourceStrings.LookupText(34598), ResourceStrings.LookupText(34621) },
			{ ResourceStrings.LookupText(34752), ResourceStrings.LookupText(34783) },
			{ ResourceStrings.LookupText(34810), ResourceStrings.LookupText(34801) },
			{ ResourceStrings.LookupText(34696), ResourceStrings.LookupText(34695) },
			{ ResourceStrings.LookupText(34732), ResourceStrings.LookupText(34731) },
			{ ResourceStrings.LookupText(34741), ResourceStrings.LookupText(34247) },
			{ ResourceStrings.LookupText(34738), ResourceStrings.LookupText(47177) },
			{ ResourceStrings.LookupText(47191), ResourceStrings.LookupText(47186) },
			{ ResourceStrings.LookupText(47216), ResourceStrings.LookupText(47119) },
			{ ResourceStrings.LookupText(47129), ResourceStrings.LookupText(47119) },
			{ ResourceStrings.LookupText(47125), ResourceStrings.LookupText(47120) },
			{ ResourceStrings.LookupText(47141), ResourceStrings.LookupText(34115) },
			{ ResourceStrings.LookupText(47136), ResourceStrings.LookupText(47166) },
			{ ResourceStrings.LookupText(47307), ResourceStrings.LookupText(47302) },
			{ ResourceStrings.LookupText(47329), ResourceStrings.LookupText(34801) },
			{ ResourceStrings.LookupText(47353), ResourceStrings.LookupText(47348) },
			{ ResourceStrings.LookupText(47260), ResourceStrings.LookupText(47259) },
			{ ResourceStrings.LookupText(47275), ResourceStrings.LookupText(34457) },
		};

		/// <inheritdoc />
		protected override Task OnRequestAsync(IHttpContext context)
		{
			// The 16384-byte buffer size is also the threshold for chunked transfer below.
			var buffer = new byte[16384];
			var path = context.Request.Url.AbsolutePath;
			// Drops the leading slash and decodes escapes, e.g. /docs/a%20b.html becomes docs/a
			// b.html, which sanitizePath then turns into /docs/a b.html.
			path = Uri.UnescapeDataString(path.Substring(1));
			path = sanitizePath(path);

			// An empty path, or one equal to the looked-up string, is replaced by an index file
			// name before the existence check.
			if (string.IsNullOrEmpty(path) || path == ResourceStrings.LookupText(33737))
			{
				// The loop assigns the first entry and breaks at once, so only the first name in
				// _indexFiles is ever used; reordering the array changes which file is served.
				foreach (var indexFile in _indexFiles)
				{
					path = indexFile;
					break;
				}
			}

			if (!cvReader.FileExists(path))
			{
				// No body is written; the output stream is still closed after the if/else.
				context.Response.StatusCode = 404; //not found
			}
			else
			{
				try
				{
					// The using declaration disposes the stream on any exit from the try block,
					// including an exception during the copy.
					using var fileStream = cvReader.OpenFile(path, "r", "");
					var extension = Path.GetExtension(path);
					// Unlike LocalVideoVaultModule, unknown or missing extensions default to
					// text/html, so a file with no extension is served as a page.
					var mime = MimeTypes.TryGetValue(extension, out var referenceMime) ? referenceMime : "text/html";
					context.Response.StatusCode = 200; // OK
					context.Response.ContentType = mime;
					// Files above one buffer length are sent chunked, e.g. 16385 bytes are, while
					// exactly 16384 bytes are not.
					context.Response.SendChunked = fileStream.Length > 16384;
					context.Response.ContentLength64 = fileStream.Length;
					int bytesRead;
					// Copies until Read returns 0, so partial reads are written as they come and
					// the whole file is sent.
					while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
					{
						context.Response.OutputStream.Write(buffer, 0, bytesRead);
					}
					fileStream.Close();
					context.Response.OutputStream.Flush();
				}
				catch (Exception e)
				{
					// Any failure while opening or copying becomes a 500, with the exception
					// message as the status text.
					context.Response.StatusCode = 500;
					context.Response.StatusDescription = e.Message;
				}
			}
			// Ends the response on every path; the returned task is already complete because the
			// work above is synchronous.
			context.Response.OutputStream.Close();
			return Task.FromResult(true);
		}


		/// <summary>
		/// The names are kept in order, and only the first one is used by the empty-path fallback.
		/// </summary>
		private readonly string[] _indexFiles =
			{
			"Basic_Cognitive_Module_Test.html",
			"test.html",
			"index.html",
			"index.htm"
		};

		/// <summary>
		/// The container is closed only when the garbage collector finalizes this module, so it
		/// remains open while the module object is reachable.
		/// </summary>
		~LocalWebVaultModule()
		{
			if (cvReader != null)
			{
				cvReader.Close(false);
			}
		}

		/// <summary>
		/// Normalizes a request path to rooted form. A drive-style prefix is removed only when the
		/// string is longer than two characters, and then a missing leading slash is added. For
		/// example, C:/x.html becomes /x.html and x.html becomes /x.html, while C: alone becomes
		/// /C:.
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
