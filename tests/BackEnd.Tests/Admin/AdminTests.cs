using System;
using System.ServiceModel;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.Admin
{
    [Collection("Static state")]
    public partial class AdminTests : IClassFixture<AdminService>
    {
        private readonly AdminService mService;

        public AdminTests(AdminService service)
        {
            mService = service;
        }

        private static CustomFault Fault(Action call) => Assert.Throws<FaultException<CustomFault>>(call).Detail;

        [Fact]
        public void SignInRenewsTheFirstPasswordAndChecksNewOnes()
        {
            Assert.Equal((AuthenticationResult.SuccessRenewalPeriodExpired, AuthenticationResult.Success), mService.FirstSignIn);
            var admin = mService.SignedIn();
            Assert.Equal(mService.SuperuserId, admin.AdminLogInCheck());
            admin.AdminLogOut();
            Assert.Equal(ConditionCodes.EmployeeNotLoggedIn, Fault(() => admin.AdminLogInCheck()).Condition.Condition);
            Assert.Equal(AuthenticationResult.InvalidCredentials, admin.AdminLogIn("superuser", "superuser", null));
            Assert.Equal(AuthenticationResult.NewPasswordTooShort, admin.AdminLogIn("superuser", AdminService.Password, "abc"));
            Assert.Equal(AuthenticationResult.OldPasswordIsNew, admin.AdminLogIn("superuser", AdminService.Password, AdminService.Password));
            Assert.Equal(ConditionCodes.EmployeeNotLoggedIn, Fault(() => admin.AdminLogInCheck()).Condition.Condition);
            Assert.Equal(AuthenticationResult.Success, admin.AdminLogIn("superuser", AdminService.Password, null));
            Assert.Equal(mService.SuperuserId, admin.AdminLogInCheck());
        }
    }
}
