/*
 * Small network and URL helpers: one returns the first address the local host name resolves to,
 * the other joins URL segments with single slashes.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace ObroZa.Client.Maui.Utils;

public static class UriHelper
{
    public static string GetIpAddress()
    {
        string ip;

        try
        {
            // get local machine name
            var localName = Dns.GetHostName();

            // get IPs from name
            var localIPs = Dns.GetHostAddresses(localName);
            ip = string.Empty;

            // return first address
            if (localIPs != null)
            {
                // Takes the first address in resolver order, which may be IPv6. An empty array
                // throws inside the try, so the loopback fallback applies.
                ip = localIPs[0].ToString();
            }
        }
        catch
        {
            // Any lookup failure falls back to the IPv4 loopback address.
            ip = "127.0.0.1";
        }


        return ip;
    }

    /// <summary>
    /// Combines parts of a URl to make a valid URL
    /// </summary>
    public static string CombineUri(params string[] uriParts)
    {
        string uri = string.Empty;
        if (uriParts != null && uriParts.Count() > 0)
        {
            char[] trims = new char[] { '\\', '/' };
            uri = (uriParts[0] ?? string.Empty).TrimEnd(trims);
            for (int i = 1; i < uriParts.Count(); i++)
            {
                uri = string.Format("{0}/{1}", uri.TrimEnd(trims), (uriParts[i] ?? string.Empty).TrimStart(trims));
            }
        }
        return uri;
    }
}
