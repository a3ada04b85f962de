using Xunit;

public class SetupTests {
    [Fact]
    public void VerifyPackagePasses() {
        SetupRun run = new SetupRun();
        Assert.Equal(0, run.Start(SetupRun.SetupExe, run.Home, "--verify-package"));
    }
}
