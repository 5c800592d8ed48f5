/*
 * Declares the handler delegate and read-only event data for receive notifications: a message, a
 * progress value defaulting to 0, and a download flag.
 */
using System;

namespace Autoupload
{
  public delegate void ReceiveEventHandler(object sender, ReceiveEventArgs e);

  public class ReceiveEventArgs : EventArgs
  {
    public ReceiveEventArgs(string message, int progress = 0, bool isdownload = false) { Message = message; Progress = progress; IsDownload = isdownload; }

    public string Message { get; private set; }
    public int Progress { get; private set; }
    public bool IsDownload { get; private set; }
  }
}
