/*
 * Serialises Inverse3 kinematic Parameters as one indented JSON object holding a pantograph object
 * and frame0, frame1 and frameP objects. Write opens the outer object and writes each property
 * name, then a helper emits the nested object's start, numeric fields and end. Because of this
 * split, the writer must sit right after a property name whenever a helper runs.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Devices
{
    using Valvalix.IO;
    using static Inverse3.Kinematics;
    using Runtime.Kinematics;
    using Newtonsoft.Json;

    internal class Inverse3ParametersJsonWriter : IStreamWriter<Parameters>
    {
        private void WritePantographOffsets(JsonWriter jsonWriter, PantographOffsets p)
        {
            jsonWriter.WriteStartObject();

            // These names match the keys the JSON reader looks up; it finds them by name, not by
            // position.
            jsonWriter.WritePropertyName("ap");
            jsonWriter.WriteValue(p.ap);

            jsonWriter.WritePropertyName("l1");
            jsonWriter.WriteValue(p.l1);

            jsonWriter.WritePropertyName("L1");
            jsonWriter.WriteValue(p.L1);

            jsonWriter.WritePropertyName("l2");
            jsonWriter.WriteValue(p.l2);

            jsonWriter.WritePropertyName("L2");
            jsonWriter.WriteValue(p.L2);

            jsonWriter.WriteEndObject();
        }

        /// <summary>
        /// Writes d, a, theta and alpha, the same four keys used for every frame entry.
        /// </summary>
        private void WriteFrameOffsets(JsonWriter jsonWriter, FrameOffsets f)
        {
            jsonWriter.WriteStartObject();

            jsonWriter.WritePropertyName("d");
            jsonWriter.WriteValue(f.d);

            jsonWriter.WritePropertyName("a");
            jsonWriter.WriteValue(f.a);
            
            jsonWriter.WritePropertyName("theta");
            jsonWriter.WriteValue(f.theta);
            
            jsonWriter.WritePropertyName("alpha");
            jsonWriter.WriteValue(f.alpha);

            jsonWriter.WriteEndObject();
        }

        /// <summary>
        /// Disposing the writers flushes the JSON and also closes the caller's stream.
        /// </summary>
        public void Write(in Inverse3.Kinematics.Parameters parameters, in Stream stream)
        {
            using (var sw = new StreamWriter(stream))
            using (var jsonWriter = new Newtonsoft.Json.JsonTextWriter(sw))
            {
                // Two spaces per nesting level; with Indented formatting each property lands on
                // its own line.
                jsonWriter.Indentation = 2;
                jsonWriter.IndentChar = ' ';
                jsonWriter.Formatting = Formatting.Indented;

                jsonWriter.WriteStartObject();

                jsonWriter.WritePropertyName("pantograph");
                WritePantographOffsets(jsonWriter, parameters.pantograph);
                
                jsonWriter.WritePropertyName("frame0");
                WriteFrameOffsets(jsonWriter, parameters.frame0);

                jsonWriter.WritePropertyName("frame1");
                WriteFrameOffsets(jsonWriter, parameters.frame1);

                jsonWriter.WritePropertyName("frameP");
                WriteFrameOffsets(jsonWriter, parameters.frameP);

                jsonWriter.WriteEndObject();
            }
        }
        
    }

}
