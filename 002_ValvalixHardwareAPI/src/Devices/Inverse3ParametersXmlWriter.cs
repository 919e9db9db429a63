using System;
using System.IO;

namespace Valvalix.HardwareAPI.Devices
{
    using Inverse3.Kinematics;

    /// <summary>
    /// XML format placeholder; any call to Write throws NotImplementedException.
    /// </summary>
    internal class Inverse3ParametersXmlWriter : IInverse3ParametersWriter
    {
        public void Write(in Parameters parameters, in Stream stream)
        {
            throw new NotImplementedException();
        }
        
    }
}
