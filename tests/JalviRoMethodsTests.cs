using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using JalviRo;
using Xunit;

namespace JalviRo.Tests
{
    // JalviRoMethods keeps its settings and OnLog in statics, so every test that calls Init
    // belongs to this one collection and none runs in parallel with another.
    [Collection("JalviRoMethods")]
    public class JalviRoMethodsTests : IDisposable
    {
        private readonly List<string> log = new List<string>();

        public JalviRoMethodsTests()
        {
            JalviRoMethods.OnLog += log.Add;
        }

        public void Dispose()
        {
            JalviRoMethods.OnLog -= log.Add;
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void HashHMACHex_KeysHmacSha256WithTheKeysDigest()
        {
            // Computed with python: hmac.new(sha256(b"secret-1").digest(), message, sha256).hexdigest()
            Assert.Equal("4d2d5d4d4e2e84b5d37441703d66f667cdf8a843ce538e66ce727f6d6c038f7f",
                JalviRoMethods.HashHMACHex("secret-1", "1700000000_/coupons/verify_{}"));
        }

        [Fact]
        public void NoReply_ReturnsNullAndLogsTheException()
        {
            JalviRoMethods.Init("secret-1", "desk-1", "http://127.0.0.1:" + FreePort(), "/coupons/verify", "/coupons/serve", "/coupons/return");

            Assert.Null(JalviRoMethods.RefundCoupon("1001"));
            Assert.Contains(log, line => line.Contains("WebException"));
        }
    }
}
