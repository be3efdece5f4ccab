/*
 * Runs the sync jobs end to end against stubs/SyncService. xUnit builds a new instance for each
 * test, so each test gets its own storage root with a TestDataSheet alias folder, its own local
 * and app folders, and a stub on a port that was free, closed again in Dispose. Two tests start
 * the built program under mono with a generated config and then read the log it wrote. The others
 * call Module1 and HTTPUploader in process, either against this instance's stub or against the
 * shared stub that Helpers starts at the address tests/App.config names.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace TestDataSheetUploader.Tests
{
    // The sync jobs against the stand-in of stubs/SyncService.
    public class SyncTests : IDisposable
    {
        /// <summary>
        /// The root the stub serves, where each alias the program names is a subfolder.
        /// </summary>
        private readonly string storage = Helpers.NewFolder();
        private readonly string remote;
        private readonly string local = Helpers.NewFolder();
        private readonly string app = Helpers.NewFolder();
        private readonly string prefix = Helpers.FreePrefix();
        private readonly HttpListener service;

        public SyncTests()
        {
            // The stub refuses writes to alias folders that don't exist, so the TestDataSheet
            // alias the program syncs is created before the service starts.
            remote = Directory.CreateDirectory(Path.Combine(storage, "TestDataSheet")).FullName;
            service = SyncService.Program.Start(storage, prefix);
        }

        public void Dispose()
        {
            service.Close();
        }

        // Runs the built program as users do, beside its own config, and returns the log it wrote.
        private string RunProgram(bool testMode)
        {
            var exe = Path.Combine(app, "TestDataSheetUploader.exe");
            // The assembly is copied again on each run so that it sits beside the .config written
            // next and reads that file instead of the test host's config.
            File.Copy(typeof(Module1).Assembly.Location, exe, true);
            // All three service URLs point at this test's stub and TestDataSheetPath at the local
            // folder; the bool is written as True or False.
            File.WriteAllText(exe + ".config", "<configuration><appSettings>" +
                "<add key=\"ServiceUsername\" value=\"uploader\" /><add key=\"ServicePassword\" value=\"password\" />" +
                "<add key=\"DirectoryManifestServiceURL\" value=\"" + prefix + "manifest\" />" +
                "<add key=\"UploaderServiceURL\" value=\"" + prefix + "upload\" />" +
                "<add key=\"DeleteFileServiceURL\" value=\"" + prefix + "delete\" />" +
                "<add key=\"TestMode\" value=\"" + testMode + "\" />" +
                "<add key=\"TestDataSheetPath\" value=\"" + local + "\" />" +
                "</appSettings></configuration>");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            // MONO_IOMAP=all lets mono resolve paths regardless of case and of backslash
            // separators.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var program = Process.Start(start))
            {
                // Standard output is drained before WaitForExit so the child cannot block on a
                // full pipe.
                program.StandardOutput.ReadToEnd();
                program.WaitForExit();
            }
            // With several runs in one app folder, the log read is the processLog file whose name
            // sorts last.
            return File.ReadAllText(Directory.GetFiles(app, "processLog.*.txt").OrderBy(f => f).Last());
        }

        [Fact]
        public void Program_uploads_new_and_changed_files_and_deletes_remote_files_gone_locally()
        {
            File.WriteAllText(Path.Combine(local, "a.txt"), "first");
            // These bytes hold CR, LF and two dashes, which open a multipart boundary line, and
            // 255, which lies outside ASCII, so the byte comparison below checks the upload
            // carries them intact.
            File.WriteAllBytes(Path.Combine(local, "b.bin"), new byte[] { 0, 13, 10, 45, 45, 255 });
            // gone.txt exists only remotely, so the sync has to delete it.
            File.WriteAllText(Path.Combine(remote, "gone.txt"), "obsolete");

            var log = RunProgram(false);
            Assert.Contains("SyncFolder(TestDataSheet) started.", log);
            Assert.Equal(File.ReadAllBytes(Path.Combine(local, "b.bin")), File.ReadAllBytes(Path.Combine(remote, "b.bin")));
            Assert.Equal("first", File.ReadAllText(Path.Combine(remote, "a.txt")));
            Assert.False(File.Exists(Path.Combine(remote, "gone.txt")));
            Assert.True(File.Exists(Path.Combine(app, "manifest.xml")));

            // A second run over unchanged files must find nothing to upload or delete.
            log = RunProgram(false);
            Assert.Contains("Found 0 files that need to be uploaded.", log);
            Assert.Contains("Found 0 files to delete.", log);

            // Appending changes the file's size, so only a.txt counts as changed on the third run.
            File.AppendAllText(Path.Combine(local, "a.txt"), " and changed");
            log = RunProgram(false);
            Assert.Contains("Found 1 files that need to be uploaded.", log);
            Assert.Equal("first and changed", File.ReadAllText(Path.Combine(remote, "a.txt")));
        }

        [Fact]
        public void Program_in_TestMode_only_logs_what_it_would_upload_and_delete()
        {
            File.WriteAllText(Path.Combine(local, "a.txt"), "first");
            File.WriteAllText(Path.Combine(remote, "gone.txt"), "obsolete");

            var log = RunProgram(true);
            Assert.Contains("Requesting upload: a.txt", log);
            Assert.Contains("Requested TestDataSheet Delete: gone.txt", log);
            // In test mode the remote folder is untouched: a.txt is not uploaded and gone.txt is
            // not deleted.
            Assert.Equal(new[] { "gone.txt" }, Directory.GetFiles(remote).Select(Path.GetFileName));
        }

        [Fact]
        public void UploadFilesInDirectory_deletes_only_the_files_the_service_took()
        {
            // This folder sits under the shared stub's storage, since Module1 posts to the URL in
            // tests/App.config and not to this instance's prefix.
            var folder = Directory.CreateDirectory(Path.Combine(Helpers.ConfiguredStorage, "TestFolder")).FullName;
            File.WriteAllText(Path.Combine(local, "c.txt"), "upload me");
            Module1.UploadFilesInDirectory(local, "TestFolder");
            Assert.Equal("upload me", File.ReadAllText(Path.Combine(folder, "c.txt")));
            // After the service accepts a file, the local copy is removed.
            Assert.False(File.Exists(Path.Combine(local, "c.txt")));

            File.WriteAllText(Path.Combine(local, "d.txt"), "refused");
            // No folder exists for this alias, so the stub answers with an error; the file stays
            // and the failure is logged.
            Module1.UploadFilesInDirectory(local, "NoSuchFolder");
            Assert.True(File.Exists(Path.Combine(local, "d.txt")));
            Assert.Contains("Upload FAILED for " + Path.Combine(local, "d.txt"), Helpers.ProcessLog());
        }

        [Fact]
        public void UploadFile_returns_false_with_the_reason_when_refused_or_unreachable()
        {
            var file = Path.Combine(local, "e.txt");
            File.WriteAllText(file, "refused");
            var fields = new NameValueCollection { { "UploadType", "NoSuchFolder" } };
            var credentials = new NetworkCredential("uploader", "password");

            var message = "";
            // When the service refuses, the result is false and the message carries the service's
            // error text.
            Assert.False(HTTPUploader.UploadFile(prefix + "upload", credentials, file, fields, ref message));
            Assert.Contains("Upload folder 'NoSuchFolder' is not one this user may write.", message);

            // The same message variable is reused, and where nothing listens it receives the
            // WebException text.
            Assert.False(HTTPUploader.UploadFile(Helpers.FreePrefix() + "upload", credentials, file, fields, ref message));
            Assert.Contains("System.Net.WebException", message);
        }

        [Fact]
        public void SyncFolder_with_an_alias_it_does_not_list_logs_the_exception()
        {
            // Reading ConfiguredStorage starts the shared stub, so the manifest request for the
            // unknown alias gets an empty list; SyncFolder must then log the exception rather than
            // throw it.
            Assert.NotNull(Helpers.ConfiguredStorage);
            Module1.SyncFolder("NoSuchAlias");
            var log = Helpers.ProcessLog();
            Assert.Contains("Manifest downloaded with 0 files.", log);
            Assert.Contains("Exception in SyncFolder: System.ArgumentException", log);
        }
    }
}
