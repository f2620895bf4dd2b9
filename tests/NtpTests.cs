/*
 * Checks TimeHelper's parsing of timestamps from file names and NTPServerRequest's time lookup.
 * The network tests rely on CloudHost.StandIn answering NTP on localhost. The second test switches
 * the answers off inside try/finally, so later tests find them switched on again.
 */
using System;
using Quatetec.Util;
using Xunit;

namespace Security.Tests
{
    public class NtpTests
    {
        [Fact]
        public void TimestampIsTheTenCharactersAfterTheLastUnderscoreOfTheFileName()
        {
            Assert.Equal(1700000000L, TimeHelper.GetTimestampFromFilename("Home_1700000000.entries"));
            // Two non-digits among the ten characters give null, not a partial number.
            Assert.Null(TimeHelper.GetTimestampFromFilename("Home_17000000xy.entries"));
            Assert.Null(TimeHelper.GetTimestampFromFilename("Home_Backup_x.entries"));
        }

        [Fact]
        public void NetworkTimeIsTheServersTime()
        {
            // The stand-in answers NTP on 127.0.0.1:123 with this machine's clock.
            Assert.NotNull(CloudHost.StandIn);
            // The first argument is the value returned when no server answers. Here the server
            // answers, so the time must be UTC and within three seconds of this clock.
            DateTime tNet = NTPServerRequest.GetNetworkTime(default, "localhost");
            Assert.Equal(DateTimeKind.Utc, tNet.Kind);
            Assert.InRange(tNet, DateTime.UtcNow.AddSeconds(-3), DateTime.UtcNow.AddSeconds(3));
        }

        [Fact]
        public void WithoutAnsweringServerDefaultAndThenDeviceClock()
        {
            DateTime tDefault = new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Utc);
            Assert.NotNull(CloudHost.StandIn);
            CloudStandIn.StandIn.NtpAnswers = false;
            try
            {
                // With no answer, the passed default comes back unchanged.
                Assert.Equal(tDefault, NTPServerRequest.GetNetworkTime(tDefault, "localhost"));
            }
            finally
            {
                CloudStandIn.StandIn.NtpAnswers = true;
            }
            // Get gives the servers' time (localhost for the tests, see TestHost) or, when none
            // answers, the device clock.
            Assert.InRange(NTPServerRequest.Get(), DateTime.UtcNow.AddSeconds(-1), DateTime.UtcNow.AddSeconds(1));
        }
    }
}
