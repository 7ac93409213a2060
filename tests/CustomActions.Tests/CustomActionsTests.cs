/*
 * Runs xUnit tests for the custom actions and the path helpers. Each test works in its own random
 * folder under the temp path, which the field initializer creates and Dispose deletes with all its
 * contents, because xUnit builds a new instance for each test. Write creates a file along with its
 * parent folders. Open sets ROOT to that folder and sets SourceFolder and DestinationFolder only
 * when they are given, so null leaves a property unset.
 */
using System;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using WinApi;
using Xunit;

namespace syvetra.Tests
{
    public class CustomActionsTests : IDisposable
    {
        private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose() { Directory.Delete(root, true); }

        private void Write(string relative, string text)
        {
            string path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        // As RunAction does: a session on the package, then its properties.
        private Session Open(string package, string source, string destination)
        {
            Session session = Installer.OpenPackage(Path.Combine(root, package), true);
            session["ROOT"] = root;
            if (source != null) { session["SourceFolder"] = source; }
            if (destination != null) { session["DestinationFolder"] = destination; }
            return session;
        }

        private string Read(string relative) { return File.ReadAllText(Path.Combine(root, relative)); }

        [Fact]
        public void CopyFilesCopiesEachPair()
        {
            // The nested a/b folders check that subfolders are recreated under the destination.
            Write("s1/a/b/f.txt", "f");
            Write("s1/g.txt", "g");
            Write("s2/h.txt", "h");
            // The existing "old" content checks overwriting: d1/g.txt must afterwards read "g".
            Write("d1/g.txt", "old");
            // The source list uses "[ROOT]" references with spaces around '|', and the destination
            // list uses literal paths. The test expects both forms to work and expects each source
            // to pair with the destination at the same position.
            using (Session session = Open("setup.msi", "[ROOT]/s1 | [ROOT]/s2", root + "/d1|" + root + "/d2"))
            {
                Assert.Equal(ActionResult.Success, CustomActions.CopyFiles(session));
            }
            Assert.Equal("f", Read("d1/a/b/f.txt"));
            Assert.Equal("g", Read("d1/g.txt"));
            Assert.Equal("h", Read("d2/h.txt"));
        }

        [Theory]
        [InlineData("[ROOT]/s|[ROOT]/s", "[ROOT]/d", ActionResult.Failure)] // count mismatch
        [InlineData(null, "[ROOT]/d", ActionResult.Failure)]                // SourceFolder unset
        [InlineData("[ROOT]/s", "[ROOT]/s", ActionResult.Success)]          // same folder: skipped
        [InlineData("[ROOT]/none", "[ROOT]/d", ActionResult.Success)]       // no source folder: skipped
        public void CopyFilesRules(string source, string destination, ActionResult expected)
        {
            Write("s/f.txt", "f");
            using (Session session = Open("setup.msi", source, destination))
            {
                Assert.Equal(expected, CustomActions.CopyFiles(session));
            }
            // Every row expects no "d" folder to exist. A count mismatch or an unset SourceFolder
            // fails before any copy, and a same-folder or missing-source pair is skipped.
            Assert.False(Directory.Exists(Path.Combine(root, "d")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void IsClassicValidateWithoutLicenceSetsShortBuild(bool licenceFolders)
        {
            // Both rows expect the same flags, whether or not these files exist, one beside the
            // package and one under ROOT.
            if (licenceFolders)
            {
                Write("pkg/License5/module/a/x_EXTENDED_4.1.2.mlic", "");
                Write("License/module/x_EXTENDED_5.1.2.txt", "");
            }
            using (Session session = Open("pkg/setup.msi", null, null))
            {
                Assert.Equal(ActionResult.Success, CustomActions.IsClassicValidate(session));
                Assert.Equal("TRUE", session["SHORTBUILD"]);
                Assert.Equal("", session["FULLBUILD"]);
            }
        }

        [Fact]
        public void PathRules()
        {
            Assert.Equal(@"\\?\C:\dir", APIMethods.ConvertToUNCPath(@"C:\dir"));
            Assert.Equal(@"\\?\UNC\server\share\dir", APIMethods.ConvertToUNCPath(@"\\server\share\dir"));
            Assert.Equal(@"\\?\C:\dir", APIMethods.ConvertToUNCPath(@"\\?\C:\dir"));
            // A path without a drive letter or a leading "\\" is left unchanged.
            Assert.Equal("/tmp/dir", APIMethods.ConvertToUNCPath("/tmp/dir"));
            // "/a/bc" starts with "/a/b", but no separator follows that prefix, so the file counts
            // as outside the folder.
            Assert.Throws<ArgumentException>(() => APIMethods.GetFileNameInNewFolder("/a/bc/f.txt", "/a/b", "/d"));
        }
    }
}
