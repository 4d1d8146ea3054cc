/*
 * Erases the whole user array with sector or block erase commands, then optionally erases the
 * security registers that are not locked. Run picks 4 KB sector erase (0x20) for arrays of at most
 * 0x100 pages and 64 KB block erase (0xD8) otherwise. It issues batched EraseDevice calls and
 * waits on EndVerifyData after each batch. A failed response throws a DriverError ViperException
 * carrying the start address of the failing batch.
 */
using AlgoApi;
using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using AlgoFoundation;
using ViperExceptions;

namespace AlgoAdeAt25
{
    [Serializable]
    public class AlgoAt25Erase : IRun, IOperation
    {

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private AlgoApi.AlgoFpgaApiv04 _api;
        private AlgoAdeAt25.AlgoAt25AlgorithmSettings _parms;
        public bool Optional
        {
            get { return false; }
        }

        private bool _enabled = true;
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Adesto Erase Operation"; }
        }
        public bool ModifiesDevice
        {
            get { return true; }
        }
        public bool RunSerial
        {
            get { return false; }
        }

        public AlgoAt25Erase(AlgoApi.AlgoFpgaApiv04 api, AlgoAdeAt25.AlgoAt25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
        }

        public void Run()
        {
            // Example: 0x100 pages give a loop bound of 16, so a single pass at address 0 erases
            // sixteen 4 KB sectors, 64 KB in all.
            if (_parms.NumUserPages <= 0x100)  //4 kB erase
            {
                SQspiCommandParameters EraseParameters = new SQspiCommandParameters("Erase Command - 4K", 0x20, 1, 1, 1, 3, 0, 0, 5, 6, 0xFFFFFFFF - 1u - 0u, 0x00, 0xFFFFFFFF);
                for (uint i = 0; i < _parms.NumUserPages / 16; i += 16)
                {
                    uint StAddr = i * 0x1000u;  //One erase starting at each address 
                    _api.EraseDevice(EraseParameters, 16, 0x1000u, StAddr, 0x1000u);  //New especial function erase 16, 4k segments.
                    // Waits, with a limit of 20000, for the batch to finish before the next batch
                    // is issued.
                    spiApiResponse response = _api.EndVerifyData(20000);
                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.DriverError, string.Format(" {0} at address 0x{1:X} - status 0x{2:X8} ", response.ResponseString, StAddr, response.ResponseValue));
                    }
                }
            }
            else
            {
                SQspiCommandParameters EraseParameters = new SQspiCommandParameters("Block Erase Command - 64K", 0xD8, 1, 1, 1, 3, 0, 0, 5, 6, 0xFFFFFFFF - 1u - 0u, 0x00, 0xFFFFFFFF);
                // Example: 0x10000 pages give a bound of 256; i steps 0, 8, ... 248, and each pass
                // erases eight 64 KB blocks from i * 0x10000, so 32 passes cover 16 MB without
                // gaps.
                for (uint i = 0; i < _parms.NumUserPages / 0x100; i += 8)
                {
                    uint StAddr = i * 0x10000u;  //One block erase starting at each 64K boundary.
                    _api.EraseDevice(EraseParameters, 8, 0x10000u, StAddr, 0x10000u);
                    spiApiResponse response = _api.EndVerifyData(20000);
                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.DriverError, string.Format(" {0} at address 0x{1:X} - status 0x{2:X8}", response.ResponseString, StAddr, response.ResponseValue));
                    }
                }
            }

            if (_parms.SecurityRegisterEraseEnabled)
            {
                SQspiCommandParameters EraseParameters = new SQspiCommandParameters("Erase Security Register", 0x44, 1, 1, 1, 3, 0, 0, 5, 6, 0xFFFFFFFF - 1u - 0u, 0x00, 0xFFFFFFFF);
                // Lock bits come from the byte returned by command 0x35; a security register whose
                // bit is set is skipped, not reported.
                var result = _api.ReadSpecialData(0x35, 0x01, 0x0A, 0);
                byte lockBit = 0x08;
                // Passes 1 to 3 pair lock bits 0x08, 0x10 and 0x20 with registers at 0x1000,
                // 0x2000 and 0x3000; for example a status byte of 0x10 erases only 0x1000 and
                // 0x3000.
                for (uint i = 1; i < 4; i++)
                {
                    if ((result.ResponseData[0] & lockBit) == 0)
                    {
                        uint StAddr = i * 0x1000u;  //One erase starting at 4k boundaries.  
                        _api.EraseDevice(EraseParameters, 1, 0x1000u, StAddr, 0x1000u);
                        spiApiResponse response = _api.EndVerifyData(20000);
                        if (response.Fail)
                        {
                            throw new ViperException(ErrorCodes.DriverError, string.Format(" {0} at address 0x{1:X} ", response.ResponseString, StAddr));
                        }
                    }
                    lockBit <<= 1;
                }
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
