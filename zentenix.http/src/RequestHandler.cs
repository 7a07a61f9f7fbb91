/*
 * Prepares and answers one HttpListener request for a derived handler. Initialize must run first,
 * as it stores the context that every other member reads, parses the request data and detects a
 * Kerberos Negotiate header. HandleRequest then normalises the requested path, picks a MIME and
 * transfer type from its extension, sets Cache-Control from that choice and flags AJAX requests.
 * SetCookie writes sanitised Set-Cookie headers, trimmed to a byte budget and shaped by the shared
 * SameSitePolicy. The two Write methods end the response by flushing and closing the output
 * stream.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Web.Security;
using zentenix.log;
using OtpNet;

namespace zentenix.http
{
  using System.Collections.Generic;
  using System.Linq;
  using System.Text.RegularExpressions;

  public abstract class RequestHandler : IRequestHandler
  {
    /// <summary>
    /// Set by Initialize; every member that touches the request or response dereferences it.
    /// </summary>
    protected HttpListenerContext ListenerContext;
    /// <summary>
    /// Only assigned through SetUserSession; this class never reads it.
    /// </summary>
    protected UserSession Session;
    /// <summary>
    /// Normalised path from ParseURLAndExtension, e.g. "scripts/app.js"; empty input becomes
    /// "index.html".
    /// </summary>
    protected string RequestedURL;
    /// <summary>
    /// Lowercased extension including the dot, or empty when the path has none.
    /// </summary>
    protected string RequestedURLExtensions;
    protected bool AJAXRequest;
    protected string MimeType;
    protected Request.RequestData RequestData;
    protected bool IsKerberos;

    /// <summary>
    /// Any class that extends this abstract class may alter this policy according to their needs.
    /// </summary>
    public static global::zentenix.system.GlobalValues.CookieSameSitePolicy SameSitePolicy;

    public void Initialize(HttpListenerContext context)
    {
      // Store the context before anything else, because RequestData and the Kerberos check both
      // read from it.
      this.ListenerContext = context;

      this.RequestData = new Request.RequestData(this.ListenerContext.Request);

      try
      {
        // A throw here is logged and swallowed, so IsKerberos stays false and initialisation still
        // finishes.
        this.IsKerberos = this.IsUsingKerberos(context.Request.Headers);
        if (this.IsKerberos) Log.Write("Kerberos enabled for client request.", LogCat.DEBUG);
      }
      catch (Exception ex)
      {
        Log.WriteException("Exception getting Kerberos state.", ex);
      }
    }

    public void SetUserSession(UserSession session)
    {
      this.Session = session;
    }

    public virtual void HandleRequest()
    {
      // The order matters: SetCacheHeaders reads MimeType and TransferType, which
      // GetMIMEAndTransferType derives from the extension parsed here.
      this.ParseURLAndExtension(this.ListenerContext.Request.Url.LocalPath, out this.RequestedURL, out this.RequestedURLExtensions);
      this.GetMIMEAndTransferType();
      this.SetCacheHeaders();

      var requestedWith = this.ListenerContext.Request.Headers.Get("X-Requested-With");
      // The header must equal "XMLHttpRequest" exactly, case included; any other value leaves
      // AJAXRequest unchanged.
      if (!string.IsNullOrWhiteSpace(requestedWith) && requestedWith == "XMLHttpRequest") this.AJAXRequest = true;
    }

    private void ParseURLAndExtension(string url, out string formattedURL, out string _extension)
    {
      // Lowercasing first makes the extension switch and the cache rules case-insensitive.
      formattedURL = url.ToLower();

      if (!string.IsNullOrWhiteSpace(formattedURL))
      {
        // Removing "..", ":" and "?" stops the path from climbing directories or carrying a drive
        // or query part. For example, "/Scripts/../App.JS" becomes "/scripts//app.js" and then
        // "scripts//app.js".
        formattedURL = formattedURL.Replace("..", "");
        formattedURL = formattedURL.Replace(":", "");
        formattedURL = formattedURL.Replace("?", "");

        // Only one leading separator is dropped, so "//x" becomes "/x".
        if (formattedURL[0] == '/' || formattedURL[0] == @"\"[0]) formattedURL = formattedURL.Substring(1);

        // A path that was just "/" is empty by now and falls back to the default page.
        if (string.IsNullOrWhiteSpace(formattedURL)) formattedURL = "index.html";
      }
      else
      {
        formattedURL = "index.html";
      }

      _extension = Path.GetExtension(formattedURL).ToLower();
    }

    private void GetMIMEAndTransferType()
    {
      // Paths without an extension are served as plain text.
      if (string.IsNullOrWhiteSpace(this.RequestedURLExtensions))
      {
        this.MimeType = "text/plain";
        this.TransferType = ContentTransferType.Text;
        return;
      }

      switch (this.RequestedURLExtensions)
      {
        case ".css":
          this.MimeType = "text/css";
          this.TransferType = ContentTransferType.Text;
          break;
        case ".csv":
          this.MimeType = "text/csv";
          this.TransferType = ContentTransferType.Text;
          break;
        case ".htm":
          this.MimeType = "text/html";
          this.TransferType = ContentTransferType.Text;
          break;
        case ".html":
          this.MimeType = "text/html";
          this.TransferType = ContentTransferType.Text;
          break;
        case ".js":
          this.MimeType = "application/x-javascript";
          this.TransferType = ContentTransferType.Text;
          break;
        case ".xml":
          this.MimeType = "text/xml";
          this.TransferType = ContentTransferType.Text;
          break;
        case ".svg":
          this.MimeType = "image/svg+xml";
          this.TransferType = ContentTransferType.Text;
          break;
        case ".json":
          this.MimeType = "application/json";
          this.TransferType = ContentTransferType.Text;
          break;
        case ".map":
          this.MimeType = "application/json";
          this.TransferType = ContentTransferType.Text;
          break;

        case ".zip":
          this.MimeType = "application/zip";
          this.TransferType = ContentTransferType.Binary;
          break;
        case ".gif":
          this.MimeType = "image/gif";
          this.TransferType = ContentTransferType.Binary;
          break;
        case ".jpg":
          this.MimeType = "image/jpeg";
          this.TransferType = ContentTransferType.Binary;
          break;
        case ".jpeg":
          this.MimeType = "image/jpeg";
          this.TransferType = ContentTransferType.Binary;
          break;
        case ".ico":
          this.MimeType = "image/jpeg";
          this.TransferType = ContentTransferType.Binary;
          break;
        case ".png":
          this.MimeType = "image/png";
          this.TransferType = ContentTransferType.Binary;
          break;
        case ".tiff":
          this.MimeType = "image/tiff";
          this.TransferType = ContentTransferType.Binary;
          break;
        case ".eot":
          this.MimeType = "application/vnd.ms-fontobject";
          this.TransferType = ContentTransferType.Binary;
          break;
        case ".ttf":
          this.MimeType = "application/octet-stream";
          this.TransferType = ContentTransferType.Binary;
          break;
        case ".woff":
          this.MimeType = "application/font-woff";
          this.TransferType = ContentTransferType.Binary;
          break;
        case ".woff2":
          this.MimeType = "application/font-woff2";
          this.TransferType = ContentTransferType.Binary;
          break;

        default:
          this.MimeType = "text/plain";
          this.TransferType = ContentTransferType.Text;
          break;
      }
    }

    /// <summary>
    /// Keeps only characters allowed in a cookie name token and silently drops the rest, so "my
    /// cookie" becomes "mycookie".
    /// </summary>
    private string RemoveInvalidCookieNameChars(string cookieName)
    {
      string invalidNameExp = "[^0-9a-zA-Z!#$%&'*+\\-.\\^_`|~]";
      cookieName = Regex.Replace(cookieName, invalidNameExp, string.Empty);
      return cookieName;
    }

    private string RemoveInvalidCookieValueChars(string cookieValue)
    {
      // Null input comes back as empty, so the value is never null after this call.
      if (string.IsNullOrEmpty(cookieValue)) return string.Empty;

      string invalidValueExp = "[^0-9a-zA-Z!#$%&'()*+\\-,./:<=>?@\\[\\]\\\\^_`{|}~]";
      cookieValue = Regex.Replace(cookieValue, invalidValueExp, string.Empty);
      return cookieValue;
    }

    /// <summary>
    /// Returns false when the value had to be shortened to fit the size limit. The header is still
    /// added, and a failure while adding it is logged rather than thrown.
    /// </summary>
    public bool SetCookie(string name, string value, bool expired, TimeSpan? maxAge, bool isFirefoxMobile = false)
    {
      name = this.RemoveInvalidCookieNameChars(name);
      value = this.RemoveInvalidCookieValueChars(value);

      // The check runs after sanitising, so a name made only of invalid characters also throws.
      if (string.IsNullOrWhiteSpace(name)) throw new ArgumentNullException("Cookie name cannot be empty.");

      if (value == null) value = "";

      var cookie = string.Format("{0}={1};", name, value);

      var expireSetting = "";

      if (expired)
      {
        // A date at the epoch makes the browser delete the cookie at once; maxAge is ignored in
        // this case.
        expireSetting = "expires=Thu, 01 Jan 1970 00:00:00 GMT;";
      }
      else if (maxAge != null)
      {
        var culture = new System.Globalization.CultureInfo("en-US");
        // The en-US culture keeps the day and month names in English whatever the server locale
        // is. A maxAge of one hour at 12:00 UTC gives "expires=..., 13:00:00 GMT;".
        expireSetting = "expires=" + (DateTime.UtcNow + maxAge.Value).ToString("ddd, dd MMM yyyy HH:mm:ss", culture) + " GMT;";
      }

      // Every branch adds path=/ and HttpOnly. Lax, None and Disabled come straight from the
      // policy, and Strict is relaxed to Lax only for Firefox Mobile.
      if (SameSitePolicy != global::zentenix.system.GlobalValues.CookieSameSitePolicy.Strict)
      {
        switch (SameSitePolicy)
        {
          case global::zentenix.system.GlobalValues.CookieSameSitePolicy.Lax:
            expireSetting += "path=/;HttpOnly;SameSite=Lax;";
            break;
          case global::zentenix.system.GlobalValues.CookieSameSitePolicy.None:
            expireSetting += "path=/;HttpOnly;SameSite=None;";
            break;
          case global::zentenix.system.GlobalValues.CookieSameSitePolicy.Disabled:
            expireSetting += "path=/;HttpOnly;";
            break;
        }
      }
      else if (isFirefoxMobile)
      {
        expireSetting += "path=/;HttpOnly;SameSite=Lax;";
      }
      else
      {
        expireSetting += "path=/;HttpOnly;SameSite=Strict;";
      }

      // The Secure flag follows the request's own transport, so cookies set over plain HTTP lack
      // it.
      if (this.ListenerContext.Request.IsSecureConnection)
        expireSetting += "Secure;";

      var nameLength = Encoding.UTF8.GetByteCount(name);
      var valueLength = Encoding.UTF8.GetByteCount(value);
      var expireSettingLength = Encoding.UTF8.GetByteCount(expireSetting);

      var allWritten = true;

      // The budget counts UTF-8 bytes of name, value and attributes. Example: a 10-byte name, 60
      // bytes of attributes and a 1500-byte value total 1570, so the value is cut to 1500 - 10 -
      // 60 = 1430 bytes.
      if (nameLength + valueLength + expireSettingLength > 1500)
      {
        cookie = string.Format("{0}={1};", name, this.TrimCookieValue(value, 1500 - nameLength - expireSettingLength));
        allWritten = false;
      }

      var cookieString = cookie + expireSetting;

      try
      {
        this.ListenerContext.Response.AppendHeader("Set-Cookie", cookieString);
      }
      catch (Exception ex)
      {
        Log.WriteException("Exception setting cookie '{0}'", ex, name);
        Log.Write("Cookie length was: {0}", LogCat.DEBUG, cookieString.Length);
      }

      return allWritten;
    }

    private string TrimCookieValue(string value, int desiredLengthInBytes)
    {
      // Walks from the full length down and returns the longest prefix that fits in the byte
      // budget. For example, "aé" with a budget of 2 skips "aé" (3 bytes) and returns "a". A zero
      // or negative budget yields an empty string.
      for (int i = value.Length - 1; i >= 0; i--)
      {
        if (Encoding.UTF8.GetByteCount(value.Substring(0, i + 1)) <= desiredLengthInBytes)
          return value.Substring(0, i + 1);
      }

      return string.Empty;
    }

    public bool IsUsingKerberos(NameValueCollection headers)
    {
      // A null collection or missing key list means no Kerberos.
      if (headers == null || headers.AllKeys == null) return false;

      // LINQ Contains uses the default string comparer here, so the key must be spelled
      // "Authorization" with exactly that casing.
      if (!headers.AllKeys.Contains("Authorization")) return false;

      var authHeader = headers.Get("Authorization");
      if (string.IsNullOrWhiteSpace(authHeader)) return false;

      // Only Negotiate headers whose token starts with "Y" count. Basic, NTLM-style or other
      // Negotiate tokens return false.
      if (authHeader.StartsWith("Negotiate Y", StringComparison.OrdinalIgnoreCase)) return true;

      return false;
    }

    public void WriteBinaryResponse(HttpStatusCode statusCode, string statusMessage, string mimeType, byte[] data = null)
    {
      // Status and content type are set before any body bytes, since headers cannot change once
      // the stream is written.
      this.ListenerContext.Response.StatusCode = (int)statusCode;
      this.ListenerContext.Response.StatusDescription = statusMessage;
      this.ListenerContext.Response.ContentType = mimeType;

      try
      {
        // With null data, only headers and an empty body are sent.
        if (data != null)
        {
          this.ListenerContext.Response.ContentLength64 = data.Length;
          this.ListenerContext.Response.OutputStream.Write(data, 0, data.Length);
        }
      }
      catch (Exception ex)
      {
        // Ignore these specific exceptions that occur when connection is dropped before we finish writing the data out.
        if (ex.HResult != -2147467259)
          Log.WriteException("Exception writing binary stream.", ex);
      }
      finally
      {
        // Runs even after a write error, so every call ends the response and no further writes can
        // follow on this context.
        this.ListenerContext.Response.OutputStream.Flush();
        this.ListenerContext.Response.OutputStream.Close();
      }
    }

    public void WriteTextResponse(HttpStatusCode statusCode, string statusMessage, string mimeType, string content)
    {
      this.ListenerContext.Response.StatusCode = (int)statusCode;
      this.ListenerContext.Response.StatusDescription = statusMessage;
      this.ListenerContext.Response.ContentType = mimeType;
      this.ListenerContext.Response.ContentEncoding = Encoding.UTF8;

      byte[] responseText = null;

      // Null, empty or whitespace-only content sends headers with no body.
      if (!string.IsNullOrWhiteSpace(content))
      {
        try
        {
          responseText = Encoding.UTF8.GetBytes(content);
        }
        catch (Exception ex)
        {
          Log.WriteException("Exception writing to buffer.", ex);
        }
      }

      try
      {
        if (responseText != null)
        {
          this.ListenerContext.Response.ContentLength64 += responseText.Length;
          this.ListenerContext.Response.OutputStream.Write(responseText, 0, responseText.Length);
        }
      }
      catch (Exception ex)
      {
        // Ignore these specific exceptions that occur when connection is dropped before we finish writing the data out.
        if (ex.HResult != -2147467259)
          Log.WriteException("Exception writing to output stream.", ex);
      }
      finally
      {
        this.ListenerContext.Response.OutputStream.Flush();
        this.ListenerContext.Response.OutputStream.Close();
      }
    }

    protected enum ContentTransferType
    {
      Binary,
      Text,
      /// <summary>
      /// TextBased is an alias with the same value as Text, so the two compare equal.
      /// </summary>
      TextBased = Text
    }

    protected ContentTransferType TransferType = ContentTransferType.Text;

    protected enum RequiresAuthResult
    {
      FileNotFound,
      NoAuthenticationRequired,
      AuthenticationRequired,
      /// <summary>
      /// Each alias shares a value with the member it names, so Unknown equals FileNotFound, and so
      /// on.
      /// </summary>
      Unknown = FileNotFound, Unauthenticated = NoAuthenticationRequired, Authenticated = AuthenticationRequired
    }

    protected void AddHeader(string name, string value)
    {
      this.ListenerContext.Response.AddHeader(name, value);
    }

    protected void SetCacheHeaders()
    {
      if (this.TransferType == ContentTransferType.Binary)
      {
        // 2678400 seconds is 31 days.
        this.AddHeader("Cache-Control", "public, max-age=2678400");
      }
      else
      {
        // Data-like and page types are never stored. CSS and script are revalidated, and any other
        // text type, such as SVG, is cached like binaries.
        if (new List<string>() { "text/csv", "text/html", "text/xml", "application/json", "text/plain" }.Contains(this.MimeType))
        {
          this.AddHeader("Cache-Control", "no-store");
        }
        else if (this.MimeType == "text/css" || this.MimeType == "application/x-javascript")
        {
          this.AddHeader("Cache-Control", "private, no-cache");
        }
        else
        {
          this.AddHeader("Cache-Control", "public, max-age=2678400");
        }
      }
    }

    protected string ClientIPAddress()
    {
      // The address lookup is delegated to SessionManager, which is given the raw request.
      return SessionManager.GetClientIPAddress(this.ListenerContext.Request);
    }
  }
}
