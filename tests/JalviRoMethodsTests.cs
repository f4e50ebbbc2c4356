/*
 * Runs JalviRoMethods against the in-process coupon service, so the request signing, the JSON
 * round trip and the order of the verify, serve and return calls are all checked over real HTTP.
 * xUnit builds a new instance for each test, so the constructor starts a fresh service with empty
 * coupon states on a new port and points Init at it. Dispose undoes the OnLog subscription and
 * closes the listener, so later tests neither log into an old list nor share a port.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using CouponService;
using JalviRo;
using Xunit;

namespace JalviRo.Tests
{
    // JalviRoMethods keeps its settings and OnLog in statics, so every test that calls Init
    // belongs to this one collection and none runs in parallel with another.
    [Collection("JalviRoMethods")]
    public class JalviRoMethodsTests : IDisposable
    {
        /// <summary>
        /// Collects every OnLog line of the current test, so tests can assert on what
        /// JalviRoMethods reported.
        /// </summary>
        private readonly List<string> log = new List<string>();
        private readonly Service service;

        public JalviRoMethodsTests()
        {
            string server = "http://127.0.0.1:" + FreePort();
            service = new Service(server + "/");
            JalviRoMethods.Init("secret-1", "desk-1", server, "/coupons/verify", "/coupons/serve", "/coupons/return");
            JalviRoMethods.OnLog += log.Add;
        }

        public void Dispose()
        {
            JalviRoMethods.OnLog -= log.Add;
            service.Stop();
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused port; stopping the probe releases it so
        /// the service can take it a moment later.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static Response Verify(string card, bool force = false)
        {
            var check = new[] { new JalviRoCheck { name = "Soup", category = "food", total = 12.50m }, new JalviRoCheck { name = "Beer", category = "bar", total = 6.00m } };
            // The 18.50 total equals 12.50 plus 6.00, the sum of the check lines, so the discount
            // is computed on a total the lines agree with.
            return JalviRoMethods.VerifyCoupon(card, "Anna", DateTime.Now, DateTime.Now.AddHours(-1), 2, 18.50m, check, force);
        }

        private static void AssertRefused(Response response, string status, bool canBeForced = false)
        {
            // Only the first error is checked, which is where the service puts its single refusal.
            Assert.False(response.Success);
            Assert.Equal(status, response.errors[0].status);
            Assert.Equal(canBeForced, response.errors[0].can_be_forced);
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
            // Init is called again with a port that nothing listens on, replacing the
            // constructor's settings, so the call fails at the transport level instead of getting
            // an HTTP error.
            JalviRoMethods.Init("secret-1", "desk-1", "http://127.0.0.1:" + FreePort(), "/coupons/verify", "/coupons/serve", "/coupons/return");

            Assert.Null(JalviRoMethods.RefundCoupon("1001"));
            Assert.Contains(log, line => line.Contains("WebException"));
        }

        [Fact]
        public void Verify_ReturnsTheCardsDiscountOnTheTotal()
        {
            var response = Verify("1002");

            Assert.True(response.Success);
            // If card 1002 is a quarter off, 18.50 gives 4.625, which becomes 4.63 only when the
            // midpoint rounds away from zero, as the service does; banker's rounding would give
            // 4.62.
            Assert.Equal(4.63m, response.data.attributes.discount_sum);
            Assert.Equal("A quarter off", response.data.attributes.description);
            Assert.Contains(log, line => line.StartsWith("Request: "));
            Assert.Contains(log, line => line.StartsWith("Response: "));
        }

        [Fact]
        public void Verify_AgainIsRefusedUntilForced()
        {
            Assert.True(Verify("1001").Success);

            // The second unforced verify finds the card already verified and gets a 409 flagged as
            // forceable; the forced one then succeeds.
            AssertRefused(Verify("1001"), "409", canBeForced: true);
            Assert.True(Verify("1001", force: true).Success);
        }

        [Fact]
        public void Serve_NeedsAVerifiedCoupon()
        {
            Verify("1001");

            Assert.True(JalviRoMethods.ServeCoupon("1001", DateTime.Now, DateTime.Now).Success);
            // Card 1002 was never verified in this test's fresh service, so serving it is refused.
            AssertRefused(JalviRoMethods.ServeCoupon("1002", DateTime.Now, DateTime.Now), "409");
        }

        [Fact]
        public void Refund_NeedsAServedCoupon()
        {
            Verify("1001");
            JalviRoMethods.ServeCoupon("1001", DateTime.Now, DateTime.Now);

            Assert.True(JalviRoMethods.RefundCoupon("1001").Success);
            // Card 1002 was never served, so returning it is refused with 409.
            AssertRefused(JalviRoMethods.RefundCoupon("1002"), "409");
        }
    }
}
