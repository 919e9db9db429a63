using System;
using System.IO;

namespace Valvalix.HardwareAPI.Devices
{
    using Inverse3.Kinematics;

    /// <summary>
    /// XML format placeholder; any call throws NotImplementedException.
    /// </summary>
    internal class Inverse3ParametersXmlReader : IInverse3ParametersReader
    {
        public Parameters Read(in Stream stream)
        {
            throw new NotImplementedException();
        }
    }
}
