using System;
using System.Drawing;
using System.IO;

namespace Brasatix.SIP.UA.Resources
{
    /// <summary>
    /// Icons embedded in the program as resources named Brasatix.SIP.UA.Resources.[name].
    /// </summary>
    public class ResManager
    {
        public static Icon GetIcon(string name, Size size)
        {
            using (Stream stream = typeof(ResManager).Assembly.GetManifestResourceStream("Brasatix.SIP.UA.Resources." + name))
            {
                return new Icon(stream, size);
            }
        }
    }
}
