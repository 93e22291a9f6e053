using Microsoft.SPOT.Hardware;

namespace HWModules
{
    /// <summary>
    /// The motherboard's pins: the enables of the I2C slots 0 to 6 and the pump's valve.
    /// </summary>
    public sealed class MotherBoard
    {
        /// <summary>
        /// Indexed by slot number: slot 0 is pin 20 and slot 6 is pin 26.
        /// </summary>
        public static readonly Cpu.Pin[] I2CEnablePins = { (Cpu.Pin)20, (Cpu.Pin)21, (Cpu.Pin)22, (Cpu.Pin)23, (Cpu.Pin)24, (Cpu.Pin)25, (Cpu.Pin)26 };
        public const Cpu.Pin MVDrivePin = (Cpu.Pin)30;
        // reads low while the valve is open
        public const Cpu.Pin MVOpenedPin = (Cpu.Pin)31;

        private static MotherBoard instance;
        private readonly OutputPort[] i2cEnables = new OutputPort[7];
        /// <summary>
        /// The valve starts undriven when the board is first used.
        /// </summary>
        private readonly OutputPort mvDrive = new OutputPort(MVDrivePin, false);
        /// <summary>
        /// The pull-up makes the pin read high unless something pulls it low.
        /// </summary>
        private readonly InputPort mvOpened = new InputPort(MVOpenedPin, false, Port.ResistorMode.PullUp);

        private MotherBoard()
        {
            // Every slot starts disabled.
            for (int i = 0; i < i2cEnables.Length; i++)
                i2cEnables[i] = new OutputPort(I2CEnablePins[i], false);
        }

        public static MotherBoard Instance
        {
            get { return instance ?? (instance = new MotherBoard()); }
        }

        public void EnableI2CPort(int slot)
        {
            // A slot outside 0 to 6 throws IndexOutOfRangeException.
            i2cEnables[slot].Write(true);
        }

        public void DisableI2CPort(int slot)
        {
            i2cEnables[slot].Write(false);
        }

        public void openMV()
        {
            mvDrive.Write(true);
        }

        public void closeMV()
        {
            mvDrive.Write(false);
        }

        public bool getMVOpenedStatus()
        {
            // True means the valve is not open.
            return mvOpened.Read();
        }
    }
}
