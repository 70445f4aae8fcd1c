/*
 * Tests for Topazer over the simulated Topaz device. After Connect and AddJob, StartMeasureMode
 * gives one item with a result for each angle, named from the device information. The angles are
 * named by index when that information has no angle names. GetJobResult gives an empty result for
 * an empty name and null for a job not yet measured. Adding the same job again fails.
 */
using System.Linq;
using bradelio.Models;
using bradelio.Utils;
using Xunit;

namespace Tests.Client
{
    public class TopazerTests
    {
        [Fact]
        public void StartMeasureMode_ReturnsTheSampleAtEachAngle()
        {
            SampleFile.Use(SampleFile.Flat(0.5));
            var topazer = new Topazer();
            Assert.Equal((uint)Answer.OK, topazer.Connect());
            Assert.True(topazer.AddJob("job1", "job1"));

            MeasurementItem item = Assert.Single(topazer.StartMeasureMode("job1"));

            // The geometry names follow Info.Angles in the same order.
            Assert.Equal(topazer.Info.Angles, item.Ma9x.Select(g => g.Geometry));
            Assert.NotEmpty(item.Ma9x);
            foreach (GeometryResult result in item.Ma9x)
            {
                // A flat 50 % grey: Y = 50, so L* = 116 * 0.5^(1/3) - 16.
                Assert.Equal(76.07, result.Lab.L, 2);
                Assert.Equal(0, result.Lab.A, 2);
                Assert.Equal(0, result.Lab.B, 2);
                // 31 values: 400 to 700 nm every 10 nm, each one the flat 0.5 of the sample.
                Assert.Equal(Enumerable.Repeat(0.5f, 31), result.SpectralValues);
            }
        }

        [Fact]
        public void StartMeasureMode_WithoutAngleNames_NamesTheAnglesByIndex()
        {
            // Connected before the instrument was attached, so the device information has no angles.
            SampleFile.None();
            var topazer = new Topazer();
            topazer.Connect();
            SampleFile.Use(SampleFile.Flat(0.5));
            // The inner device is connected directly, so Topazer's own Connect does not run again
            // and its device information still has no angles.
            topazer.Device.connect();
            Assert.True(topazer.AddJob("job3", "job3"));

            MeasurementItem item = Assert.Single(topazer.StartMeasureMode("job3"));

            // Three results, one for each angle of the simulated device, named by position.
            Assert.Equal(new[] { "0", "1", "2" }, item.Ma9x.Select(g => g.Geometry));
        }

        [Fact]
        public void GetJobResult_GivesNothingForAnEmptyNameOrAJobNotYetMeasured()
        {
            SampleFile.Use(SampleFile.Flat(0.5));
            var topazer = new Topazer();
            topazer.Connect();
            topazer.AddJob("job2", "job2");

            // An empty name gives an empty result, while a known but unmeasured job gives null.
            Assert.Empty(topazer.GetJobResult(""));
            Assert.Null(topazer.GetJobResult("job2"));
            Assert.False(topazer.AddJob("job2", "job2"));
        }
    }
}
