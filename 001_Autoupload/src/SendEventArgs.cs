/*
 * Declares the handler delegate and read-only event data for send notifications: a message, a
 * progress value defaulting to 0, and an upload flag.
 */
using System;

namespace Autoupload
{
  public delegate void SendEventHandler(object sender, SendEventArgs e);

  public class SendEventArgs : EventArgs
  {
    public SendEventArgs(string message, int progress = 0, bool isupload = false) { Message = message; Progress = progress; IsUpload = isupload; }

    public string Message { get; private set; }
    public int Progress { get; private set; }
    public bool IsUpload { get; private set; }
  }
}
