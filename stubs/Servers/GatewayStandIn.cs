// Stand-in for the payment gateway's secure token service, which can't be had here: an HTTP
// listener on 127.0.0.1 that takes the token request form and answers "token=" with a new random
// token, or "error=" when the username or password differs from those that it was started with.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace QuickWebConnector.Stubs {
    public class GatewayStandIn {
        readonly HttpListener _listener = new HttpListener();

        public GatewayStandIn(int port, string username, string password) {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(() => {
                while (true) {
                    var context = _listener.GetContext();
                    // Parsed by hand: System.Web's parser would swap Mono's configuration for a web one
                    // and hide the host's connection string.
                    var fields = new Dictionary<string, string>();
                    foreach (var field in new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd().Split('&').Select(f => f.Split(new[] { '=' }, 2))) {
                        fields[Uri.UnescapeDataString(field[0])] = Uri.UnescapeDataString(field.Last());
                    }
                    Console.WriteLine("gateway request: " + string.Join(", ", fields.Select(f => f.Key + "=" + f.Value)));
                    string answer = "error=Invalid username or password";
                    if (fields.TryGetValue("username", out var user) && user == username && fields.TryGetValue("password", out var pass) && pass == password) {
                        LastToken = Guid.NewGuid().ToString("N");
                        answer = "token=" + LastToken;
                    }
                    Console.WriteLine("gateway answer: " + answer);
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The token that the last good request was given.
        /// </summary>
        public string LastToken { get; private set; }
    }
}
