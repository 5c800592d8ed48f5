/*
 * Describes one local file for upload, with its digest, checksum, remote path and action strings,
 * and lets callers subscribe handlers that receive the file and an IFTP connection after upload.
 */
using System;
using System.IO;

namespace Autoupload
{
  internal class UploadFile
  {
    public FileInfo File { get; set; }
    public string Digest { get; set; }
    public string FileCksum { get; set; }
    public string RemoteFile { get; set; }
    public string UploadAction { get; set; }

    public event Action<UploadFile, IFTP> PostUploadAction;

    public void RunPostUploadActions(IFTP oftp)
    {
      if(PostUploadAction != null)
      {
        PostUploadAction(this, oftp);
      }
    }

    public override string ToString()
    {
      // Concat prints the event's delegate type name, or nothing when no handler is subscribed.
      return string.Concat("UploadFile(File: ", this.File, ", Digest: ", this.Digest, ",FileCksum: ", this.FileCksum, ",RemoteFile: ", this.RemoteFile, ",UploadAction: ", this.UploadAction, ",PostUploadAction: ", PostUploadAction,")");
    }
  }
}
