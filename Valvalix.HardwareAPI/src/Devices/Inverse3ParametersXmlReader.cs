/*
 * Fills the IStreamReader<Parameters> contract for XML input; Read throws NotImplementedException
 * for every stream passed in.
 */
using System;
using System.IO;

namespace Valvalix.HardwareAPI.Devices
{
    using Valvalix.IO;
    using static Inverse3.Kinematics;

    internal class Inverse3ParametersXmlReader : IStreamReader<Parameters>
    {
        public Parameters Read(in Stream stream)
        {
            throw new NotImplementedException();
        }
    }
}
