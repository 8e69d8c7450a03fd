using System.Collections.Generic;
using System.Threading.Tasks;
using Launcher.Tests.Services;
using PCLauncher.Services.Sdk;
using Xunit;

namespace Launcher.Tests.SdkTelemetrySkin
{
    // The provider reaches the stand-in through the sample config's NorvefenApiHost, as App builds it.
    public class SdkLoginTests : IClassFixture<Site>
    {
        private readonly Site _s;
        public SdkLoginTests(Site s) { _s = s; }

        /// <summary>
        /// Every test gets a new provider, and InitAsync is awaited with the Site's channel before
        /// it is returned.
        /// </summary>
        private async Task<NorvefenSdkProvider> Provider()
        {
            var p = new NorvefenSdkProvider(null, _s.Config());
            await p.InitAsync(_s.Channel());
            return p;
        }

        [Fact]
        public void NorvefenSignSortsOrdinallySkipsSignAndAppendsKey()
        {
            // Known MD5 of "abc"; the second case hashes a non-ASCII character, so its expected
            // value fixes how Md5Hex turns text into bytes.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", SignHelper.Md5Hex("abc"));
            Assert.Equal("aed1dfbc31703955e64806b799b67645", SignHelper.Md5Hex("中"));
            var form = new Dictionary<string, string> { ["b"] = "2", ["sign"] = "old", ["a"] = "1", ["B"] = "3" };
            // Worked case: "sign" is dropped and keys are sorted ordinally, so "B" (0x42) comes
            // before "a" and "b". Pairs are joined as key=value with "&", and the key is appended
            // with no separator, giving "B=3&a=1&b=2key".
            Assert.Equal(SignHelper.Md5Hex("B=3&a=1&b=2key"), SignHelper.NorvefenSign(form, "key"));
        }

        // "secret1" is split around the 5 random characters, "ab" is kept whole (EncryptPwd's two layouts).
        [Theory]
        [InlineData("secret1")]
        [InlineData("ab")]
        public async Task AccountLoginFillsUserAndRejectsWrongPassword(string pwd)
        {
            var p = await Provider();
            string uname = "user_" + pwd;
            Assert.True((await p.RegisterAndLoginAsync(uname, pwd, "1")).Success);

            var r = await p.LoginAsync(uname, pwd);
            Assert.True(r.Success, r.Error);
            var u = r.User!;
            Assert.Equal(uname, u.UserName);
            Assert.Matches("^[0-9]+$", u.UserId);
            // The login form below shows the ids the provider sent: appid 1001, agent_id 2001 and
            // site_id 3001.
            Assert.Equal(("1001", "2001", "1001"), (u.AppId, u.ChannelId, u.GameId));
            Assert.StartsWith("T", u.Sign);
            Assert.StartsWith("S", u.Extra!["session_id"]);
            Assert.Equal(u.UserId, u.Extra["UID"]);
            var form = _s.Last("v2023/web/login").Form;
            Assert.Equal(("1001", "2001", "3001"), (form["appid"], form["agent_id"], form["site_id"]));

            var bad = await p.LoginAsync(uname, "wrong-pass");
            Assert.False(bad.Success);
            // A wrong password fails with the server's code and message shown together as "(code)
            // message".
            Assert.Equal("(1003) 账号或密码错误", bad.Error);
        }

        [Fact]
        public async Task PhoneCodeLogin()
        {
            var p = await Provider();
            var sent = await p.SendPhoneCodeAsync("13800000001");
            Assert.True(sent.Success, sent.ErrorMessage);
            string code = _s.Server.PhoneCodes[sent.SessionId!].Split(':')[1];

            var r = await p.PhoneLoginAsync("13800000001", code, sent.SessionId!);
            Assert.True(r.Success, r.Error);
            Assert.Equal("13800000001", r.User!.UserName);
        }

        [Fact]
        public async Task RoleReportUsesTheLoginSessionUntilLogout()
        {
            var p = await Provider();
            Assert.True((await p.RegisterAndLoginAsync("roleuser", "pass1234", "1")).Success);
            var req = new RoleReportRequest { ServerId = "s1", ServerName = "One", RoleId = "r9", RoleName = "hero", RoleLevel = 30, VipLevel = 2 };

            Assert.True(await p.ReportRoleAsync(req));
            // Numeric role fields arrive in the form as strings: RoleLevel 30 becomes "30".
            var form = _s.Last("v2023/web/role/login").Form;
            Assert.Equal(("r9", "30", "2"), (form["role_id"], form["role_level"], form["vip_level"]));

            // Logout drops the session id, so the server no longer accepts the report.
            await p.LogoutAsync();
            Assert.False(await p.ReportRoleAsync(req));
        }
    }
}
