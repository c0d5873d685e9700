/*
 * Runs DalviDexMount.exe with two bad argument sets and checks its exit code and error line.
 */
using Xunit;

namespace DalviDex.Tests
{
    public class MountTests
    {
        // Arguments are quoted as WindowsCommandLine.Quote quotes them for DalviDex.exe (X:\ → "X:\\").
        [Theory]
        [InlineData(@"--vault-create a.dkv ""Q:\\""", "Invalid mount arguments.")]
        [InlineData(@"a.dkf ""1:\\""", "Invalid mount point.")]
        public void WrongArgumentsOrDriveEndInTheMountError(string arguments, string message)
        {
            string output;
            // The password goes in on stdin. Exit code 1 is required, along with the message after
            // DALVIDEX_MOUNT_ERROR= in the combined output.
            Assert.Equal(1, ProgramRun.Run("DalviDexMount.exe", arguments, "secret\n", out output));
            Assert.Contains("DALVIDEX_MOUNT_ERROR=" + message, output);
        }
    }
}
