// Stand-in for the remote file service that the uploader talks to, which can't be had here.
// It keeps each folder alias's files in STORAGE/<alias>/ and answers the uploader's three posts:
// /manifest, /upload and /delete. No sign-in: the credentials the uploader sends are not checked.
// Usage: SyncService.exe STORAGE [PREFIX]   (PREFIX defaults to http://localhost:8731/)
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace SyncService
{
    /// <summary>
    /// Serves requests one at a time on a single background thread: Handle buffers the whole body,
    /// picks an action by URL path, and writes the returned DataSet as schema-less UTF-8 XML, while
    /// an unmatched path gets a bare 404. Upload and Delete answer with a Response DataSet built by
    /// Result, and so does any exception: one Result row holding a Message of SUCCESS or ERROR plus
    /// an ErrorMessage. Manifest and Delete take the folder from the first RequestData row's
    /// SyncPathAlias in the posted DataSet XML. Upload decodes the multipart body through
    /// ISO-8859-1, which maps each byte to one char, so the file bytes come through the string
    /// split unchanged, and it takes the folder from the UploadType part.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var prefix = args.Length > 1 ? args[1] : "http://localhost:8731/";
            Start(args[0], prefix);
            Console.WriteLine("SyncService listening on " + prefix + ", storage " + Path.GetFullPath(args[0]));
            Thread.Sleep(Timeout.Infinite);
        }

        // Starts serving on a background thread; closing the returned listener stops it.
        public static HttpListener Start(string storage, string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    Handle(storage, context);
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Handle(string storage, HttpListenerContext context)
        {
            DataSet reply;
            try
            {
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                switch (context.Request.Url.AbsolutePath)
                {
                    case "/manifest": reply = Manifest(storage, ReadDataSet(body)); break;
                    case "/upload": reply = Upload(storage, context.Request.ContentType, body.ToArray()); break;
                    case "/delete": reply = Delete(storage, ReadDataSet(body)); break;
                    default: context.Response.StatusCode = 404; context.Response.Close(); return;
                }
            }
            catch (Exception ex)
            {
                reply = Result("ERROR", ex.Message);
            }
            var xml = new StringWriter();
            reply.WriteXml(xml, XmlWriteMode.IgnoreSchema);
            var bytes = Encoding.UTF8.GetBytes(xml.ToString());
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static DataSet ReadDataSet(MemoryStream body)
        {
            var ds = new DataSet();
            body.Position = 0;
            ds.ReadXml(body);
            return ds;
        }

        private static string AliasFolder(string storage, DataSet request)
        {
            return Path.Combine(storage, Path.GetFileName(request.Tables["RequestData"].Rows[0]["SyncPathAlias"].ToString()));
        }

        private static DataSet Manifest(string storage, DataSet request)
        {
            var manifest = new DataSet("Manifest");
            var files = manifest.Tables.Add("ContentFile");
            files.Columns.Add("Filename");
            files.Columns.Add("Filesize");
            files.Columns.Add("DateLastUpdated");
            var folder = AliasFolder(storage, request);
            if (Directory.Exists(folder))
                foreach (var fi in new DirectoryInfo(folder).GetFiles())
                    files.Rows.Add(fi.Name, fi.Length.ToString(CultureInfo.InvariantCulture), fi.LastWriteTimeUtc.ToString("o", CultureInfo.InvariantCulture));
            return manifest;
        }

        // The body is read as a multipart parser reads it: each part follows "\r\n--" + boundary, its
        // headers end at the first blank line, the body ends at the closing boundary (boundary + "--"),
        // and anything without headers (the empty preamble) is skipped.
        private static DataSet Upload(string storage, string contentType, byte[] body)
        {
            var latin1 = Encoding.GetEncoding("ISO-8859-1");
            var boundary = contentType.Substring(contentType.IndexOf("boundary=", StringComparison.Ordinal) + 9);
            string uploadType = null, lastUpdated = null, filename = null;
            byte[] content = null;
            var text = latin1.GetString(body);
            var close = text.IndexOf("\r\n--" + boundary + "--", StringComparison.Ordinal);
            if (close < 0)
                return Result("ERROR", "The multipart body has no closing boundary.");
            foreach (var part in text.Substring(0, close).Split(new[] { "\r\n--" + boundary }, StringSplitOptions.None))
            {
                var split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (split < 0)
                    continue;
                var headers = Encoding.UTF8.GetString(latin1.GetBytes(part.Substring(0, split)));
                var value = part.Substring(split + 4);
                var name = HeaderValue(headers, "name");
                if (name == "UploadType") uploadType = value;
                else if (name == "LastUpdatedDate") lastUpdated = value;
                else if (name == "file1")
                {
                    filename = HeaderValue(headers, "filename");
                    content = latin1.GetBytes(value);
                }
            }
            var folder = Path.Combine(storage, Path.GetFileName(uploadType));
            if (!Directory.Exists(folder))
                return Result("ERROR", "Upload folder '" + uploadType + "' is not one this user may write.");
            var path = Path.Combine(folder, filename.Substring(filename.LastIndexOfAny(new[] { '/', '\\' }) + 1));
            File.WriteAllBytes(path, content);
            if (lastUpdated != null)
                File.SetLastWriteTimeUtc(path, DateTime.Parse(lastUpdated, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal));
            var result = Result("SUCCESS", "");
            result.Tables["Result"].Columns.Add("SavedFileSize");
            result.Tables["Result"].Rows[0]["SavedFileSize"] = new FileInfo(path).Length;
            return result;
        }

        private static DataSet Delete(string storage, DataSet request)
        {
            var folder = AliasFolder(storage, request);
            foreach (DataRow row in request.Tables["Filenames"].Rows)
                File.Delete(Path.Combine(folder, Path.GetFileName(row["Filename"].ToString())));
            return Result("SUCCESS", "");
        }

        private static string HeaderValue(string headers, string key)
        {
            var start = headers.IndexOf(" " + key + "=\"", StringComparison.Ordinal);
            if (start < 0)
                return null;
            start += key.Length + 3;
            return headers.Substring(start, headers.IndexOf('"', start) - start);
        }

        private static DataSet Result(string message, string errorMessage)
        {
            var result = new DataSet("Response");
            var table = result.Tables.Add("Result");
            table.Columns.Add("Message");
            table.Columns.Add("ErrorMessage");
            table.Rows.Add(message, errorMessage);
            return result;
        }
    }
}
