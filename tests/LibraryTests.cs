using System;
using System.Collections.Generic;
using System.IO;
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
    }
}
