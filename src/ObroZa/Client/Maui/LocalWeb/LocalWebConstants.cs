namespace ObroZa.Client.Maui.LocalWeb
{
	/// <summary>Addresses of the local web server that serves a vault's web content.</summary>
	public static class LocalWebConstants
	{
		public const string BaseUrl = "http://127.0.0.1:{0}";

		public const string ReaderContext = "/";
	}

	/// <summary>Addresses of the local web server that serves a vault's video.</summary>
	public static class LocalVideoConstants
	{
		public const string ReaderContext = "/LocalVaultVideos";
	}
}
