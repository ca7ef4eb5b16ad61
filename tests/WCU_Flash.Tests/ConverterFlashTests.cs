using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace WCU_Flash.Tests
{
    public class ConverterFlashTests
    {
        [Theory]
        [InlineData("text", "TALRETOR_STRING")]
        [InlineData("binary", "TALRETOR")]
        public void TwoUnitsThroughTheConverter_BothEndGreen(string protocol, string adapter)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ConverterStandIn.dll"));
            startInfo.ArgumentList.Add(protocol);
            using Process standIn = Process.Start(startInfo);
            try
            {
                string port = standIn.StandardOutput.ReadLine();

                (int exitCode, string output) = Samples.Run(adapter, port, "500K", "7DF", Samples.Application, Samples.Driver, "7E0:7E8", "18DA10F1:18DAF110");

                Assert.Equal(0, exitCode);
                Assert.Contains("1\tGreen\t1\t0", output);
                Assert.Contains("2\tGreen\t1\t0", output);
            }
            finally
            {
                standIn.Kill();
            }
        }
    }
}
