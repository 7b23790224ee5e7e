using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.Admin
{
    [Collection("Static state")]
    public partial class AdminTests : IClassFixture<AdminService>, IDisposable
    {
        private readonly AdminService mService;
        private readonly Callbacks mHeard = new Callbacks();
        private readonly IAdminClientService mAdmin;

        /// <summary>Each test runs as an admin client of its own, connected and signed in.</summary>
        public AdminTests(AdminService service)
        {
            mService = service;
            mAdmin = service.NewAdmin(mHeard);
            Assert.Equal(AuthenticationResult.Success, mAdmin.AdminLogIn("superuser", AdminService.Password, null));
        }

        private readonly List<ICommunicationObject> mOpened = new List<ICommunicationObject>();

        /// <summary>A session of the test's own, aborted when the test ends.</summary>
        private T Own<T>(T channel)
        {
            mOpened.Add((ICommunicationObject)channel);
            return channel;
        }

        public void Dispose() => mOpened.Concat(new[] { (ICommunicationObject)mAdmin }).ToList().ForEach(c => c.Abort());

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
