using System;
using System.Web;
using QuickWebConnector.App_Code;
using Xunit;

namespace QuickWebConnector.Tests {
    public class UtilityTests {
        [Fact]
        public void Probe() {
            Assert.Equal("'a\\u0026b'", Microsoft.Security.Application.Encoder.JavaScriptEncode("a&b"));
        }
    }
}
