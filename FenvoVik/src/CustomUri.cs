/*
 * Splits a request's host and URL headers into host, port, path, directory and file name, and
 * keeps the request body with them. The constructor joins the two headers. GrabHost separates host
 * and port from the path, and DissectUriString then splits that path into the dir and file fields.
 */
using System;
using System.Collections.Generic;

namespace FenvoVik
{
    public class CustomUri
    {
        private string absolutePath;
        private string absoluteUri;
        private string host;
        private string port;
        private string requestContent;
        private string dir;
        private string file;

        public CustomUri(Request request)
        {
            // The port defaults to "80" only after parsing, because GrabHost sets port only when
            // the host carries a colon.
            DissectUriString((string)request.Headers["host"] + (string)request.Headers["url"]);
            requestContent = request.Data;
            if (port == null)
                port = "80";
        }

        private string GrabHost(string uriString)
        {
            int val;
            val = uriString.IndexOf("http://", 0);
            absoluteUri = uriString;
            if (val >= 0)
                uriString = uriString.Substring(val + 7, uriString.Length - (val + 7));

            // Without a Host header the URL starts with "/" (empty host); a host with no path gets "/".
            if (uriString.IndexOf("/") < 0)
                uriString += "/";
            if ((val = uriString.IndexOf("/")) >= 0)
            {
                host = uriString.Substring(0, val);
                absolutePath = uriString.Substring(val);
                if ((val = host.IndexOf(":")) > 0)
                {
                    port = host.Substring(val + 1);
                    host = host.Substring(0, val);
                }
            }

            return absolutePath;
        }

        private void DissectUriString(string uriString)
        {
            uriString = GrabHost(uriString);
            if (uriString.Length > 0)
            {
                // Only a dot in the last segment of the path marks a file: "/v1.2/docs/a.html" gives "a.html".
                int dot = uriString.IndexOf(".", uriString.Split('?')[0].LastIndexOf("/") + 1);
                // With no dot in the last segment the path names a directory, so a slash is
                // appended: "/docs" becomes "/docs/".
                if (dot < 1 && !uriString.EndsWith("/"))
                {
                    uriString += "/";
                }
                else if (dot > 0)
                {
                    // Text after the file name is dropped before the name is taken, cutting at a
                    // slash if one follows and otherwise at "?".
                    if (uriString.IndexOf("/", dot) > 0)
                    {
                        uriString = uriString.Substring(0, uriString.IndexOf("/", dot));
                    }
                    else if (uriString.IndexOf("?", dot) > 0)
                    {
                        uriString = uriString.Substring(0, uriString.IndexOf("?", dot));
                    }
                    // For "/v1.2/docs/a.html?x=1", the cut gives "/v1.2/docs/a.html", file is
                    // "a.html", and removing it leaves "/v1.2/docs/".
                    file = uriString.Substring(uriString.LastIndexOf("/") + 1);
                    uriString = uriString.Remove(uriString.LastIndexOf("/") + 1, file.Length);
                }
                try
                {
                    if (!uriString.Equals("") && uriString.IndexOf("/") != -1 && uriString.Length > 1)
                    {
                        // The path starts with "/", so this takes the text between the first and
                        // last slash: "/v1.2/docs/" gives "v1.2/docs".
                        dir = uriString.Substring(uriString.IndexOf("/") + 1, uriString.LastIndexOf("/") - 1);
                    }
                    else
                    {
                        dir = "";
                    }
                }
                catch (Exception e)
                {
                    // A failed substring is only printed, and dir stays null.
                    Console.WriteLine(e.ToString());
                }
            }
        }

        public string AbsolutePath
        {
            get { return absolutePath; }
        }

        public string AbsoluteUri
        {
            get { return absoluteUri; }
        }

        public string Host
        {
            get { return host; }
        }

        public string Port
        {
            get { return port; }
        }

        public string RequestContent
        {
            get { return requestContent; }
            set { requestContent = value; }
        }

        public string Dir
        {
            get { return dir; }
        }

        public string File
        {
            get { return file; }
        }
    }
}
