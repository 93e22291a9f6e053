using System.Text;

namespace HWModules
{
    /// <summary>
    /// The Iridium modem's driver.
    /// </summary>
    public sealed class NAL_A3LAR
    {
        // a made-up mobile-terminated SBD message, handed on as a received one is
        public static void fakeMTSBD()
        {
            EngrLogger.writeToColumns("Faking MT SBD message");
            BTConsole.Instance.checkForConsoleCommands(Encoding.UTF8.GetBytes("$MAXPROFILES,10;$PARKPRESSURE,50;"));
        }
    }
}
