/*
 * Tests for Utility. GetIP runs in its own application domain with a hand-built worker request,
 * which supplies a fixed remote address and an optional X-Forwarded-For header. The domain's
 * result is passed back through domain data. BuildParametersRequest is checked for parameter
 * order, omitted empty values and parsed custom fields.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using QuickWebConnector.App_Code;
using Xunit;

namespace QuickWebConnector.Tests {
    public class UtilityTests {
        /// <summary>
        /// Each HttpContext built from this request sees the fixed remote address and, when given,
        /// one X-Forwarded-For header.
        /// </summary>
        class Request : SimpleWorkerRequest {
            readonly string _forwardedFor;

            public Request(string forwardedFor) : base("/", "/", "default.aspx", "", new StringWriter()) {
                _forwardedFor = forwardedFor;
            }

            public override string GetRemoteAddress() {
                return "192.0.2.10";
            }

            public override string[][] GetUnknownRequestHeaders() {
                // A null value gives no unknown headers at all, so GetIP must fall back to the
                // remote address.
                return _forwardedFor == null ? new string[0][] : new[] { new[] { "X-Forwarded-For", _forwardedFor } };
            }
        }

        /// <summary>
        /// Runs in an application domain of its own: under Mono, System.Web swaps the configuration
        /// of the domain that it starts in, which would hide the connection string from other tests.
        /// </summary>
        [Fact]
        public void GetIPPrefersTheForwardedForAddressWithoutItsPort() {
            // The new domain copies this domain's setup, so it reads the same configuration file.
            var domain = AppDomain.CreateDomain("web", null, AppDomain.CurrentDomain.SetupInformation);
            try {
                domain.DoCallBack(GetIPWithAndWithoutForwardedFor);
                // The forwarded address comes first with its ":5123" port stripped; without the
                // header, the remote address is returned.
                Assert.Equal("203.0.113.7 192.0.2.10", domain.GetData("ips"));
            }
            finally {
                AppDomain.Unload(domain);
            }
        }

        static void GetIPWithAndWithoutForwardedFor() {
            // HttpContext.Current is replaced before each call because GetIP reads the current
            // context.
            HttpContext.Current = new HttpContext(new Request("203.0.113.7:5123"));
            string forwarded = Utility.GetIP();
            HttpContext.Current = new HttpContext(new Request(null));
            AppDomain.CurrentDomain.SetData("ips", forwarded + " " + Utility.GetIP());
        }

        [Fact]
        public void BuildParametersRequestAddsCustomFieldsAndLeavesOutEmptyOptionalValues() {
            // The empty PaymentReference is left out. In the custom fields, spaces around '=' are
            // trimmed and the blank line between "\r\n" and "\n" is skipped.
            var request = new CreatePaymentRequest {
                PrincipalAmount = 12.5m,
                PaymentReference = "",
                CustomerReferenceNumber = "C-1",
                CustomField = "colour = red\r\n\nsize=L"
            };
            // Fixed parameters come first, then the amount (12.5m prints as "12.5"), the customer
            // reference, and the custom fields last.
            Assert.Equal("returnUrl=https%3A%2F%2Fr&supplierBusinessCode=SUP&serverReturnUrl=https%3A%2F%2Fs&customRequestPaymentId=ID"
                + "&principalAmount=12.5&customerReferenceNumber=C-1&colour=red&size=L",
                Utility.BuildParametersRequest(request, "ID", "SUP", "https://r", "https://s"));
        }
    }
}
