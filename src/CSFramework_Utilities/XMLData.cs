/*
 * Moves DataSet contents to and from XML: it serializes a DataSet to a string, parses a string
 * back into a DataSet, loads XML from a URL, and posts a DataSet as an XML body to return the
 * service's reply text. The folder sync sends its request DataSets through
 * DownloadXMLWithDatasetPost and parses the reply with DatasetFromXML.
 */
using System;
using System.Data;
using System.IO;
using System.Xml;
using System.Net;

namespace TestDataSheetUploader.CSFramework_Utilities
{
    public class XMLData
    {
        public XMLData()
        {
        }

        public static string XMLStringFromDataset(DataSet ds)
        {
            var str = new StringWriter();
            // IgnoreSchema writes only the data, so a reader rebuilding it has to infer the tables
            // and gets string columns back.
            ds.WriteXml(str, XmlWriteMode.IgnoreSchema);
            return str.ToString();
        }

        public static DataSet DownloadXMLAsDataset(string url, NetworkCredential credentials = null)
        {
            DataSet ret = new DataSet();
            XmlReader reader;
            // The following reads a download as a stream with an XML Reader rather than reading the result as text.
            // The NetworkCredentials are specified here so that uri = node/domain information is not required.
            if (credentials != null)
            {
                var resolver = new XmlUrlResolver() { Credentials = credentials };
                var settings = new XmlReaderSettings() { XmlResolver = resolver };
                reader = XmlReader.Create(url, settings);
            }
            else
            {
                reader = XmlReader.Create(url);
            }

            using (reader)
            {
                // ReadXml infers the tables from the downloaded document, and the using block
                // disposes the reader even when parsing throws.
                ret.ReadXml(reader);
            }
            return ret;
        }

        public static string DownloadXMLWithDatasetPost(string url, DataSet datasetToPost, NetworkCredential credentials)
        {
            HttpWebRequest Req = (HttpWebRequest)WebRequest.Create(url);
            Req.ContentType = "text/xml";
            Req.Method = "POST";
            Req.Credentials = credentials;
            // Timeout is in milliseconds, so 2,000,000 gives the service about 33 minutes to
            // answer.
            Req.Timeout = 2000000;

            try
            {
                Stream s = Req.GetRequestStream();

                // Write the request stream:
                datasetToPost.WriteXml(s);

                s.Close();
                // Get the response
                using (WebResponse Resp = Req.GetResponse())
                {
                    return ConvertStreamToString(Resp.GetResponseStream());
                }
            }
            catch (Exception ex)
            {
                // Failures come back as text rather than as an exception, so a caller can only
                // spot them by this prefix, and DatasetFromXML throws on such a string because it
                // is not XML.
                return "DownloadXMLWithDatasetPost ERROR: \r\n" + ex.ToString();
            }

        }

        public static string ConvertStreamToString(System.IO.Stream InputStream)
        {
            // Read the response to string
            StreamReader Sr = new StreamReader(InputStream);
            return Sr.ReadToEnd();
        }

        public static DataSet DatasetFromXML(string xml)
        {
            DataSet ret = new DataSet();
            var stringReader = new StringReader(xml);
            // The schema is inferred from the elements, and an empty or non-XML string throws.
            ret.ReadXml(stringReader);
            return ret;
        }
    }
}
