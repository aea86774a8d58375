/*
 * Covers the User sign-in life cycle against a local server: signing in and out, a refused
 * password, and a remembered login. A restart is a new ThisAddIn from TestHost.NewAddIn whose user
 * reads what the earlier user's Persist wrote through LoadFromStore.
 */
using RalraLio.core;
using RalraLio.core.filter;
using RalraLio.core.resource;
using RalraLio.core.user;
using Xunit;

namespace RalraLio.Tests
{
    public class UserTests
    {
        [Fact]
        public void Sign_in_gives_a_token_that_sign_out_ends()
        {
            using (Portal portal = new Portal())
            {
                User user = TestHost.NewAddIn().currentUser;
                Assert.True(TestHost.Wait(user.SignIn(new UserInfo(TestHost.Email, TestHost.Domain, TestHost.Password))), user.ErrorDesc);
                string token = user.GetToken();
                Assert.True(user.IsValid());
                // Before sign-out the token is accepted by the API.
                Assert.True(TestHost.Wait(TelsavanExcelAPI.GetDatasetListAsync(token, null)).IsValid());

                Assert.True(TestHost.Wait(user.SignOut()), user.ErrorDesc);
                // SignOut clears the local token to an empty string. The server then refuses the
                // old token with IsTokenDirty and its not-signed-in message.
                Assert.Equal("", user.GetToken());
                DatasetList refused = TestHost.Wait(TelsavanExcelAPI.GetDatasetListAsync(token, new DatasetListFilter()));
                Assert.True(refused.IsTokenDirty);
                Assert.Equal("用户暂未登录或账户已过期，请尝试重新登录。", refused.ErrorDesc);
            }
        }

        [Fact]
        public void A_wrong_password_is_refused_with_the_servers_message()
        {
            using (Portal portal = new Portal())
            {
                User user = TestHost.NewAddIn().currentUser;
                Assert.False(TestHost.Wait(user.SignIn(new UserInfo(TestHost.Email, TestHost.Domain, "wrong"))));
                Assert.Equal("邮箱、域名或密码错误", user.ErrorDesc);
                Assert.False(user.IsValid());
            }
        }

        [Fact]
        public void A_remembered_login_survives_a_restart_and_sign_out_forgets_it()
        {
            using (Portal portal = new Portal())
            {
                User user = TestHost.NewAddIn().currentUser;
                Assert.True(TestHost.Wait(user.SignIn(new UserInfo(TestHost.Email, TestHost.Domain, TestHost.Password))));
                // With RememberLogin set, Persist stores the token and password, and a new user
                // restores both through LoadFromStore.
                user.RememberLogin = true;
                Assert.True(user.Persist());

                User restarted = TestHost.NewAddIn().currentUser;
                Assert.True(restarted.LoadFromStore());
                Assert.Equal(user.GetToken(), restarted.GetToken());
                Assert.Equal(TestHost.Password, restarted.GetUserInfo().password);

                // Without RememberLogin only the email and domain come back, the token is empty,
                // and the flag reads false.
                user.RememberLogin = false;
                Assert.True(user.Persist());
                restarted = TestHost.NewAddIn().currentUser;
                Assert.True(restarted.LoadFromStore());
                Assert.Equal("", restarted.GetToken());
                Assert.Equal(TestHost.Email, restarted.GetUserInfo().email);
                Assert.Equal(TestHost.Domain, restarted.GetUserInfo().domain);
                Assert.False(restarted.RememberLogin);

                user.RememberLogin = true;
                user.Persist();
                // Signing out after a remembered persist leaves no token for the next load to
                // find.
                Assert.True(TestHost.Wait(user.SignOut()));
                restarted = TestHost.NewAddIn().currentUser;
                restarted.LoadFromStore();
                Assert.Equal("", restarted.GetToken());
            }
        }
    }
}
