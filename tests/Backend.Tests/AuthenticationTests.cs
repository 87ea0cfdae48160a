/*
 * Exercises the Authentication service's account, password, two-factor, phone and tenant methods;
 * each call returns a result with a Success flag. Each test instance works in a new random tenant
 * with a random mobile number, and Dispose clears that tenant, so tests and runs do not share
 * accounts. The two-factor and phone-change tests read the code texted to a number through
 * TestServers.LastSmsCode and confirm it against the service. A tenant a test adds beyond its own
 * is cleared by that test itself.
 */
using System;
using VelroLor.Membership.Core.Service;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The membership jobs through the Authentication service, on the backend_test database and the SMS stand-in.
    /// </summary>
    public class AuthenticationTests : IDisposable
    {
        /// <summary>
        /// Nine characters with an uppercase letter and a digit, so it passes the rules checked in
        /// PasswordConfiguration_IsWhatRegisterEnforces.
        /// </summary>
        private const string Password = "Secret123";
        private readonly Authentication _authentication = new Authentication();
        /// <summary>
        /// Format "N" gives 32 hex digits without hyphens.
        /// </summary>
        private readonly string _tenant = "tenant-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Next's upper bound is exclusive, so seven digits from 1000000 to 9999998 follow +1555,
        /// for example +15551234567.
        /// </summary>
        private readonly string _mobile = "+1555" + new Random().Next(1000000, 9999999);

        public void Dispose()
        {
            // Clears only this tenant; ClearAllAndGetTenants checks that other tenants keep their
            // accounts.
            _authentication.ClearAll(_tenant);
        }

        [Fact]
        public void Register_StoresTheAccount_AndRefusesATakenUsernameOrABrokenRule()
        {
            // Registering with true as the last argument sets RequiresPasswordReset, which the
            // detail shows next.
            Assert.True(_authentication.Register(_tenant, "alice", Password, _mobile, true).Success);

            var detail = _authentication.GetDetail(_tenant, "alice");
            Assert.Equal(_mobile, detail.MobilePhoneNumber);
            Assert.True(detail.RequiresPasswordReset);
            // A taken username is refused. "short1A" has seven characters, one below the minimum
            // of 8, and the refused registration leaves no account behind.
            Assert.False(_authentication.Register(_tenant, "alice", Password, null, false).Success);
            Assert.False(_authentication.Register(_tenant, "bob", "short1A", null, false).Success);
            Assert.False(_authentication.GetDetail(_tenant, "bob").Success);
        }

        [Fact]
        public void Register_AcceptsTheSameUsernameInAnotherTenant()
        {
            // Dispose clears only _tenant, so this derived tenant is cleared in finally.
            var otherTenant = _tenant + "-other";
            _authentication.Register(_tenant, "alice", Password, null, false);
            try
            {
                Assert.True(_authentication.Register(otherTenant, "alice", Password, null, false).Success);
            }
            finally
            {
                _authentication.ClearAll(otherTenant);
            }
        }

        [Fact]
        public void Login_GivesTheDetails_AndFailsForAnUnknownUserOrAWrongPassword()
        {
            _authentication.Register(_tenant, "alice", Password, null, false);

            var detail = _authentication.Login(_tenant, "alice", Password, null);
            Assert.True(detail.Success);
            Assert.Equal("alice", detail.Username);
            Assert.Equal(_tenant, detail.Tenant);
            // A wrong password and an unknown username both fail.
            Assert.False(_authentication.Login(_tenant, "alice", "Wrong1234", null).Success);
            Assert.False(_authentication.Login(_tenant, "nobody", Password, null).Success);
        }

        [Fact]
        public void TwoFactor_TheTextedCodeGivesATokenThatLoginAccepts()
        {
            _authentication.Register(_tenant, "alice", Password, _mobile, false);
            // With a mobile number registered, login without a token fails and reports that
            // two-factor authentication is needed.
            var withoutToken = _authentication.Login(_tenant, "alice", Password, null);
            Assert.False(withoutToken.Success);
            Assert.True(withoutToken.RequiresTwoFactorAuthentication);

            Assert.True(_authentication.SendTwoFactorAuthenticationCode(_tenant, "alice").Success);
            var code = TestServers.LastSmsCode(_mobile);
            // The wrong code is tried first, and the right code must still be accepted afterwards.
            Assert.False(_authentication.ConfirmTwoFactorAuthenticationCode(_tenant, "alice", WrongCode(code)).Success);
            var confirmation = _authentication.ConfirmTwoFactorAuthenticationCode(_tenant, "alice", code);

            Assert.True(confirmation.Success);
            // Only the token from the confirmation is accepted; any other token fails.
            Assert.True(_authentication.Login(_tenant, "alice", Password, confirmation.Token).Success);
            Assert.False(_authentication.Login(_tenant, "alice", Password, "not-the-token").Success);
        }

        [Fact]
        public void SendTwoFactorAuthenticationCode_FailsWithoutAMobileNumber()
        {
            _authentication.Register(_tenant, "alice", Password, null, false);

            Assert.False(_authentication.SendTwoFactorAuthenticationCode(_tenant, "alice").Success);
        }

        [Fact]
        public void ChangeUsername_MovesTheAccount_AndRefusesATakenName()
        {
            _authentication.Register(_tenant, "alice", Password, null, false);
            _authentication.Register(_tenant, "bob", Password, null, false);

            // After the rename only the new name finds the account, and renaming onto the taken
            // name bob fails.
            Assert.True(_authentication.ChangeUsername(_tenant, "alice", "carol").Success);
            Assert.True(_authentication.Login(_tenant, "carol", Password, null).Success);
            Assert.False(_authentication.GetDetail(_tenant, "alice").Success);
            Assert.False(_authentication.ChangeUsername(_tenant, "carol", "bob").Success);
        }

        [Fact]
        public void ChangePassword_NeedsTheOldPassword_AndKeepsTheRules()
        {
            _authentication.Register(_tenant, "alice", Password, null, false);

            // A wrong old password fails, and "newer1234" fails for lacking an uppercase letter
            // even with the right old password.
            Assert.False(_authentication.ChangePassword(_tenant, "alice", "Wrong1234", "Newer1234").Success);
            Assert.False(_authentication.ChangePassword(_tenant, "alice", Password, "newer1234").Success);
            Assert.True(_authentication.ChangePassword(_tenant, "alice", Password, "Newer1234").Success);
            Assert.True(_authentication.Login(_tenant, "alice", "Newer1234", null).Success);
            // After the change the old password no longer logs in.
            Assert.False(_authentication.Login(_tenant, "alice", Password, null).Success);
        }

        [Fact]
        public void SetPassword_ReplacesThePassword_WithRequiresPasswordReset()
        {
            _authentication.Register(_tenant, "alice", Password, null, false);

            // SetPassword needs no old password. Its flag shows on the next login's detail, and
            // false clears it again.
            Assert.True(_authentication.SetPassword(_tenant, "alice", "Temporary1", true).Success);
            var detail = _authentication.Login(_tenant, "alice", "Temporary1", null);
            Assert.True(detail.RequiresPasswordReset);
            Assert.True(_authentication.SetPassword(_tenant, "alice", "Permanent1", false).Success);
            Assert.False(_authentication.GetDetail(_tenant, "alice").RequiresPasswordReset);
        }

        [Fact]
        public void CloseAndReopen_StopAndAllowLogin()
        {
            _authentication.Register(_tenant, "alice", Password, null, false);

            // A closed account shows IsAccountClosed and cannot log in until Reopen. Closing an
            // unknown username fails.
            Assert.True(_authentication.Close(_tenant, "alice").Success);
            Assert.True(_authentication.GetDetail(_tenant, "alice").IsAccountClosed);
            Assert.False(_authentication.Login(_tenant, "alice", Password, null).Success);
            Assert.True(_authentication.Reopen(_tenant, "alice").Success);
            Assert.True(_authentication.Login(_tenant, "alice", Password, null).Success);
            Assert.False(_authentication.Close(_tenant, "nobody").Success);
        }

        [Fact]
        public void ChangeMobilePhone_TheCodeTextedToTheNewNumberMakesItTheAccounts()
        {
            // Appending 9 gives a different number, so LastSmsCode reads the code texted to the
            // new number and not to the registered one.
            var newMobile = _mobile + "9";
            _authentication.Register(_tenant, "alice", Password, _mobile, false);

            Assert.True(_authentication.ChangeMobilePhoneRequest(_tenant, "alice", newMobile).Success);
            var code = TestServers.LastSmsCode(newMobile);
            // A wrong code leaves the registered number unchanged.
            Assert.False(_authentication.ChangeMobilePhoneConfirmCode(_tenant, "alice", WrongCode(code)).Success);
            Assert.Equal(_mobile, _authentication.GetDetail(_tenant, "alice").MobilePhoneNumber);
            Assert.True(_authentication.ChangeMobilePhoneConfirmCode(_tenant, "alice", code).Success);
            Assert.Equal(newMobile, _authentication.GetDetail(_tenant, "alice").MobilePhoneNumber);
        }

        [Fact]
        public void ClearAllAndGetTenants_RemoveOnlyTheTenantsAccounts()
        {
            var otherTenant = _tenant + "-other";
            _authentication.Register(_tenant, "alice", Password, null, false);
            _authentication.Register(_tenant, "bob", Password, null, false);
            _authentication.Register(otherTenant, "alice", Password, null, false);
            // The tenant appears in GetTenants once it has accounts and is gone after ClearAll,
            // while the other tenant's alice remains.
            Assert.Contains(_tenant, _authentication.GetTenants());

            Assert.True(_authentication.ClearAll(_tenant).Success);
            Assert.DoesNotContain(_tenant, _authentication.GetTenants());
            Assert.True(_authentication.GetDetail(otherTenant, "alice").Success);
            _authentication.ClearAll(otherTenant);
        }

        /// <summary>
        /// Each case breaks one rule: "Short1A" is 7 characters, "NoDigitsHere" has no digit and
        /// "nouppercase1" has no uppercase letter. "Exactly8" meets all three at the minimum
        /// length.
        /// </summary>
        [Theory]
        [InlineData("Short1A", false)]
        [InlineData("NoDigitsHere", false)]
        [InlineData("nouppercase1", false)]
        [InlineData("Exactly8", true)]
        public void PasswordConfiguration_IsWhatRegisterEnforces(string password, bool accepted)
        {
            var configuration = _authentication.GetPasswordConfiguration();
            Assert.Equal(8, configuration.MinimumLength);
            Assert.True(configuration.RequireDigit && configuration.RequireUppercase);

            Assert.Equal(accepted, _authentication.Register(_tenant, "alice", password, null, false).Success);
        }

        /// <summary>
        /// Returns a code that always differs from the given one: "000000", or "000001" when the
        /// real code is "000000".
        /// </summary>
        private static string WrongCode(string code)
        {
            return code == "000000" ? "000001" : "000000";
        }
    }
}
