using CommonServiceLocator;
using Microsoft.Extensions.Configuration;
using Microsoft.SharePoint.Client;
using System;
using System.Security;
using System.Text;
using System.Web;

namespace SharepointDownloadCustom
{
    /// <summary>
    /// This is the handler service which is used to access the document
    /// and file contents from the document store which is SharePoint library.
    /// The method uses the credentials along with the Site Url
    /// from the Application Configuration to access
    /// the SharePoint Library and get the documents in the library
    /// </summary>
    public class SharepointCustomDownload : IHttpHandler
    {
        private int m_RequestTimeout = 10000;

        public IConfigurationRoot configuration = ServiceLocator.Current.GetInstance<IConfigurationRoot>();

        /// <summary>
        /// Overriding the Isreusable parameter and passing it as false.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        /// <summary>
        ///  This method is a custom method which is used to connect to the SharePoint
        ///  using the Username, Password and Site URL from the application configuration.
        ///  The file path is passed as a Query String Parameter.
        ///  It also retrieves the file content from the SharePoint library
        ///  and downloads the file on the browser.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            string filePath = string.Empty;
            string username = string.Empty;
            string password = string.Empty;
            string siteUrl = string.Empty;

            Uri fullUri = null;

            try
            {
                // Turning off caching keeps the file content out of browser and proxy caches.
                context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                context.Response.Cache.SetAllowResponseInBrowserHistory(false);
                filePath = context.Request.QueryString["path"];
            }
            catch (Exception ex)
            {
                context.Response.Clear();
                context.Response.Write("You don't have permission to access this resource.");
                return;
            }

            try
            {

                string sectionName = "SharepointDownload";

                // A missing key makes the indexer return null, so ToString throws and the catch
                // reports code 8888.
                username = configuration[string.Format("{0}:{1}", sectionName, "UserName")].ToString();
                password = configuration[string.Format("{0}:{1}", sectionName, "Password")].ToString();
                siteUrl = configuration[string.Format("{0}:{1}", sectionName, "SiteURL")].ToString();
            }
            catch (Exception)
            {
                context.Response.Clear();
                context.Response.Write("Response Code:8888");
                context.Response.Write("Something went wrong, please contact the GALTAVIO");
                return;
            }
            try
            {
                using (var loginContext = new ClientContext(siteUrl))
                {
                    // The timeout is in milliseconds, so 10000 allows 10 seconds per request.
                    loginContext.RequestTimeout = m_RequestTimeout;
                    var securePassword = new SecureString();
                    char[] arrPassword = password.ToCharArray();
                    // SharePointOnlineCredentials takes a SecureString, so the password is copied
                    // into one character by character.
                    for (int i = 0; i < arrPassword.Length; i++)
                    {
                        securePassword.AppendChar(arrPassword[i]);
                    }

                    loginContext.Credentials = new SharePointOnlineCredentials(username, securePassword);
                    Uri currentWebsiteUri = new Uri(siteUrl);

                    fullUri = new Uri(currentWebsiteUri, filePath);
                    // The resolved URL must stay under the site URL, so a path such as "../other"
                    // or an absolute URL to another host is rejected before any SharePoint
                    // request.
                    if (!currentWebsiteUri.IsBaseOf(fullUri))
                    {
                        throw new UnauthorizedAccessException("The path lies outside the site.");
                    }

                    var file = loginContext.Web.GetFileByServerRelativeUrl(fullUri.AbsolutePath);
                    // OpenBinaryStream and Load are only queued here. ExecuteQuery sends both in
                    // one round trip, and str.Value, file.Name and file.Length can be read only
                    // after it.
                    ClientResult<System.IO.Stream> str = file.OpenBinaryStream();
                    loginContext.Load(file);
                    loginContext.ExecuteQuery();

                    // If no stream comes back, nothing is written and the response stays empty.
                    if (str.Value != null)
                    {
                        context.Response.Clear();
                        context.Response.BufferOutput = true;
                        context.Response.AddHeader("content-disposition", "attachment; filename=\"" + file.Name + "\"");
                        context.Response.AddHeader("Content-Length", file.Length.ToString());
                        context.Response.ContentType = "application/octet-stream";
                        str.Value.CopyTo(context.Response.OutputStream);
                        context.Response.Flush();
                        context.Response.Close();
                        context.Response.End();

                    }
                }
            }
            catch (Exception exc)
            {

                context.Response.Clear();

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Requested file could not be downloaded.");
                sb.AppendLine("<br /><br />Required Information:");
                // fullUri is still null when the failure happens before it is built, so these
                // fields are left empty. Values are HTML-encoded because they come from the query
                // string.
                sb.AppendLine(string.Format("<br /><br />{0}: {1}", "Absolute URL", HttpUtility.HtmlEncode(fullUri != null ? fullUri.AbsolutePath : string.Empty)));
                sb.AppendLine(string.Format("<br /><br />{0}: {1}", "Original URL", HttpUtility.HtmlEncode(fullUri != null ? fullUri.OriginalString : string.Empty)));
                // Exception details are written only when debugging is enabled.
                if (context.IsDebuggingEnabled)
                {
                    sb.AppendLine(string.Format("<br /><br />{0}: {1}", "Inner Message", HttpUtility.HtmlEncode(exc.InnerException != null ? exc.InnerException.ToString() : string.Empty)));
                    sb.AppendLine(string.Format("<br /><br />{0}: {1}", "Message", HttpUtility.HtmlEncode(exc.Message ?? string.Empty)));
                    sb.AppendLine(string.Format("<br /><br />{0}: {1}", "Stake Trac", HttpUtility.HtmlEncode(exc.StackTrace ?? string.Empty)));
                    sb.AppendLine(string.Format("<br /><br />{0}: {1}", "Exception", HttpUtility.HtmlEncode(exc.ToString())));
                }

                context.Response.Write(sb.ToString());
            }
        }
    }
}
