/*
 * Runs NorvoTec.exe in its own process through Its.Run and checks the exit code with the trimmed
 * output of stdout and stderr for the validate, client, usage and service-check modes.
 */
using Xunit;

namespace SolsaRo.KillSwitch.Tests;

public class CliTests
{
    [Fact]
    public void ValidatePrintsTheNormalizedEndpointOrRefusesIt()
    {
        // The port "01194" is printed as 1194, so a pass shows the normalized endpoint rather than
        // the text given.
        Assert.Equal((0, "ok 1.2.3.4 1194 udp"), Its.Run("--validate", "1.2.3.4", "01194", "udp"));
        // A private server address is refused with exit code 1.
        Assert.Equal((1, "error invalid arguments"), Its.Run("--validate", "10.0.0.1", "1194", "udp"));
    }

    [Fact]
    public void ClientRefusesBadArgumentsBeforeConnecting()
    {
        // Port 0 is below the accepted range; client mode refuses with code 5.
        Assert.Equal((5, "error invalid arguments"), Its.Run("--client", "enable", "1.2.3.4", "0", "udp"));
        // A loopback resolver is refused.
        Assert.Equal((5, "error invalid arguments"), Its.Run("--client", "dns", "127.0.0.1"));
        Assert.Equal((5, "error invalid arguments"), Its.Run("--client", "reboot"));
    }

    [Fact]
    public void AnUnknownOptionPrintsTheUsage()
    {
        var (code, output) = Its.Run("--enable");
        Assert.Equal(2, code);
        Assert.StartsWith("Usage: NorvoTec.exe --recover", output);
    }

    [Fact]
    public void ClientAndEngineCheckFindNoServiceRunning()
    {
        // With no service running in the test environment, both checks report exit code 2.
        Assert.Equal((2, "error the SolsaRo kill switch service is not running"), Its.Run("--client", "status"));
        Assert.Equal((2, "error the SolsaRo VPN service is not running"), Its.Run("--check-iservice"));
    }
}
