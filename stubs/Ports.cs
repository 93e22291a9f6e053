// Stand-in for the .NET Micro Framework's GPIO ports (Microsoft.SPOT.Hardware): one table of pin
// levels. An OutputPort drives its pin; an InputPort reads it, and an undriven pin reads its
// resistor's level (PullUp: high).
using System.Collections.Generic;

namespace Microsoft.SPOT.Hardware
{
    public static class Cpu
    {
        public enum Pin
        {
            GPIO_NONE = -1
        }
    }

    public class Port
    {
        public enum ResistorMode
        {
            Disabled,
            PullDown,
            PullUp
        }

        protected static readonly Dictionary<Cpu.Pin, bool> levels = new Dictionary<Cpu.Pin, bool>();
        protected readonly Cpu.Pin pin;

        protected Port(Cpu.Pin pin)
        {
            this.pin = pin;
        }
    }

    public class OutputPort : Port
    {
        public OutputPort(Cpu.Pin pin, bool initialState) : base(pin)
        {
            Write(initialState);
        }

        public void Write(bool state)
        {
            lock (levels) levels[pin] = state;
        }
    }

    public class InputPort : Port
    {
        private readonly ResistorMode resistorMode;

        public InputPort(Cpu.Pin pin, bool glitchFilter, ResistorMode resistorMode) : base(pin)
        {
            this.resistorMode = resistorMode;
        }

        public bool Read()
        {
            bool level;
            lock (levels)
                return levels.TryGetValue(pin, out level) ? level : resistorMode == ResistorMode.PullUp;
        }
    }
}
