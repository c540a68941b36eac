/*
 * Runs the program's entry point with --export-icon and checks that it writes a PNG of more than
 * 1000 bytes and a fresh ICO file into the assets folder.
 */
using System.IO;
using Xunit;

namespace ZdalneTelefony.Tests
{
    public class StartTests
    {
        [Fact]
        public void ExportIconWritesPngAndIco()
        {
            string assets = Path.Combine(AppPaths.Root, "assets");
            // Deletes the old ICO first, so the checks below only pass on a newly written file.
            File.Delete(Path.Combine(assets, "xphone.ico"));
            Program.Main(new[] { "--export-icon" });
            Assert.True(new FileInfo(Path.Combine(assets, "xphone-native.png")).Length > 1000);
            byte[] ico = File.ReadAllBytes(Path.Combine(assets, "xphone.ico"));
            // In the ICO header, byte 4 is the low byte of the image count, so the icon must
            // contain six images.
            Assert.Equal(6, ico[4]);
        }
    }
}
