/*
 * A TextWriter that discards all text: both Write overrides have empty bodies, and Encoding
 * reports the system default.
 */
using System.IO;
using System.Text;

namespace Valrira.Bugslayer.Logging
{
    public class DebugTextWriter : TextWriter
    {
        public override void Write(char[] buffer, int index, int count)
        {
        }

        public override void Write(string value)
        {
        }

        public override Encoding Encoding
        {
            get { return Encoding.Default; }
        }
    }
}
