namespace AlgoAdeAt25.AlgoAt25SFxxxxC
{
    using System;
    using System.Collections.ObjectModel;
    using AlgoApi;
    using AlgoFoundation;
    using DataIO.Logger;
    using DataIO.Viper.DriverInterface.Driver;
    using ViperExceptions;
    using ViperExceptions.Extensions;

    /// <summary>
    /// AT25SF128A Erase Algorithm
    /// </summary>
    [Serializable]
    public class AlgoAt25SFxxxxC_Erase : IRun
    {
        /// <summary>
        /// Logging variable
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Api for FPGA calls
        /// </summary>
        private AlgoFpgaApiv04 _apiV04;

        /// <summary>
        /// Object to hold the algorithm settings.
        /// </summary>
        private AlgoAt25AlgorithmSettings _parms;

        /// <summary>
        /// Close or open algorithm manure.
        /// </summary>
        public bool Optional { get { return false; } }

        /// <summary>
        /// Gets a value indicating whether the algorithm is enabled.
        /// The not repeatable Enabled should allow programmatic disabling
        /// of the algorithm for special circumstances.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets name of the algorithm
        /// </summary>
        public string Name
        {
            get
            {
                return "ISSI Erase operation";
            }
        }

        /// <summary>
        /// Gets a value indicating whether 
        /// this algorithm modifies the device contents.
        /// </summary>
        public bool ModifiesDevice
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating if this algorithm operation should be executed serially.
        /// </summary>
        public bool RunSerial
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api"></param>
        /// <param name="parms"></param>
        public AlgoAt25SFxxxxC_Erase(AlgoFpgaApiv04 api, AlgoAt25AlgorithmSettings parms)
        {
            _apiV04 = api;
            _parms = parms;
            // Enabled starts true, so the erase runs unless a caller turns it off.
            Enabled = true;
        }


        /// <summary>
        /// Operation
        /// </summary>
        public void Run()
        {
            // Each loop step below is one 64K block. Parts of 2048 pages or fewer are erased in
            // one call, for example 2048 / 256 = 8 blocks. Larger parts are erased 16 blocks per
            // call.
            uint blkSz = 16;
            // Optimize when chip size is 4Mb or less
            if (_parms.NumUserPages <= 2048)
                blkSz = (uint)(_parms.NumUserPages / 256);

            // Create the block erase command object we will use.
            // 0xD8 is the default 3 byte address command, we will change this below for larger devices
            AlgoApi.SQspiCommandParameters cmd = new AlgoApi.SQspiCommandParameters("Block Erase Command - 64K", 0xD8, 1, 1, 1, 3, 0, 0, 5, 6, 0xfffffffe, 0, 0xffffffff);
            // Above 65536 pages of 256 bytes (16 MiB), addresses no longer fit in 3 bytes, so the
            // 4-byte-address form of the block erase is used.
            if (_parms.NumUserPages > 65536)
            {
                // Mega map stuffs 256Mb devices into this device, so we must send the block erase command that handles the 32 bit address (0xdc)
                cmd = new AlgoApi.SQspiCommandParameters("4 Byte Block Erase Command - 64K", 0xDC, 1, 1, 1, 4, 0, 0, 5, 6, 0xfffffffe, 0, 0xffffffff);
            }


            // Erase the part.  Will execute a separate hardware operation for each block to erase. Makes the hardware guard less complicated.
            uint i;
            // i is a 64K block index and advances by blkSz blocks per hardware call. With 0x8000
            // pages there are 128 blocks, giving 8 calls of 16 blocks. Fewer than 256 pages gives
            // a bound of 0 and no block erase at all.
            for (i = 0; i < (_parms.NumUserPages / 256); i += blkSz)
            {
                // Byte address of the first block in this group, for example i = 16 gives
                // 0x100000.
                uint deviceAddress = i * 65536;
                // One hardware operation covers blkSz consecutive 64K blocks starting at
                // deviceAddress.
                _apiV04.EraseDevice(cmd, blkSz, 65536, deviceAddress, 64 * 1024);

                // The result of each group is collected before the next group is issued, so a
                // failure stops the erase at the group that failed.
                AlgoApi.spiApiResponse endVerifyrsp = _apiV04.EndVerifyData(20000);
                if (endVerifyrsp.Fail)
                {
                    // The message reports the starting address of the failing group, not the exact
                    // block.
                    throw new ViperException(ErrorCodes.FailedToEraseDevice, string.Format(" {0} at address 0x{1:X} ", endVerifyrsp.ResponseString, deviceAddress));
                }
            }

            // Erase Security Register, 3 Secure OTP Sectors 4K each
            cmd = new AlgoApi.SQspiCommandParameters("Erase Security Register", 0x44, 1, 1, 1, 3, 0, 0, 5, 6, 0xfffffffe, 0, 0xffffffff);
            // The address width follows the same 65536-page threshold as the block erase above.
            if (_parms.NumUserPages > 65536)
            {
                cmd = new AlgoApi.SQspiCommandParameters("Erase Security Register", 0x44, 1, 1, 1, 4, 0, 0, 5, 6, 0xfffffffe, 0, 0xffffffff);
            }

            // Status register 2 holds the lock bits of the security registers. It is read once,
            // before any security register erase, and that one value decides all three.
            AlgoApi.SQspiCommandParameters readStatusCmd = new AlgoApi.SQspiCommandParameters("Read Status Register 2", 0x35, 1, 1, 1, 0, 0, 0);
            byte[] statRegResults;
            // statRegResults[0] is indexed below, so a failed read must stop here.
            if (_apiV04.ReadDataFifo(readStatusCmd, 0, 1, 1, out statRegResults).Fail)
            {
                throw new ViperException(ErrorCodes.FailedToEraseDevice, "Failed to Read Status Register 2");
            }

            // Security registers 1, 2 and 3 map to lock bits 0x08, 0x10 and 0x20. A set bit leaves
            // that register untouched.
            Byte lockBit = 0x08;

            // Only registers 1 to 3 are erased; register 0 is never addressed here.
            for (i = 1; i < 4; i++)
            {
                if ((statRegResults[0] & lockBit) == 0)
                {
                    // Each register is 4K, so the addresses are 0x1000, 0x2000 and 0x3000.
                    uint deviceAddress = i * 1024 * 4;
                    _apiV04.EraseDevice(cmd, 1, 1024 * 4, deviceAddress, 4 * 1024);

                    AlgoApi.spiApiResponse endVerifyrsp = _apiV04.EndVerifyData(20000);
                    if (endVerifyrsp.Fail)
                    {
                        throw new ViperException(ErrorCodes.FailedToEraseDevice, string.Format(" {0} at address 0x{1:X} ", endVerifyrsp.ResponseString, deviceAddress));
                    }
                }
                // The shift runs whether or not the register was erased, which keeps lockBit
                // matched to i.
                lockBit <<= 1;
            }
        }

        /// <summary>
        /// Algorithm version must have a method named validate that accepts a ValidationError Collection. This collection is the error output for the driver.
        /// </summary>
        /// <param name="errors">Output - Collection of found errors</param>
        /// <returns>bool</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }


        /// <summary>
        /// Algorithm version must have a method named test that accepts a ValidationError Collection. This collection is the error output for the driver.
        /// </summary>
        /// <returns>bool</returns>
        /// <param name="errors">Output - Collection of found errors</param>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Get data from the algorithm
        /// </summary>
        /// <param name="dat">To set</param>
        /// <returns>byte[]</returns>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// put data to the algorithm
        /// </summary>
        /// <param name="dat">To get</param>
        /// <returns>byte[]</returns>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Get data from the algorithm
        /// </summary>
        /// <param name="msg">To set</param>
        /// <returns>string</returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// put data to the algorithm
        /// </summary>
        /// <param name="cmd">To set</param>
        /// <returns>A string</returns>
        public string Put(string cmd)
        {
            return null;
        }

    }
}
