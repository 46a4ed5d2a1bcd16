// Tests of the start: settings and log files made by the start class.
using System;
using System.IO;
using System.Linq;
using GTA;
using Xunit;

namespace SoltaRex.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartWritesTheSettingsAndALog()
        {
            Assert.NotNull(TestGame.Script);

            string text = File.ReadAllText(Config.UserSettingsPath + "SoltaRexConfig.ini");
            Assert.Contains("ConfigVersion=117", text);
            Assert.Contains("[keys]", text);
            Assert.NotEmpty(Directory.GetFiles(Config.UserLogsPath, "*_SoltaRex.log"));
        }
    }
}
