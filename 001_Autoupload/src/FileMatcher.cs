/*
 * Parses one directory-listing line in a format fixed at construction: Windows style (date, time,
 * AM/PM, then a size or <DIR>) or Unix style (a ten-character mode field first). ExtractFileName
 * returns the text after those columns, and IsDirectory looks for a directory marker in the same
 * line.
 */
using System;
using System.Text.RegularExpressions;

namespace Autoupload
{
    internal class FileMatcher
  {

    private readonly Predicate<string> m_oComparer;
    private readonly Regex m_rFileMatcher;

    public bool IsDirectory(string strFile) { return m_oComparer(strFile); }
    /// <summary>
    /// When the line does not match, Groups[1].Value is an empty string, so the caller gets ""
    /// rather than an exception.
    /// </summary>
    public string ExtractFileName(string strFile) { return m_rFileMatcher.Match(strFile).Groups[1].Value; }

    public FileMatcher(bool bUseWindowsListings)
    {
        if(bUseWindowsListings)
        {
          m_rFileMatcher = new Regex(@"^(?:\d+[/\-]?){3,3}\s+[0-9:]+\s*[AaPp][Mm]\s+(?>[\d,]+|\<[Dd][Ii][Rr]\>)\s+(.*)$", RegexOptions.Compiled);
          m_oComparer = (s) => { return !(s.IndexOf("<DIR>", StringComparison.OrdinalIgnoreCase) == -1); };
        }
        else
        {
          m_rFileMatcher = new Regex(@"^.{10,10}\s+\d+\s+(?:\w+\s+){1,2}\d+\s+(?>[0-9\-]+|\w+\s+\d{1,2}(?:\s+\d{4,4})?)(?:\s+[0-9:]+)?\s+(.*)$", RegexOptions.Compiled);
          m_oComparer = (s) => { return s.StartsWith("d", StringComparison.OrdinalIgnoreCase); };
        }
    }

  }

}
