using Husk.Audio;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AudioTests : GameTest
    {
        [Fact]
        public void AFootstepIsMadeAtTheLengthAskedAndIsNotSilent()
        {
            // The figure's first footstep, as FigureDirector makes it.
            AudioClip clip = ProceduralAudio.Step("FigureStep0", 0.34f, 0.975f, 1.3f, 52f, 0.9f, 701);
            Assert.Equal(Mathf.CeilToInt(0.34f * 44100), clip.samples);
            Assert.Equal(1, clip.channels);
            Assert.Equal(44100, clip.frequency);
            Assert.InRange(clip.length, 0.34f, 0.3401f);

            var data = new float[clip.samples];
            Assert.True(clip.GetData(data, 0));
            float peak = 0f;
            foreach (float v in data) peak = Mathf.Max(peak, Mathf.Abs(v));
            Assert.InRange(peak, 0.05f, 1f);
            // The fade-in keeps the first sample silent, and the decay leaves the end near silence.
            Assert.Equal(0f, data[0]);
            Assert.InRange(Mathf.Abs(data[data.Length - 1]), 0f, 0.01f);
        }
    }
}
