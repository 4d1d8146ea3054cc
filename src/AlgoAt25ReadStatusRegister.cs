/*
 * Captures up to three status register bytes from the device and stores them in
 * StatusRegisterBeforeProgramming in the shared settings. Run issues read opcodes 0x05, 0x35 and
 * 0x15 for registers 1, 2 and 3 through ReadDataFifo, fetching one byte each. StatusRegisterCount
 * decides how many are read: values above 3 still read only three, and 0 reads none.
 */
using AlgoApi;
using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using AlgoFoundation;

namespace AlgoWinAt25
{
    [Serializable]
    public class AlgoAt25ReadStatusRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _api;
        private AlgoAdeAt25.AlgoAt25AlgorithmSettings _parms;

        public bool Optional
        {
            get { return true; }
        }
        public string Name
        {
            get { return "Read Status Register"; }
        }
        public bool ModifiesDevice
        {
            get { return true; }
        }
        public bool RunSerial
        {
            get { return false; }
        }

        public bool Enabled
        {
            get;
            set;
        }

        public AlgoAt25ReadStatusRegister(IAlgoFpgaV04 api, AlgoAdeAt25.AlgoAt25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            // Starts enabled, unlike the security-register check, which starts disabled.
            Enabled = true;
        }

        public void Run()
        {
            SQspiCommandParameters readStatus1 = new SQspiCommandParameters("Read status register 1", 0x05, 1, 1, 1, 0, 0, 0);
            SQspiCommandParameters readStatus2 = new SQspiCommandParameters("Read status register 2", 0x35, 1, 1, 1, 0, 0, 0);
            SQspiCommandParameters readStatus3 = new SQspiCommandParameters("Read status register 3", 0x15, 1, 1, 1, 0, 0, 0);

            // StatusRegisterBeforeProgramming must hold at least as many bytes as registers read;
            // index 0 holds register 1.
            if (_parms.StatusRegisterCount > 0)
            {
                byte[] data;
                // Only the first returned byte is kept.
                _api.ReadDataFifo(readStatus1, 0, 1, 1, out data);
                _parms.StatusRegisterBeforeProgramming[0] = data[0];
            }

            if (_parms.StatusRegisterCount > 1)
            {
                byte[] data;
                _api.ReadDataFifo(readStatus2, 0, 1, 1, out data);
                _parms.StatusRegisterBeforeProgramming[1] = data[0];
            }

            // Register 3 is read last with 0x15, the same opcode the clear operation uses to read
            // that register back.
            if (_parms.StatusRegisterCount > 2)
            {
                byte[] data;
                _api.ReadDataFifo(readStatus3, 0, 1, 1, out data);
                _parms.StatusRegisterBeforeProgramming[2] = data[0];
            }
        }

        /// <summary>
        /// Reports false and adds nothing to errors.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }
}
