/*
 * Runs a one-shot sync of a local folder against a remote service. It asks the service for a
 * manifest of stored files, uploads local files that are new or differ in size or UTC write time,
 * and then asks the service to remove remote files that no longer exist locally. Main makes one
 * SyncFolder call and then writes the collected log to a timestamped text file next to the
 * executable. Settings, URLs and credentials are read from appSettings each time a method runs,
 * and log lines gather in the shared processLog through AddToLog. The TestMode setting runs the
 * scan and logging but skips the uploads and the delete request.
 */
using System;
using System.Net;
using System.Collections.Specialized;
using System.Data;
using System.Text;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace TestDataSheetUploader
{
    internal static class Module1
    {
        /// <summary>
        /// Collects every log line of a run, and only Main writes it to disk.
        /// </summary>
        private static StringBuilder processLog = new StringBuilder();

        [STAThread]
        public static void Main()
        {
            // Compare local folders to cloud folders, upload changes and send manifest of obsolete files to server.
            processLog = new StringBuilder(); // Clear existing log.

            //// Synchronize the daily data sheet file:
            SyncFolder("TestDataSheet");

            // The file name follows the pattern processLog.yyyy.MM.dd.HH.mm.ss.txt and is taken
            // when the run ends. Because append is false, a second run finishing in the same
            // second overwrites the earlier log.
            var logPath = My.MyProject.Application.Info.DirectoryPath + "\\processLog." + DateAndTime.Now.ToString("yyyy.MM.dd.HH.mm.ss") + ".txt";
            My.MyProject.Computer.FileSystem.WriteAllText(logPath, processLog.ToString(), false);
        }

        private static void AddToLog(string message, bool Echo)
        {
            // The timestamp goes only into the stored log, and Echo prints just the bare message
            // to the console.
            var timestamp = DateAndTime.Now.ToString("MM/dd/yyyy HH:mm:ss | ");
            var finalMessage = timestamp + message + "\r\n";
            processLog.Append(finalMessage);
            if (Echo)
                Console.WriteLine(message);
        }

        public static void CopyInventoryFilesToStagingFolder()
        {
            // Gather Inventory Data:

            var appSettingsReader = new System.Configuration.AppSettingsReader();

            // Get list of files from local staging folder:
            var localStagingPath = Conversions.ToString(appSettingsReader.GetValue("InventoryDataStagingFolder", typeof(string)));
            var localSourcePath = Conversions.ToString(appSettingsReader.GetValue("InventoryDataSourceFolder", typeof(string)));
            var fileNames = Conversions.ToString(appSettingsReader.GetValue("InventoryDataFiles", typeof(string)));
            // The comma list is used exactly as written, so a space after a comma becomes part of
            // the next file name.
            string[] filenameSplit = fileNames.Split(',');
            foreach (var inventoryFilename in filenameSplit)
            {
                // Copy each file from source location to staging folder:
                string sourceFile = localSourcePath + "\\" + inventoryFilename;
                string stageDestination = localStagingPath + "\\" + inventoryFilename;
                // Overwrite is true, so an existing staged copy is replaced. A missing source file
                // throws and stops the loop, leaving the later files uncopied.
                My.MyProject.Computer.FileSystem.CopyFile(sourceFile, stageDestination, true);
            }
        }

        /// <summary>
        /// Uploads every file directly inside DirectoryPath, with UploadType as the only form
        /// field. Each local file is deleted once its upload is confirmed, so a file that failed
        /// stays in place for a later call.
        /// </summary>
        public static void UploadFilesInDirectory(string DirectoryPath, string UploadType)
        {
            var appSettingsReader = new System.Configuration.AppSettingsReader();
            var serviceUsername = Conversions.ToString(appSettingsReader.GetValue("ServiceUsername", typeof(string)));
            var servicePassword = Conversions.ToString(appSettingsReader.GetValue("ServicePassword", typeof(string)));
            var credentials = new NetworkCredential(serviceUsername, servicePassword);
            var uploadURL = Conversions.ToString(appSettingsReader.GetValue("UploaderServiceURL", typeof(string)));

            foreach (var filePath in My.MyProject.Computer.FileSystem.GetFiles(DirectoryPath))
            {
                var postData = new NameValueCollection();
                postData.Add("UploadType", UploadType);
                string message = ""; // Outgoing log message from uploader function.
                Console.WriteLine("Uploading: " + filePath);
                // Attempt to upload the file:
                if (HTTPUploader.UploadFile(uploadURL, credentials, filePath, postData, ref message))
                {
                    AddToLog("Uploaded " + filePath, true);
                    My.MyProject.Computer.FileSystem.DeleteFile(filePath);
                }
                else
                {
                    AddToLog("Upload FAILED for " + filePath, true);
                    AddToLog("Upload FAIL MESSAGE: " + message, false);
                    Console.WriteLine("ERROR: " + message);
                }
            }
        }

        public static void SyncFolder(string FolderAlias)
        {
            try
            {
                AddToLog("SyncFolder(" + FolderAlias + ") started.", true);

                //// OBTAIN MANIFEST
                var appSettingsReader = new System.Configuration.AppSettingsReader();
                // Get manifest of files available to download from local folder
                var serviceUsername = Conversions.ToString(appSettingsReader.GetValue("ServiceUsername", typeof(string)));
                var servicePassword = Conversions.ToString(appSettingsReader.GetValue("ServicePassword", typeof(string)));
                var credentials = new NetworkCredential(serviceUsername, servicePassword);
                var dirManifestURL = Conversions.ToString(appSettingsReader.GetValue("DirectoryManifestServiceURL", typeof(string)));
                var uploadURL = Conversions.ToString(appSettingsReader.GetValue("UploaderServiceURL", typeof(string)));
                var deleteURL = Conversions.ToString(appSettingsReader.GetValue("DeleteFileServiceURL", typeof(string)));
                // GetValue throws if any of these keys is missing, and the catch at the end then
                // stops the whole sync.
                bool TestMode = Conversions.ToBoolean(appSettingsReader.GetValue("TestMode", typeof(bool))); // Only scan files; DO NOT upload or delete files if this is TRUE.
                // Build request
                var requestData = new DataSet("Request");
                var requestTable = new DataTable("RequestData");
                requestTable.Columns.Add("SyncPathAlias", typeof(string));
                requestData.Tables.Add(requestTable);
                // The request body is a DataSet named Request holding a single RequestData row
                // that carries the folder alias.
                var dr = requestTable.NewRow();
                dr["SyncPathAlias"] = FolderAlias;
                requestTable.Rows.Add(dr);
                string downloadResponse = CSFramework_Utilities.XMLData.DownloadXMLWithDatasetPost(dirManifestURL, requestData, credentials);
                // The raw reply is saved as manifest.xml before parsing, so it can be inspected
                // even when parsing fails. An error string from DownloadXMLWithDatasetPost is not
                // XML, so DatasetFromXML throws and the catch ends the sync.
                My.MyProject.Computer.FileSystem.WriteAllText(My.MyProject.Application.Info.DirectoryPath + "\\manifest.xml", downloadResponse, false);
                var resultDataset = CSFramework_Utilities.XMLData.DatasetFromXML(downloadResponse);
                // A manifest without a ContentFile table counts as zero files, and then every
                // local file from the current year is queued for upload.
                AddToLog("Manifest downloaded with " + Conversions.ToString(resultDataset.Tables.Contains("ContentFile") ? resultDataset.Tables["ContentFile"].Rows.Count : 0) + " files.", true);

                //// SYNCHRONIZE FOLDER

                var filesToUpload = new System.Collections.Generic.List<string>();
                string LocalUploadDir = "";

                // Any other alias leaves LocalUploadDir empty, and DirectoryInfo then throws on
                // the empty path, which ends the sync.
                switch (FolderAlias ?? "")
                {
                    case "TestDataSheet":
                        {
                            LocalUploadDir = Conversions.ToString(appSettingsReader.GetValue("TestDataSheetPath", typeof(string)));
                            break;
                        }
                    case "TestFolder":
                        {
                            LocalUploadDir = Conversions.ToString(appSettingsReader.GetValue("TestFolderPath", typeof(string)));
                            break;
                        }
                    case "InventoryDataFolder":
                        {
                            LocalUploadDir = Conversions.ToString(appSettingsReader.GetValue("InventoryDataStagingFolder", typeof(string)));
                            break;
                        }
                }

                int i = 0;
                // Progress is logged each time the count reaches j, which happens at files 1000,
                // 2000, 3000 and so on.
                int j = 1000; // journal frequency
                var localDir = new System.IO.DirectoryInfo(LocalUploadDir);
                AddToLog("Accessing local folder: " + LocalUploadDir, true);
                foreach (var fi in localDir.GetFiles())
                {
                    i = i + 1;
                    if (i == 1)
                        AddToLog("Found at least 1 file in local folder", true);
                    if (i == j)
                    {
                        AddToLog("Discovery file count: " + Conversions.ToString(j), true);
                        j = j + 1000;
                    }

                    // Don't bother checking files created before this year.
                    if (fi.LastWriteTimeUtc.Year == DateAndTime.Now.Year)
                    {

                        // Check download manifest for each file from local folder, to see if it exists
                        bool MatchFound = false;
                        if (resultDataset.Tables.Contains("ContentFile"))
                            foreach (DataRow SearchRow in resultDataset.Tables["ContentFile"].Rows)
                            {
                                // Filenames are matched exactly and case-sensitively.
                                if (Operators.CompareString(SearchRow["Filename"].ToString(), fi.Name, false) == 0)
                                {
                                    int RemoteFilesize = Conversions.ToInteger(SearchRow["Filesize"]);
                                    DateTime RemoteUpdateDate = Conversions.ToDate(SearchRow["DateLastUpdated"]);
                                    // ToUniversalTime treats a value of Unspecified kind as local
                                    // time before shifting it to UTC.
                                    RemoteUpdateDate = RemoteUpdateDate.ToUniversalTime();

                                    // A size match means there's a good chance the file is 100% unchanged.
                                    if (RemoteFilesize == fi.Length)
                                    {
                                        // Next: Compare LastWriteTimeUTC for local file and most recent remote file instance to determine if file has changed.
                                        if (Operators.CompareString(fi.LastWriteTimeUtc.ToString("yyyy.MM.dd.HH.mm.ss"), RemoteUpdateDate.ToString("yyyy.MM.dd.HH.mm.ss"), false) == 0)
                                        {
                                            // Both times are cut to whole seconds before the
                                            // comparison, so times that differ by less than a
                                            // second match. For example, 10:15:30.2 and 10:15:30.9
                                            // compare as equal here.
                                            MatchFound = true;
                                            break;
                                        }
                                    }

                                }
                            }

                        // A missing manifest entry, a size difference or a time difference each
                        // leave MatchFound false, and the file is queued.
                        if (!MatchFound)
                        {
                            filesToUpload.Add(fi.FullName);
                            AddToLog("Requesting upload: " + fi.Name, true);
                        }

                    }
                }

                AddToLog("Found " + Conversions.ToString(filesToUpload.Count) + " files that need to be uploaded.", true);

                // Upload only changed/new files.
                if (!TestMode)
                {
                // A failed upload is logged and the loop moves on. Unlike UploadFilesInDirectory,
                // this loop keeps the local files after a successful upload.
                foreach (var matchedFile in filesToUpload)
                {
                    var fi = new System.IO.FileInfo(matchedFile);

                    // The post data dict specifies what directory to upload to
                    // (checked against user allowable dirs in service)
                    var postData = new NameValueCollection();
                    postData.Add("UploadType", FolderAlias);

                    // Add updated date in UTC.
                    // This date must match the pulled date when the file is requested from the download service.
                    postData.Add("LastUpdatedDate", fi.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"));

                    string message = ""; // Outgoing log message from uploader function.
                    Console.WriteLine("Uploading: " + matchedFile);
                    // Attempt to upload the file:
                    if (HTTPUploader.UploadFile(uploadURL, credentials, matchedFile, postData, ref message))
                        AddToLog("Uploaded file: " + matchedFile, true);
                    else
                    {
                        AddToLog("Upload FAILED for " + matchedFile, true);
                        AddToLog("Upload FAIL MESSAGE: " + message, false);
                        Console.WriteLine("ERROR: " + message);
                    }
                }
                }

                //// Synchronization complete.  Next, delete obsolete files

                // Build missing-files-list: Check each file in remote folder against local folder to find missing/obsolete files
                var filesForDelete = new DataSet("DeleteRequestData");
                // The delete request reuses the RequestData row shape of the manifest request and
                // adds a Filenames table with one row per remote file to remove. Both tables sit
                // inside a DataSet named DeleteRequestData.
                var deleteTable = new DataTable("RequestData");
                deleteTable.Columns.Add("SyncPathAlias", typeof(string));
                var fdr = deleteTable.NewRow();
                fdr["SyncPathAlias"] = FolderAlias;
                deleteTable.Rows.Add(fdr);
                filesForDelete.Tables.Add(deleteTable);
                var deleteFilenames = new DataTable("Filenames");
                deleteFilenames.Columns.Add("Filename", typeof(string));
                filesForDelete.Tables.Add(deleteFilenames);

                if (resultDataset.Tables.Contains("ContentFile"))
                    foreach (DataRow drFile in resultDataset.Tables["ContentFile"].Rows)
                    {
                        // Look for this file in local folder; if not found, add to removal list.
                        string FullPath = LocalUploadDir + "\\" + drFile["Filename"].ToString();
                        // A remote file counts as obsolete only when no local file of that name
                        // exists. Local files skipped by the year filter, or whose upload failed,
                        // still exist and so are not requested for deletion.
                        if (!My.MyProject.Computer.FileSystem.FileExists(FullPath))
                        {
                            var fdrFile = deleteFilenames.NewRow();
                            fdrFile["Filename"] = drFile["Filename"].ToString();
                            deleteFilenames.Rows.Add(fdrFile);
                            AddToLog("Requested " + FolderAlias + " Delete: " + drFile["Filename"].ToString(), true);
                        }
                    }
                AddToLog("Found " + Conversions.ToString(deleteFilenames.Rows.Count) + " files to delete.", true);

                // The else below pairs with the inner if, so in TestMode neither the delete call
                // nor either closing log line runs.
                if (!TestMode)
                    if (deleteFilenames.Rows.Count > 0)
                    {
                        // The service will return results, but not going to bother reading them yet.
                        CSFramework_Utilities.XMLData.DownloadXMLWithDatasetPost(deleteURL, filesForDelete, credentials);
                        // The reply is discarded, and errors come back as a string rather than an
                        // exception, so this line is logged whatever the service did.
                        AddToLog("Obsolete " + FolderAlias + " files deleted.", true);
                    }
                    else
                    {
                        AddToLog("No obsolete " + FolderAlias + " files were detected.", true);
                    }
            }
            catch (Exception ex)
            {
                // An exception ends the remaining steps of this sync but not Main, which still
                // writes the log file.
                AddToLog("Exception in SyncFolder: " + ex.ToString(), true);
            }
        }
    }
}
