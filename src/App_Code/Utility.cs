/*
 * Sends a payment hand-off request and returns the hand-off URL. BuildParametersRequest turns a
 * CreatePaymentRequest and configured values into a form-encoded body, and EvaluateParameters
 * supplies any custom key=value pairs for it. MakePaymentRequest adds credentials to that body,
 * posts it to the token endpoint, and reads the single-use token out of the reply. It then builds
 * the hand-off URL around that token and throws if the reply reports an error. GetIP and
 * GetAnswerFileDescription are separate helpers, for the current request's client address and a
 * wizard session's description.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Globalization;
using System.Net;
using System.Web;
using Intelledox.QAWizard;
using System.Linq;

namespace QuickWebConnector.App_Code
{
    public class Utility
    {
        #region Hand Off Generation
        /// <summary>
        /// The four leading parameters are always written, so returnUrl, supplierBusinessCode and
        /// serverReturnUrl must be non-null, since Uri.EscapeDataString throws on null.
        /// requestPaymentId is appended without escaping, exactly as given.
        /// </summary>
        public static string BuildParametersRequest(CreatePaymentRequest createPaymentRequest, string requestPaymentId, string supplierBusinessCode, string returnUrl, string serverReturnUrl)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("returnUrl=");
            sb.Append(Uri.EscapeDataString(returnUrl));

            sb.Append("&supplierBusinessCode=");
            sb.Append(Uri.EscapeDataString(supplierBusinessCode));

            sb.Append("&serverReturnUrl=");
            sb.Append(Uri.EscapeDataString(serverReturnUrl));

            sb.Append("&customRequestPaymentId=");
            sb.Append(requestPaymentId);

            if (!string.IsNullOrEmpty(createPaymentRequest.CurrencyCode))
            {
                sb.Append("&currencyCode=" + Uri.EscapeDataString(createPaymentRequest.CurrencyCode));
            }

            if (!string.IsNullOrEmpty(createPaymentRequest.PrincipalAmount.ToString()))
            {
                // Zero means "no amount" here. Invariant culture fixes the decimal point: 12.5m
                // gives "&principalAmount=12.5" even on a server whose culture writes "12,5".
                if (createPaymentRequest.PrincipalAmount != 0)
                {
                    sb.Append("&principalAmount=" + createPaymentRequest.PrincipalAmount.ToString(CultureInfo.InvariantCulture));
                }
            }

            if (!string.IsNullOrEmpty(createPaymentRequest.PaymentReference))
            {
                sb.Append("&paymentReference=" + Uri.EscapeDataString(createPaymentRequest.PaymentReference));
            }

            if (!string.IsNullOrEmpty(createPaymentRequest.CustomerReferenceNumber))
            {
                sb.Append("&customerReferenceNumber=" + Uri.EscapeDataString(createPaymentRequest.CustomerReferenceNumber));
            }

            if (!string.IsNullOrEmpty(createPaymentRequest.CancelUrl))
            {
                sb.Append("&cancelUrl=" + Uri.EscapeDataString(createPaymentRequest.CancelUrl));
            }


            if (!string.IsNullOrEmpty(createPaymentRequest.ErrorEmailToAddress))
            {
                sb.Append("&errorEmailToAddress=" + Uri.EscapeDataString(createPaymentRequest.ErrorEmailToAddress));
            }


            if (!string.IsNullOrEmpty(createPaymentRequest.AccountType))
            {
                sb.Append("&accountType=" + Uri.EscapeDataString(createPaymentRequest.AccountType));
            }

            if (!string.IsNullOrEmpty(createPaymentRequest.RegisterPaymentAccount))
            {
                sb.Append("&registerPaymentAccount=" + Uri.EscapeDataString(createPaymentRequest.RegisterPaymentAccount));
            }

            if (!string.IsNullOrEmpty(createPaymentRequest.CustomField))
            {
                // Custom pairs come after the standard ones and are escaped on both sides: the
                // line "ref = A B" gives "&ref=A%20B". Their keys are not checked against the
                // standard parameter names.
                foreach (var sParam in EvaluateParameters(createPaymentRequest.CustomField))
                {
                    sb.Append("&" + Uri.EscapeDataString(sParam.Key) + "=" + Uri.EscapeDataString(sParam.Value));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Expects the body from BuildParametersRequest. It returns the hand-off URL and passes the
        /// token back through singleUseToken.
        /// </summary>
        public static string MakePaymentRequest(string secureTokenRequestUrl, string baseHandOffUrl, string communityCode, string tokenRequest, string proxyHost, string proxyPort, string username, string password, out string singleUseToken)
        {
            // These ServicePointManager settings are process-wide, so they also affect every later
            // outgoing request in the application.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(secureTokenRequestUrl.TrimEnd('/'));
            webRequest.KeepAlive = false;
            webRequest.Method = "POST";
            webRequest.Timeout = 60 * 1000;
            webRequest.ContentType = "application/x-www-form-urlencoded; charset=" + Encoding.UTF8.WebName;

            // Credentials are added after the caller's body, so they never need to be part of what
            // BuildParametersRequest builds. A null username or password throws here.
            tokenRequest = tokenRequest + "&username=" + Uri.EscapeDataString(username) + "&password=" + Uri.EscapeDataString(password);

            byte[] bytes = Encoding.UTF8.GetBytes(tokenRequest);

            // A proxy is used only when both host and port are non-empty. A non-numeric port makes
            // Convert.ToInt32 throw a FormatException.
            if (proxyHost.Length > 0 && proxyPort.Length > 0)
            {
                WebProxy myProxy = new WebProxy(proxyHost, Convert.ToInt32(proxyPort));
                myProxy.UseDefaultCredentials = true;
                myProxy.BypassProxyOnLocal = true;
                webRequest.Proxy = myProxy;
            }

            Stream requestStream = webRequest.GetRequestStream();
            requestStream.Write(bytes, 0, bytes.Length);
            requestStream.Close();
            // GetResponse throws a WebException for a non-success HTTP status, so the parsing
            // below only runs on a success reply.
            WebResponse response = webRequest.GetResponse();

            string source = string.Empty;
            using (Stream stream = response.GetResponseStream())
            {
                source = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }

            // The reply is read as &-separated pairs. Splitting on '=' with a limit of 2 keeps
            // values that contain '=' whole: "token=ab=&x=1" gives the token "ab=".
            string[] values = source.Split(new[] { '&' });
            string uuid = String.Empty;

            for (int i = 0; i < values.Length; i++)
            {
                string[] prop = values[i].Split(new[] { '=' }, 2);
                // If several token pairs appear, the last one wins. An error pair throws even if a
                // token was already read. With neither, the token stays empty and the URL carries
                // "token=".
                if ("token".Equals(prop[0]))
                {
                    uuid = prop[1];
                }
                else if ("error".Equals(prop[0]))
                {
                    throw new Exception("Token error: '" + prop[1] + "'");
                }
            }

            singleUseToken = uuid;  // set out

            // HttpUtility.UrlEncode writes a space as '+', unlike the %20 from
            // Uri.EscapeDataString used in the body.
            return baseHandOffUrl.TrimEnd('/') + "?communityCode=" + HttpUtility.UrlEncode(communityCode) + "&token=" + HttpUtility.UrlEncode(uuid);
        }

        /// <summary>
        /// Splitting on both CR and LF and dropping empty pieces means CRLF, LF or blank lines make
        /// no empty entries. Lines without '=' are skipped. The key is the text before the first
        /// '=' and the value is everything after it, both trimmed: "a = b=c" gives key "a", value
        /// "b=c". A repeated key keeps its last value, and null input throws.
        /// </summary>
        public static Dictionary<string, string> EvaluateParameters(string processedParams)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();

            foreach (var sParam in processedParams.Split(new string[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!string.IsNullOrEmpty(sParam) && sParam.Contains('='))
                {
                    string paramKey = sParam.Substring(0, sParam.IndexOf('=')).Trim();
                    string paramValue = sParam.Substring(sParam.IndexOf('=') + 1, sParam.Length - sParam.IndexOf('=') - 1).Trim();
                    parameters[paramKey] = paramValue;
                }
            }

            return parameters;
        }
        #endregion Hand Off Generation

        public static string GetIP()
        {
            string ip = System.Web.HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];

            if (string.IsNullOrEmpty(ip))
            {
                ip = System.Web.HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];
            }
            else if (ip.Split(':').Length == 2)
            {
                ip = ip.Split(':')[0];
            }

            return ip;
        }

        /// <summary>
        /// Falls back to the model's Name when no in-progress file name template is set. Otherwise
        /// it passes that template, the session and the Name to
        /// AnswerExpressionBuilder.EvaluateValidReferences and returns its result.
        /// </summary>
        public static string GetAnswerFileDescription(WizardSession wizard)
        {
            if (string.IsNullOrEmpty(wizard.WizardModel.DefaultInProgressFileName))
            {
                return wizard.WizardModel.Name;
            }
            return AnswerExpressionBuilder.EvaluateValidReferences(
                wizard.WizardModel.DefaultInProgressFileName,
                wizard, null, wizard.WizardModel.Name, false);
        }
    }
}
