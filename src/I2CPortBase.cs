/*
 * Lets many slot objects share one I2CDevice. Each object keeps its own Configuration, and Execute
 * swaps that configuration into the device under a static lock before running transactions. The
 * constructor increments a static instance count, and Dispose decrements it. Only the disposal
 * that brings the count to zero releases the shared device. Each constructor also powers its slot
 * through the MotherBoard singleton and records the slot in a static bit set. IsolatePort and
 * UnisolatePort use that bit set to switch the other recorded slots off or back on.
 */
using System;
using System.Threading;
using Microsoft.SPOT.Hardware;
namespace HWModules
{
    public class I2CPortBase
    {
        // Data Members
        private bool _isDisposed;
        public I2CDevice.Configuration Config;
        /// <summary>
        /// Created from the configuration of whichever instance is constructed first; later
        /// instances reuse it.
        /// </summary>
        protected static I2CDevice G400I2C;
        private static int _instanceCount;
        /// <summary>
        /// Guards the shared device and the instance count for every instance.
        /// </summary>
        private static readonly object _busLock = new object();
        private MotherBoard _mb;
        // for bit checking
        [Flags]
        enum FlPorts
        {
            En0 = 1,
            En1 = 2,
            En2 = 4,
            En3 = 8,
            En4 = 16,
            En5 = 32,
            En6 = 64
        }
        /// <summary>
        /// One bit per slot ever constructed, set to 1 &lt;&lt; slot and never cleared, even after
        /// disposal.
        /// </summary>
        private static FlPorts _flPorts;
        public int SlotNumber { get; protected set; }

        // Constructor
        public I2CPortBase(I2CDevice.Configuration config, int slotnumber)
        {
            if (config == null)
                throw new ArgumentNullException("Argument Null Exception in I2CPortBase Constructor");

            Config = config;

            lock (_busLock)
            {
                if (G400I2C == null)
                {
                    G400I2C = new I2CDevice(config);
                }
                _instanceCount++;
            }

            SlotNumber = slotnumber;
            // instantiate the MotherBoard singleton
            _mb = MotherBoard.Instance;

            // For example, slot 3 gives 1 << 3 = 8, which is En3.
            _flPorts |= (FlPorts)(1 << slotnumber);// remember what ports we have actually used

            EnablePort();
            Thread.Sleep(1);  // give it some time to load
        }

        // Create I2C Transactions
        public I2CDevice.I2CReadTransaction CreateReadTransaction(byte[] buffer)
        {
            if (_isDisposed) throw new ObjectDisposedException("Object Disposed Exception in I2CPortBase CreateReadTransaction");

            return I2CDevice.CreateReadTransaction(buffer);
        }

        public I2CDevice.I2CWriteTransaction CreateWriteTransaction(byte[] buffer)
        {
            if (_isDisposed) throw new ObjectDisposedException("Object Disposed Exception in I2CPortBase CreateWriteTransaction");

            return I2CDevice.CreateWriteTransaction(buffer);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool fDisposing)
        {
            lock (_busLock) // safe to call within threads
            {
                // A second Dispose, or the finalizer after Dispose, returns here without touching
                // the count.
                if (_isDisposed) return;

                try
                {
                    // The device is released only when the count reaches zero; any earlier return
                    // leaves it open for the remaining instances.
                    if (_instanceCount <= 0)
                        return;
                    _instanceCount--;
                    if (_instanceCount != 0)
                        return;
                    if (G400I2C == null)
                        return;
                    G400I2C.Dispose();
                    G400I2C = null;
                }
                finally
                {
                    // Runs on every path through the try, including the early returns, so this
                    // instance ends up disposed even when the device stays open.
                    _isDisposed = true;
                }
            }
        }

        // Execute Transactions
        public int Execute(I2CDevice.I2CTransaction[] xActions, int timeout)
        {
            lock (_busLock) // safe to call within threads
            {
                if (_isDisposed)
                    throw new ObjectDisposedException("Object Disposed Exception in I2CPortBase Execute");
                // Instances may address different devices, so the shared device has to be pointed
                // at this instance's target before each transfer; holding the lock keeps another
                // thread from switching it mid-transfer.
                G400I2C.Config = Config; //Config must be non-null
                // Returns the number of bytes transferred, which callers compare against the bytes
                // they expected.
                return G400I2C.Execute(xActions, timeout);
            }
        }

        // shut off the physical port - seems to work

        private void EnablePort()
        {
            _mb.EnableI2CPort(SlotNumber);
        }

        private void DisablePort()
        {
            _mb.DisableI2CPort(SlotNumber);
        }

        //Isolate the port from all others - power increase and possible loading/interference reduction
        public void IsolatePort()
        {
            ChangeOtherPorts(false);
        }

        // Unisolate the port from others
        public void UnisolatePort()
        {
            ChangeOtherPorts(true);
        }

        void ChangeOtherPorts(bool enable)
        {
            // Slots 1 to 6 are scanned, so a recorded slot 0 is never switched off or on by
            // isolation.
            for (int i = 1; i <= 6; i++)
            {
                // With _flPorts = En1|En3 (10) and i = 3, this yields 8, so slot 3 is switched
                // unless it is this instance's own slot.
                FlPorts portFlag = (FlPorts)((int)_flPorts & (1 << i));
                if (portFlag == 0 || SlotNumber == i) continue;
                if (enable)
                    _mb.EnableI2CPort(i);
                else
                    _mb.DisableI2CPort(i);
                // The delay applies per switched slot, so isolating from five other used slots
                // takes about 100 ms.
                Thread.Sleep(20);  // give some time to load/unload
            }
        }

        /// <summary>
        /// Also reaches the locked decrement, so an instance that is never disposed still releases
        /// its share when it is finalized.
        /// </summary>
        ~I2CPortBase()
        {
            Dispose(false);
        }
    }
}
