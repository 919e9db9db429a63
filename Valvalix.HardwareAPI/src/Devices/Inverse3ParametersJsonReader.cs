/*
 * Parses a JSON document into Inverse3 kinematic Parameters. Read loads the whole stream as one
 * object, then hands the pantograph object and the frame0, frame1 and frameP objects to two
 * helpers that turn each named number into a double. The key names match what the JSON writer
 * emits, so its output reads back here.
 */
using System.IO;

using Newtonsoft.Json.Linq;

namespace Valvalix.HardwareAPI.Devices
{
    using Valvalix.IO;
    using static Inverse3.Kinematics;
    using Runtime.Kinematics;
    using System;

    internal class Inverse3ParametersJsonReader : IStreamReader<Parameters>
    {
        /// <summary>
        /// Keys are case-sensitive, so l1 and L1 are separate entries; a missing key casts to null
        /// and the later Value access throws.
        /// </summary>
        private PantographOffsets ReadPantographOffsets(JObject pantographOffsetsObject)
        {
            var ap = (JValue)pantographOffsetsObject["ap"];
            var l1 = (JValue)pantographOffsetsObject["l1"];
            var L1 = (JValue)pantographOffsetsObject["L1"];
            var l2 = (JValue)pantographOffsetsObject["l2"];
            var L2 = (JValue)pantographOffsetsObject["L2"];

            // Convert.ToDouble accepts both integer and floating JSON numbers, so a value written
            // as 2 reads back as 2.0.
            return new PantographOffsets
            {
                ap = Convert.ToDouble(ap.Value),
                l1 = Convert.ToDouble(l1.Value),
                L1 = Convert.ToDouble(L1.Value),
                l2 = Convert.ToDouble(l2.Value),
                L2 = Convert.ToDouble(L2.Value)
            };
        }

        private FrameOffsets ReadFrameOffsets(JObject frameOffsetsObject)
        {
            var d = (JValue)frameOffsetsObject["d"];
            var a = (JValue)frameOffsetsObject["a"];
            var theta = (JValue)frameOffsetsObject["theta"];
            var alpha = (JValue)frameOffsetsObject["alpha"];

            return new FrameOffsets
            {
                d = Convert.ToDouble(d.Value),
                a = Convert.ToDouble(a.Value),
                theta = Convert.ToDouble(theta.Value),
                alpha = Convert.ToDouble(alpha.Value)
            };
        }

        /// <summary>
        /// Disposing the StreamReader also closes the caller's stream, so the stream cannot be
        /// reused after this call.
        /// </summary>
        public Inverse3.Kinematics.Parameters Read(in Stream stream)
        {
            // Left unassigned here; the compiler accepts the return only because all four fields
            // are set below.
            Inverse3.Kinematics.Parameters parameters;

            using (var sr = new StreamReader(stream))
            using (var jsonReader = new Newtonsoft.Json.JsonTextReader(sr))
            {
                // The top-level token must be a JSON object; an array or a scalar makes this cast
                // throw.
                var root = (JObject)Newtonsoft.Json.Linq.JToken.ReadFrom(jsonReader);

                var pantographOffsetsObject = (JObject)root["pantograph"];
                parameters.pantograph = ReadPantographOffsets(pantographOffsetsObject);

                var frame0OffsetsObject = (JObject)root["frame0"];
                parameters.frame0 = ReadFrameOffsets(frame0OffsetsObject);

                var frame1OffsetsObject = (JObject)root["frame1"];
                parameters.frame1 = ReadFrameOffsets(frame1OffsetsObject);

                var frameOffsetsObject = (JObject)root["frameP"];
                parameters.frameP = ReadFrameOffsets(frameOffsetsObject);
            }

            return parameters;
        }

    }
}
