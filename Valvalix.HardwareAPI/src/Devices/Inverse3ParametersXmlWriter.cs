/*
 * Fills the IStreamWriter<Parameters> contract for XML output; Write throws
 * NotImplementedException whatever parameters and stream it receives.
 */
using System;
using System.IO;

namespace Valvalix.HardwareAPI.Devices
{
    using Valvalix.IO;
    using static Inverse3.Kinematics;

    internal class Inverse3ParametersXmlWriter : IStreamWriter<Parameters>
    {
        public void Write(in Parameters parameters, in Stream stream)
        {
            throw new NotImplementedException();
        }
        
    }
}
