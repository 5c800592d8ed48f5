/*
 * Reads the nine rwx characters of a Unix mode string and exposes each permission as a flag, plus
 * a three-digit octal string built from them.
 */
using Tamir.SharpSsh;
using Tamir.SharpSsh.jsch;

namespace Autoupload
{
  internal class UnixFilePermissions
  {

    public bool OwnerRead { get { return m_strPermissions[0] == 'r'; } }
    public bool OwnerWrite { get { return m_strPermissions[1] == 'w'; } }
    public bool OwnerExecute { get { return m_strPermissions[2] == 'x'; } }
    public bool GroupRead { get { return m_strPermissions[3] == 'r'; } }
    public bool GroupWrite { get { return m_strPermissions[4] == 'w'; } }
    public bool GroupExecute { get { return m_strPermissions[5] == 'x'; } }
    public bool WorldRead { get { return m_strPermissions[6] == 'r'; } }
    public bool WorldWrite { get { return m_strPermissions[7] == 'w'; } }
    public bool WorldExecute { get { return m_strPermissions[8] == 'x'; } }
    /// <summary>
    /// Each digit sums 4 for read, 2 for write and 1 for execute; for example, "-rwxr-x---" gives
    /// 7, 5 and 0, so the result is "750".
    /// </summary>
    public string OrdString { get { var t = (OwnerRead ? 4 : 0) | (OwnerWrite ? 2 : 0) | (OwnerExecute ? 1 : 0); return t.ToString() + ((GroupRead ? 4 : 0) | (GroupWrite ? 2 : 0) | (GroupExecute ? 1 : 0)).ToString() + ((WorldRead ? 4 : 0) | (WorldWrite ? 2 : 0) | (WorldExecute ? 1 : 0)).ToString(); } }

    private string m_strPermissions;

    public UnixFilePermissions(string strPermissions)
    {
      // Skips the leading file-type character, so the input needs at least ten characters or
      // Substring throws ArgumentOutOfRangeException.
      m_strPermissions = strPermissions.Substring(1,9);
    }

  }
}
