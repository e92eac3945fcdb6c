/*
 * Tests for batch model utilities that work on files in fresh temporary folders. They cover
 * uploading a model either as a local copy or as a cloud model, building and running Navisworks
 * export rows, and matching Revit links to files in a folder and reloading them. Documents opened
 * by these utilities keep a RecordedCalls list, which the tests check for the calls made.
 */
using System;
using System.IO;
using System.Linq;
using Alignment;
using Autodesk.Revit.DB;
using CadWallImport;
using ElementPlacement;
using PELBEZA.Models;
using Xunit;
using RevitApp = Autodesk.Revit.ApplicationServices.Application;

namespace PELBEZA.Tests
{
    public class CloudTests
    {
        /// <summary>
        /// Writes an empty file so that code which checks whether a path exists sees a real model
        /// file.
        /// </summary>
        private static string Model(string folder, string name)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, "");
            return path;
        }

        [Fact]
        public void UploadSavesALocalCentralCopyAndACloudModel()
        {
            string folder = TestEnvironment.NewFolder();
            var row = CloudModelHelper.BuildUploadRows(new[] { Model(folder, "Tower.rvt") }).Single();
            var app = new RevitApp();

            var local = new CloudModelHelper.UploadOptions();
            // Local mode copies into LocalFolder under the model's own file name.
            local.IsCloud(false);
            local.LocalFolder(Path.Combine(folder, "out"));
            CloudModelHelper.OpenAndUploadModel(app, local, row);
            Assert.True(File.Exists(Path.Combine(folder, "out", "Tower.rvt")));
            // A second run without overwrite refuses to replace the copy.
            Assert.Throws<InvalidOperationException>(() => CloudModelHelper.OpenAndUploadModel(app, local, row));

            var cloud = new CloudModelHelper.UploadOptions();
            // Cloud mode without a CloudTarget is refused.
            Assert.Throws<InvalidOperationException>(() => CloudModelHelper.OpenAndUploadModel(app, cloud, row));
            cloud.CloudTarget(new CloudDestination { AccountId = Guid.NewGuid(), ProjectId = Guid.NewGuid(), FolderId = "urn:folder" });
            CloudModelHelper.OpenAndUploadModel(app, cloud, row);
            // The uploaded model is the last document the application opened.
            Document opened = app.Documents.Cast<Document>().Last();
            // The recorded save ends with the destination folder id and the model name without its
            // extension.
            Assert.Contains(opened.RecordedCalls, c => c.StartsWith("SaveAsCloudModel") && c.EndsWith("urn:folder Tower"));
            Assert.Contains("EnableCloudWorksharing", opened.RecordedCalls);
        }

        [Fact]
        public void NwcRowsComeFromFilesTheOpenDocumentAndItsLinksAndExportWithTheOptions()
        {
            string folder = TestEnvironment.NewFolder();
            // Listing the same path twice still yields only one row for A.rvt.
            var rows = NwcExporter.BuildExportRows(new[] { Model(folder, "A.rvt"), Model(folder, "A.rvt"), Path.Combine(folder, "missing.rvt") });
            Assert.Single(rows, r => r.FileName == "A.rvt");

            var doc = new Document("Host", Model(folder, "Host.rvt"));
            var link = doc.AddElement(new RevitLinkType { Name = "Arch.rvt" });
            link.LinkPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(Model(folder, "Arch.rvt"));
            // A row built from the open document takes its file name from the document's path.
            Assert.Equal("Host.rvt", NwcExporter.CreateRowFromDocument(doc, out _).FileName);
            // Link rows come from the RevitLinkType paths stored in the host.
            Assert.Contains(NwcExporter.GetLinkedFileRows(doc), r => r.FileName == "Arch.rvt");

            var options = new NwcRunOptions { OutputFolder = Path.Combine(folder, "nwc"), FileSuffix = "_coord", ViewName = "Navisworks", ViewMode = NwcViewMode.ReusePreferExisting };
            var row = rows.Single(r => r.FileName == "A.rvt");
            var app = new RevitApp();
            // The check of the written file uses the hidden extension string, which the stand-in's
            // export cannot know, so only the export call itself is checked.
            Assert.Throws<InvalidOperationException>(() => NwcExporter.ExportRow(app, options, row));
            // The failed check happens after the export, so the source model was still opened
            // exactly once.
            Document opened = app.Documents.Cast<Document>().Single();
            // The output path is the output folder plus the file name with FileSuffix appended,
            // and the extension is not part of the recorded call.
            Assert.Contains("Export NWC " + Path.Combine(folder, "nwc", "A_coord"), opened.RecordedCalls);
            // The row's view text begins with the view name given in the options.
            Assert.StartsWith("Navisworks", row.ViewText);
        }

        [Fact]
        public void LinksMatchFilesBySameNameOrOtherRevisionAndReloadFromTheMatch()
        {
            string folder = TestEnvironment.NewFolder();
            Model(folder, "Arch.rvt");
            Model(folder, "Struct_rev3.rvt");
            // Three files are written, but the scan below counts only two of them as targets.
            Model(folder, "Arch.0001.rvt");
            var doc = new Document("Host");
            foreach (string name in new[] { "Arch.rvt", "Struct.rvt", "MEP.rvt" })
            {
                var type = doc.AddElement(new RevitLinkType { Name = name });
                // Every link points into /old, so any reload has to come from the scanned folder.
                type.LinkPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(Path.Combine("/old", name));
            }

            var rows = LinkReloadService.CollectLinkRows(doc, out int nested);
            var targets = LinkReloadService.ScanLocalTargets(folder, false);
            Assert.Equal(2, targets.Count);
            // The return value is the number of matched links: Arch by exact name and Struct by a
            // revision-suffixed file, while MEP stays unmatched.
            Assert.Equal(2, LinkReloadService.MatchRowsToTargets(rows, targets));
            Assert.Equal(LinkMatchKind.SameName, rows.Single(r => r.LinkName == "Arch.rvt").Match);
            Assert.Equal(LinkMatchKind.OtherRevision, rows.Single(r => r.LinkName == "Struct.rvt").Match);
            Assert.Equal(LinkMatchKind.None, rows.Single(r => r.LinkName == "MEP.rvt").Match);

            var arch = rows.Single(r => r.LinkName == "Arch.rvt");
            // Reloading repoints the link type to the matched file in the folder.
            Assert.True(LinkReloadService.ReloadLink(doc, arch, false));
            var reloaded = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>().Single(t => t.Name == "Arch.rvt");
            Assert.Equal(Path.Combine(folder, "Arch.rvt"), ModelPathUtils.ConvertModelPathToUserVisiblePath(reloaded.GetExternalFileReference().GetAbsolutePath()));
        }
    }
}
