/*
 * Checks that the licence gate rejects malformed and wrongly signed keys and leaves the program in
 * trial mode, and that login accepts the seeded admin while refusing wrong passwords, unknown
 * names and disabled users.
 */
using System.Text;
using ValtaLin.Data;
using ValtaLin.Services;

namespace ValtaLin.Tests;

public class LicenseLoginTests
{
    /// <summary>
    /// Base64url form: no padding, with - and _ in place of + and /.
    /// </summary>
    static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void LicenceGateRefusesBadKeysAndShowsTheTrial()
    {
        Assert.Null(License.Verify("not-a-key"));
        // Three dot-separated parts that are not valid data are still refused.
        Assert.Null(License.Verify("a.b.c"));
        // A payload for this machine whose signature does not cover it, as when the signed part is altered.
        var payload = B64Url(Encoding.UTF8.GetBytes($"{{\"m\":\"{License.MachineCode}\",\"e\":\"never\",\"g\":\"Gym\"}}"));
        var forged = payload + "." + B64Url(new byte[64]);
        Assert.Null(License.Verify(forged));
        Assert.False(License.Activate(forged));
        Assert.False(License.Licensed);
        Assert.StartsWith("نسخة تجريبية — باقي ", License.StatusText);
    }

    [Fact]
    public void LoginLetsTheSeededAdminInAndRefusesWrongPasswordsAndInactiveUsers()
    {
        TestDb.Fresh();
        // The username is matched after trimming and regardless of case, so " ADMIN " still finds
        // admin.
        var admin = Db.Login(" ADMIN ", "admin");
        Assert.Equal("superadmin", admin?.Role);
        Assert.Null(Db.Login("admin", "wrong"));
        Assert.Null(Db.Login("nobody", "admin"));
        Db.AddUser("sara", "1234", "reception");
        var sara = Db.Users().Single(u => u.Username == "sara");
        Db.ToggleUser(sara.Id);
        Assert.Null(Db.Login("sara", "1234"));
    }
}
