/*
 * Posts PatternRecognition against one frame with a cross at (400, 300) and checks the reply's
 * pixel X and its single mark.
 */
using Cimetrix.CimControlFramework.Notifications;
using Xunit;

namespace Alignment.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void PatternRecognitionAnswersTheMarkCentre()
        {
            using (Host host = new Host(frames: Host.Frame((400, 300))))
            {
                Response r = host.Post("PatternRecognition", "MarkInfo", Host.Json(Host.Mark()));
                Assert.Equal(ResponseCode.Succeeded, r.Code);
                Assert.Equal("400", r.Parameters["PixX"]);
                Assert.Equal("1", r.Parameters["MarkNo"]);
            }
        }
    }
}
