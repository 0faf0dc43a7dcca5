// Stand-in for SharePoint Online and its client library (Microsoft.SharePoint.Client).
// The site is a folder on this machine, named by a file:/// site URL; a file's
// server-relative URL, unescaped, is its path there. Sign-in is not rebuilt:
// the credentials are held and never checked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// The connection to a site: loads are queued and run by ExecuteQuery.
    /// </summary>
    public class ClientContext : IDisposable
    {
        internal readonly List<Action> Queue = new List<Action>();

        public ClientContext(string webFullUrl)
        {
            Web = new Web(this, new Uri(webFullUrl).LocalPath);
        }

        /// <summary>
        /// The timeout is held and never applied in this stub; the real client uses it as the limit
        /// for each request.
        /// </summary>
        public int RequestTimeout { get; set; }

        public ICredentials Credentials { get; set; }

        public Web Web { get; private set; }

        public void Load(File clientObject)
        {
            Queue.Add(clientObject.Fetch);
        }

        public void ExecuteQuery()
        {
            foreach (Action action in Queue)
            {
                action();
            }
            Queue.Clear();
        }

        public void Dispose()
        {
            Queue.Clear();
        }
    }

    /// <summary>
    /// A site, whose files lie under its folder.
    /// </summary>
    public class Web
    {
        private ClientContext m_Context;
        private string m_Folder;

        internal Web(ClientContext context, string folder)
        {
            m_Context = context;
            m_Folder = Path.GetFullPath(folder).TrimEnd('/') + "/";
        }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            return new File(m_Context, m_Folder, Path.GetFullPath(Uri.UnescapeDataString(serverRelativeUrl)));
        }
    }

    /// <summary>
    /// A file of the site; its members are filled by ExecuteQuery.
    /// </summary>
    public class File
    {
        private ClientContext m_Context;
        private string m_Folder;
        private string m_Path;

        internal File(ClientContext context, string folder, string path)
        {
            m_Context = context;
            m_Folder = folder;
            m_Path = path;
        }

        public string Name { get; private set; }

        public long Length { get; private set; }

        public ClientResult<Stream> OpenBinaryStream()
        {
            ClientResult<Stream> result = new ClientResult<Stream>();
            m_Context.Queue.Add(delegate { result.Value = new MemoryStream(System.IO.File.ReadAllBytes(SitePath())); });
            return result;
        }

        internal void Fetch()
        {
            // A missing file throws FileNotFoundException from ExecuteQuery in this stub, where
            // SharePoint reports a ServerException.
            Length = new FileInfo(SitePath()).Length;
            Name = Path.GetFileName(m_Path);
        }

        private string SitePath()
        {
            if (!m_Path.StartsWith(m_Folder, StringComparison.Ordinal))
            {
                throw new UnauthorizedAccessException("Access denied: " + m_Path + " lies outside the site.");
            }
            return m_Path;
        }
    }

    /// <summary>
    /// A value that ExecuteQuery fills.
    /// </summary>
    public class ClientResult<T>
    {
        public T Value { get; internal set; }
    }

    /// <summary>
    /// The user name and password for SharePoint Online.
    /// </summary>
    public class SharePointOnlineCredentials : NetworkCredential
    {
        public SharePointOnlineCredentials(string username, SecureString password)
            : base(username, password)
        {
        }
    }
}
