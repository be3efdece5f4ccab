/*
 * Sends one local file plus a set of form fields to an upload service as a multipart/form-data
 * POST, then judges success from the service's XML reply. The whole body is built in memory first
 * so the request length is known, and then it is copied to the request stream in one write.
 * Success needs a Result message of SUCCESS and also a reported saved size equal to the local
 * file's size. Every other outcome, including any exception, returns false and puts the reason in
 * LogMessage.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Specialized;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Collections;
using System.Data;
using System.Xml;

namespace TestDataSheetUploader
{
    public class HTTPUploader
    {
        public HTTPUploader()
        {
        }

        /// <summary>
        /// Returns true only for a confirmed upload whose size matches. LogMessage is written only
        /// on failure, so callers pass in an empty string and read it after a false result.
        /// </summary>
        public static bool UploadFile(string url, NetworkCredential credentials, string localPathFilename, NameValueCollection nvc, ref string LogMessage)
        {
            try
            {
                string boundary = "----------------------------061366199019971999";
                HttpWebRequest uploadRequest = (HttpWebRequest)WebRequest.Create(url);
                uploadRequest.ContentType = "multipart/form-data; boundary=" + boundary;
                uploadRequest.Method = "POST";
                uploadRequest.KeepAlive = true;
                uploadRequest.Credentials = credentials;
                uploadRequest.Timeout = 900000;
                var requestStream = new MemoryStream();
                var boundarybytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
                // Each form field starts with its own CRLF and boundary line, so an extra CRLF
                // comes before the first boundary in the body.
                string formdataTemplate = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\";\r\n\r\n{1}";
                IEnumerator keyEnumerator = null;
                try
                {
                    // A null nvc throws here, and the outer catch reports it as a failed upload.
                    keyEnumerator = nvc.Keys.GetEnumerator();
                    while (keyEnumerator.MoveNext())
                    {
                        string key = Conversions.ToString(keyEnumerator.Current);
                        string formitem = string.Format(formdataTemplate, key, nvc[key]);
                        var formitembytes = Encoding.UTF8.GetBytes(formitem);
                        requestStream.Write(formitembytes, 0, formitembytes.Length);
                    }
                }
                finally
                {
                    if (keyEnumerator is IDisposable)
                        (keyEnumerator as IDisposable).Dispose();
                }

                // This boundary closes the last form field and opens the file part. When there are
                // no fields, it is the only opening boundary.
                requestStream.Write(boundarybytes, 0, boundarybytes.Length);


                string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n";
                // The field name is fixed as file1, and the full local path is sent as the
                // filename, not just the file's name.
                string header = string.Format(headerTemplate, "file1", localPathFilename);
                var headerbytes = Encoding.UTF8.GetBytes(header);
                requestStream.Write(headerbytes, 0, headerbytes.Length);
                var fileBytes = System.IO.File.ReadAllBytes(localPathFilename);
                requestStream.Write(fileBytes, 0, fileBytes.Length);
                // The body ends with the closing boundary, the separator followed by "--".
                var closingbytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
                requestStream.Write(closingbytes, 0, closingbytes.Length);
                // ContentLength is taken from the buffered body and must be set before
                // GetRequestStream opens the request.
                uploadRequest.ContentLength = requestStream.Length;
                var outStream = uploadRequest.GetRequestStream();

                requestStream.Position = 0L;
                var tempBuffer = new byte[(int)requestStream.Length];
                requestStream.Read(tempBuffer, 0, tempBuffer.Length);
                requestStream.Close();
                outStream.Write(tempBuffer, 0, tempBuffer.Length);
                outStream.Close();
                var createResponse = uploadRequest.GetResponse();
                var responseStream = createResponse.GetResponseStream();
                var responseReader = new System.IO.StreamReader(responseStream);
                string respfile = responseReader.ReadToEnd();
                createResponse.Close();
                uploadRequest = null;
                createResponse = null;
                var ds = new DataSet();
                // The resolver is cleared so parsing the reply cannot pull in external resources.
                // A reply without a Result table or without rows throws here and is reported
                // through the catch.
                ds.ReadXml(new XmlTextReader(new StringReader(respfile)) { XmlResolver = null });
                string message = Conversions.ToString(ds.Tables["Result"].Rows[0]["Message"]);
                // The comparison is case-sensitive, so only the exact text SUCCESS counts.
                if (Operators.CompareString(message, "SUCCESS", false) == 0)
                {
                    long savedFileSize = Conversions.ToLong(ds.Tables["Result"].Rows[0]["SavedFileSize"]);
                    // For example, a reported size of 1024 for a 1024-byte local file returns
                    // true, while 1000 sets the mismatch message and falls through to false.
                    if (My.MyProject.Computer.FileSystem.GetFileInfo(localPathFilename).Length == savedFileSize)
                    {
                        return true;
                    }
                    else
                    {
                        LogMessage = "Uploaded filesize (" + Conversions.ToString(savedFileSize) + ") does not match local filesize (" + Conversions.ToString(My.MyProject.Computer.FileSystem.GetFileInfo(localPathFilename).Length) + ")";
                    }
                }
                else
                {
                    LogMessage = Conversions.ToString(Operators.ConcatenateObject("Teldabex Service Upload Error: ", ds.Tables["Result"].Rows[0]["ErrorMessage"]));
                }

                return false;
            }
            catch (Exception ex)
            {
                LogMessage = "Exception while uploading to Teldabex Service: " + ex.ToString();
                return false;
            }
        }
    }
}
