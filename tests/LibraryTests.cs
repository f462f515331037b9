using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using OnPremUtils;
using Xunit;

namespace Backend.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void ConfigReaderSavesAndReadsAKey()
        {
            File.WriteAllText("onprem.config", "<configuration><appSettings><add key=\"devID\" value=\"\" /></appSettings></configuration>");
            try
            {
                ConfigReader.SaveSettingsKeyVal("devID", "device-1");
                Assert.Equal("device-1", new ConfigReader().AppSettingsValue("devID"));
                Assert.Equal("KeyNotFoundInConfigFile: orgID", Assert.Throws<Exception>(() => ConfigReader.SaveSettingsKeyVal("orgID", "x")).Message);
                Assert.Throws<KeyNotFoundException>(() => new ConfigReader().AppSettingsValue("orgID"));
            }
            finally
            {
                File.Delete("onprem.config");
            }
        }

        [Fact]
        public void FileWriteReadsAnAnswerWithoutContentLength()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:8127/");
            listener.Start();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                HttpListenerContext cntx = listener.GetContext();
                byte[] answer = Encoding.UTF8.GetBytes("OK: [a.txt]\nERROR: null");
                cntx.Response.SendChunked = true;
                cntx.Response.OutputStream.Write(answer, 0, answer.Length);
                cntx.Response.Close();
            });
            File.WriteAllText("chunked-api.config", File.ReadAllText("onprem-api.config").Replace("http://localhost:8124/fs/write", "http://localhost:8127/"));
            try
            {
                Assert.Equal("OK: [a.txt]\nERROR: null", new OnPremApi("chunked-api.config").__fs_write("a.txt", "a line", ""));
            }
            finally
            {
                listener.Close();
                File.Delete("chunked-api.config");
            }
        }

        [Fact]
        public void DatabaseConnectionThatCannotOpenThrowsItsCause()
        {
            // No SQL Server LocalDB here: opening fails as it does when the server is not running.
            Exception ex = Record.Exception(() => Utils.OnPremDatabaseConnection("backend"));
            Assert.NotNull(ex);
            Assert.IsNotType<NullReferenceException>(ex);
        }
    }
}
