/*
 * Holds a video stream's codec, resolution and encoder name as strings, read and written under the
 * same three keys.
 */
using System.Text.Json.Nodes;

namespace McfSdkLib.Session.Packet.Streaming
{
    internal class VideoConfigureOption
    {
        private const string VideoCodecKey = "VC";
        private const string VideoResolutionKey = "VR";
        private const string VideoEncoderNameKey = "VE";

        public string Codec { get; set; }
        public string Resolution { get; set; }
        public string EncoderName { get; set; }

        internal static VideoConfigureOption FromJson(JsonObject json)
        {
            // The ! operator only silences warnings; a missing key still throws on ToString, while
            // a string node returns its text unquoted.
            return new VideoConfigureOption()
            {
                Codec = json[VideoCodecKey]!.ToString(),
                Resolution = json[VideoResolutionKey]!.ToString(),
                EncoderName = json[VideoEncoderNameKey]!.ToString(),
            };
        }

        internal JsonObject ToJson()
        {
            // Strings convert implicitly to JSON nodes, and a null property becomes a null node.
            return new JsonObject
            {
                [VideoCodecKey] = Codec,
                [VideoResolutionKey] = Resolution,
                [VideoEncoderNameKey] = EncoderName
            };
        }
    }
}
