using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BraleTro;
using s4bMonitor;
using Xunit;

namespace Backend.Tests
{
    [Collection("Backend")]
    public class MonitorTests
    {
        private readonly Backend backend;

        public MonitorTests(Backend backend)
        {
            this.backend = backend;
        }

        [Fact]
        public async Task StatusAndPingFromTheConnector()
        {
            var support = new Support();
            Thread.Sleep(SkyperConfig.DelayBetweenApiCallsMs);
            await support.Update();
            Assert.Equal("SignedIn", GetStatus.Deserialize(support.responseString).Lync.lyncObjectState);
            Assert.Equal(ExtensionData.UserUriHash, GetStatus.Deserialize(support.responseString).Connector.userUriHash);
            Assert.Equal(ExtensionData.UserUriHash, (string)(await support.PingAsync())["userUriHash"]);
            Assert.Equal("Connected", new GaldeTia().CheckGaldeTiaStatus());
        }

        [Fact]
        public void UploadLogFileToTheFileApi()
        {
            string file = Path.Combine(Path.GetTempPath(), "upload-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, "a log line from Zoë");
            // No display here: the dialog, as the user leaves it, without its window.
            var dialog = (OpenFileDialog)FormatterServices.GetUninitializedObject(typeof(OpenFileDialog));
            dialog.FileName = file;
            Assert.True(new Support().Upload_Logfile(dialog));
            Assert.Equal("a log line from Zoë", backend.Cloud.Files[Path.GetFileName(file)]);
        }

        [Fact]
        public void FtpUploadOfALogFileThatCannotBeReadIsUnsuccessful()
        {
            string missing = Path.Combine(Path.GetTempPath(), "missing-" + Guid.NewGuid().ToString("N") + ".txt");
            Assert.False(new Support().FTPUpload(missing, "localhost", "support", "secret"));
        }

        [Fact]
        public void DecodeMailReadsCredentialsEncryptedWithTheOrgId()
        {
            string encoded;
            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(SkyperConfig.OrgID);
                aes.IV = new byte[16];
                byte[] plain = Encoding.UTF8.GetBytes("smtp.example.com;support@example.com;secret");
                encoded = Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
            }
            Assert.Equal(new[] { "smtp.example.com", "support@example.com", "secret" }, new Support().DecodeMail(encoded));
        }
    }
}
