/*
 * Runs the sandbox host with a render request where Windows is unavailable and expects a JSON
 * failure: exit code 1, WINDOWS_REQUIRED, and sandbox strength none.
 */
using Xunit;

namespace TelneBex.Tests;

public class SandboxHostTests
{
    [Fact]
    public void HostAnswersWindowsRequiredAsAFailedResult()
    {
        var (exitCode, output) = ProgramRun.Run("TelneBex.WindowsSandboxHost", """{"mode":"render"}""");
        Assert.Equal(1, exitCode);
        Assert.False(output.GetProperty("ok").GetBoolean());
        Assert.Equal("WINDOWS_REQUIRED", output.GetProperty("errorCode").GetString());
        Assert.Equal("none", output.GetProperty("sandboxStrength").GetString());
    }
}
