/*
 * Gives lazy single-instance access to the optode on COM6: 9600 baud, 8N1, 5000 ms read and 20 ms
 * write timeouts, STX framing off.
 */
using System.IO.Ports;
using SWModules;
namespace HWModules
{
    public sealed class Optode1 : Aandera4330Optode
    {
        private static Optode1 instance;
        private Optode1()
            : base("OPTODE1", "COM6", 9600, Parity.None, 8, StopBits.One, 5000, 20, false, 10)
        {

        }

        public static Optode1 Instance
        {
            get { return instance ?? (instance = new Optode1()); }
        }
    }
}
