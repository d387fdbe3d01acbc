using System;
using Welrovan.Quatrix;
using Welrovan.Quatrix.Enumeration;
using Xunit;

namespace Welrovan.Tests
{
    [Collection("service")]
    public class SessionTests
    {
        readonly ServiceFixture service;

        public SessionTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void PlainAccountSignsInAndOut()
        {
            var api = service.SignIn();
            Assert.Equal(SessionStatus.loggedIn, api.Status);
            Assert.Equal(2303, api.Profile.operations);
            api.Logout();
            Assert.Equal(SessionStatus.loggedOut, api.Status);
        }
    }
}
