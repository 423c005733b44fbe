using Xunit;

namespace DiskCloner.Tests
{
    public class WimDeployTests
    {
        const string GetWimInfo =
            "\r\nDeployment Image Servicing and Management tool\r\nVersion: 10.0.19041.844\r\n\r\n" +
            "Details for image : D:\\sources\\install.wim\r\n\r\n" +
            "Index : 1\r\nName : Windows 10 Home\r\nDescription : Windows 10 Home\r\nSize : 15,245,818,387 bytes\r\n\r\n" +
            "Index : 6\r\nName : Windows 10 Pro\r\nDescription : Windows 10 Pro\r\nSize : 15,514,962,111 bytes\r\n\r\n" +
            "The operation completed successfully.\r\n";

        [Fact]
        public void EditionsAreReadFromDismWimInfo()
        {
            var eds = ImageService.ParseWimInfo(GetWimInfo);
            Assert.Equal(2, eds.Count);
            Assert.Equal(6, eds[1].Index);
            Assert.Equal("Windows 10 Pro", eds[1].Name);
            Assert.Equal(15514962111L, eds[1].Bytes);
        }
    }
}
