/*
 * Covers three parts of the program that need no running service: copying the listed inventory
 * files into staging, posting a request where nothing listens, and reading back XML written from a
 * DataSet. The first test works in the current folder, since tests/App.config names the inventory
 * folders relative to it.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Xml;
using TestDataSheetUploader.CSFramework_Utilities;
using Xunit;

namespace TestDataSheetUploader.Tests
{
    public class NoServiceTests
    {
        [Fact]
        public void CopyInventoryFilesToStagingFolder_copies_each_listed_file_over_the_staged_copy()
        {
            // tests/App.config names .\InventorySource and .\InventoryStaging, and Inventory.csv,Parts.csv.
            foreach (var folder in new[] { "InventorySource", "InventoryStaging" })
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            Directory.CreateDirectory("InventorySource");
            Directory.CreateDirectory("InventoryStaging");
            File.WriteAllText("InventorySource/Inventory.csv", "new inventory");
            // The copy throws while a listed file is absent from the source, so a partial source
            // is never treated as complete.
            Assert.ThrowsAny<IOException>(() => Module1.CopyInventoryFilesToStagingFolder()); // no Parts.csv

            File.WriteAllText("InventorySource/Parts.csv", "parts");
            // A stale staged copy already exists, so the second copy passes only if it overwrites
            // files in place.
            File.WriteAllText("InventoryStaging/Inventory.csv", "old inventory");
            Module1.CopyInventoryFilesToStagingFolder();
            Assert.Equal("new inventory", File.ReadAllText("InventoryStaging/Inventory.csv"));
            Assert.Equal("parts", File.ReadAllText("InventoryStaging/Parts.csv"));
        }

        [Fact]
        public void DownloadXMLWithDatasetPost_returns_error_text_where_nothing_listens()
        {
            var request = new DataSet("Request");
            request.Tables.Add("RequestData").Columns.Add("SyncPathAlias");
            // FreePrefix returns a port that was free a moment ago, so the post meets a refused
            // connection and the method hands back error text instead of throwing.
            var reply = XMLData.DownloadXMLWithDatasetPost(Helpers.FreePrefix() + "manifest", request, new NetworkCredential("uploader", "password"));
            Assert.StartsWith("DownloadXMLWithDatasetPost ERROR:", reply);
            // That error text is not XML, so a caller parsing it gets an XmlException and not an
            // empty DataSet.
            Assert.ThrowsAny<XmlException>(() => XMLData.DatasetFromXML(reply));
        }

        [Fact]
        public void XML_from_XMLStringFromDataset_reads_back_as_text_and_as_a_file()
        {
            var written = new DataSet("Manifest");
            var files = written.Tables.Add("ContentFile");
            files.Columns.Add("Filename");
            files.Columns.Add("Filesize");
            files.Rows.Add("a.txt", "5");
            files.Rows.Add("b.bin", "7");
            var xml = XMLData.XMLStringFromDataset(written);
            var path = Path.Combine(Helpers.NewFolder(), "manifest.xml");
            File.WriteAllText(path, xml);

            // The same XML is read from a string and from a file path, and both must keep the
            // DataSet name, the row order and the column values as strings.
            foreach (var read in new[] { XMLData.DatasetFromXML(xml), XMLData.DownloadXMLAsDataset(path) })
            {
                Assert.Equal("Manifest", read.DataSetName);
                Assert.Equal(2, read.Tables["ContentFile"].Rows.Count);
                Assert.Equal("b.bin", read.Tables["ContentFile"].Rows[1]["Filename"]);
                Assert.Equal("7", read.Tables["ContentFile"].Rows[1]["Filesize"]);
            }
        }
    }
}
