/*
 * Tests the setup program and the notice catalog. The render test runs setup under xvfb-run with
 * --render and expects exactly ten PNGs. It then renders again with an empty notice index and
 * expects success. The catalog test builds a temporary notices folder to check sorting, inline
 * text for missing files, and the rejection of file entries that are paths or empty. The last test
 * loads the shipped NOTICES folder.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace IrisViewBridge.Tests {
    public class SetupTests {
        [Fact]
        public void RenderCapturesEveryTabAtTwoSizesAndTheNotices() {
            string directory = Programs.Install(Programs.FreePort()), output = Path.Combine(directory, "render");
            // With -a, xvfb-run picks a free display number, so the windows are drawn without a
            // real screen.
            Assert.Equal(0, Programs.Run("xvfb-run", "-a mono IrisViewBridgeSetup.exe --render " + output, directory));
            Assert.Equal(new[] { "620-0.png", "620-1.png", "620-2.png", "620-3.png", "720-0.png", "720-1.png", "720-2.png", "720-3.png", "760-notices.png", "960-notices.png" },
                Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(name => name, System.StringComparer.Ordinal));
            // An empty notice index shows the notices window's unavailable state instead of ending the program.
            File.WriteAllText(Path.Combine(directory, "NOTICES", "index.json"), "[]");
            Assert.Equal(0, Programs.Run("xvfb-run", "-a mono IrisViewBridgeSetup.exe --render " + output, directory));
        }

        [Fact]
        public void NoticeCatalogSortsByNameRefusesPathsAndShowsMissingFilesInline() {
            string directory = Path.Combine(Path.GetTempPath(), "notices-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "a.txt"), "Alpha licence");
            // zlib is listed before Alpha, so the expected order shows that Load sorts and does
            // not keep file order. Alpha names a.txt and gone.txt, and gone.txt is never created.
            File.WriteAllText(Path.Combine(directory, "index.json"), "[{\"name\":\"zlib\",\"version\":\"1\",\"notices\":[{\"file\":\"a.txt\"}]},{\"name\":\"Alpha\",\"version\":\"2\",\"notices\":[{\"file\":\"a.txt\"},{\"file\":\"gone.txt\"}]}]");
            NoticeComponent[] items = NoticeCatalog.Load(directory);
            // Ordinal and case-insensitive comparison both put Alpha before zlib, so this checks
            // that sorting happens, not which comparison is used.
            Assert.Equal(new[] { "Alpha", "zlib" }, items.Select(item => item.name));
            string text = NoticeCatalog.Read(directory, items[0]);
            Assert.Contains("Alpha licence", text);
            // The readable text and the placeholder for gone.txt both appear in one result, so a
            // missing file does not make Read throw.
            Assert.Contains("This notice could not be read.", text);
            // A parent reference, a bare "..", a subfolder path and an empty name must each make
            // Load throw, so only plain names inside the folder are accepted.
            foreach (string file in new[] { "../a.txt", "..", "sub/a.txt", "" }) {
                File.WriteAllText(Path.Combine(directory, "index.json"), "[{\"name\":\"x\",\"version\":\"1\",\"notices\":[{\"file\":\"" + file + "\"}]}]");
                Assert.Throws<InvalidDataException>(() => NoticeCatalog.Load(directory));
            }
        }

        [Fact]
        public void ShippedNoticesListQRCoderWithItsLicence() {
            string directory = Path.Combine(Programs.Bin, "NOTICES");
            // Assert.Single fails unless the shipped index lists exactly one component.
            NoticeComponent qrCoder = Assert.Single(NoticeCatalog.Load(directory));
            Assert.Equal("QRCoder", qrCoder.name);
            Assert.Contains("MIT License", NoticeCatalog.Read(directory, qrCoder));
        }
    }
}
