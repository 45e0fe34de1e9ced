using System;
using System.Collections;
using System.Collections.Specialized;
using System.Net.Sockets;

namespace FenvoVik
{
    /// <summary>
    /// A request as read from the connection: headers ("host", "url", ...) and body.
    /// </summary>
    public class Request
    {
        public Hashtable Headers = new Hashtable();
        public string Data = "";
    }

    public class ListenerEventArgs : EventArgs
    {
        public Socket Client;
    }

    public class ExtractorEventArgs : EventArgs
    {
        public Socket Client;
        public Request Request;
    }

    public class OnBaliseFoundEventArgs : EventArgs
    {
        public string BaliseId;
        public string BaliseText;
    }

    public class HttpRequest
    {
        public CustomUri RequestUri;
    }

    public class OnPostRequestEventArgs : EventArgs
    {
        public NameValueCollection RequestParams = new NameValueCollection();
        public HttpRequest HttpWebRequest = new HttpRequest();
    }

    public class CustomDynamicPagesProcessor
    {
        public delegate void OnBaliseFoundEventHandler(object sender, OnBaliseFoundEventArgs e);
        public delegate void OnPostRequestEventHandler(object sender, OnPostRequestEventArgs e);
        public event OnBaliseFoundEventHandler OnBaliseFound;
        public event OnPostRequestEventHandler OnPostRequest;
    }

    public class WebServer
    {
        public static CustomDynamicPagesProcessor CDPP = new CustomDynamicPagesProcessor();

        public void Activate()
        {
            throw new NotImplementedException();
        }
    }
}
