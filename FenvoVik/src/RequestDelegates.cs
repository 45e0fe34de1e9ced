/*
 * Handler signatures for a request being received and being completed.
 */
using System;

namespace FenvoVik
{
    public delegate void ReceiveRequestDelegate(Object sender, ListenerEventArgs e);
    public delegate void CompleteRequestDelegate(Object sender, ExtractorEventArgs e);
}
