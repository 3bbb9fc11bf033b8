namespace McfSdkLib.Stream.Frames
{
    /// <summary>
    /// 오디오 프레임의 포맷을 나타냅니다.
    /// </summary>
    public readonly struct AudioFrameFormat
    {
        /// <summary>
        /// 1초당 샘플링 횟수 (Hz)입니다.
        /// </summary>
        public int SampleRate { get; }

        /// <summary>
        /// 샘플링 하나 당 비트 수입니다.
        /// </summary>
        public int BitPerSample { get; }

        /// <summary>
        /// 채널 개수
        /// </summary>
        public int Channels { get; }

        /// <summary>
        /// 1초 당 바이트 수
        /// </summary>
        public int BytesPerSecond { get; }

        public AudioFrameFormat(int sampleRate, int bitPerSample, int channels)
        {
            SampleRate = sampleRate;
            BitPerSample = bitPerSample;
            Channels = channels;

            // Bits become bytes before the channel count is applied. For 48000 Hz, 16 bits and 2
            // channels, 48000*16/8*2 = 192000. Integer division drops partial bytes.
            BytesPerSecond = sampleRate * bitPerSample / 8 * channels;
        }
    }
}
