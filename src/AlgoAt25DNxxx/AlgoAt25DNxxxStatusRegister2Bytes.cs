using System;
using System.Collections.ObjectModel;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;


using AlgoAdeAt25.AlgoAt25DNxxx;

using AlgoApi;
using AlgoFoundation;
using ViperExceptions;


namespace AlgoAdeAt25.AlgoAt25DNxxx
{
    /// <summary>
    /// Programs, verifies or reads back the two status register bytes, depending on the job
    /// operation.
    /// </summary>
    [Serializable]
    public class AlgoAt25DNxxxStatusRegister2Bytes : IRun, DataIO.Viper.DriverInterface.Driver.IOperation
    {
        private IAlgoFpgaV04 _api;
        private AlgoAt25AlgorithmSettings _parms;
        static protected readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

        public bool Optional { get { return true; } }
        public string Name { get { return "Device Register Setup"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }

        public bool Enabled { get; set; }

        [Configurable("Status Register Byte 1 (Bit: 7-0)", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public Byte StatusReg1 { get; set; }

        [Configurable("Status Register Byte 2 (Bit: 7-0)", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public Byte StatusReg2 { get; set; }
       
        /// <summary>
        /// At25StatusRegisterDefault must hold at least two entries. Its first two entries become
        /// the initial register values.
        /// </summary>
        public AlgoAt25DNxxxStatusRegister2Bytes(IAlgoFpgaV04 api, AlgoAt25AlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;

            Enabled = true; // Enabled by default.

            // Defaults from the algorithm parameters
            StatusReg1 = _parms.At25StatusRegisterDefault[0];
            StatusReg2 = _parms.At25StatusRegisterDefault[1];
        }


        public void Run()
        {
            // Job operations other than program, verify and readback do nothing here.
            switch (_parms.JobOperation)
            {
                case JobOperation.eProgram:
                    Logger.Info("   DUT{0} - Programming and Verify - Device Register ", _parms.DutId);

                    SQspiCommandParameters qspiCmdParams = new SQspiCommandParameters(
                                            "Write Status Register Byte 1",
                                            1, // CmdValue = 1 - Write Status Register Byte 1
                                            1,
                                            0x1, 0x1, 0, 0, 0,
                                            /*     Transaction Auxiliary   */
                                            5,      //LSbBitIndex
                                            6,      //MSbBitIndex
                                            0xfffffffc, //TransactionMask
                                            0,      //TransactionValue
                                             0xffffffff);   //DeviceIndexMask 
                                                            
                    spiApiResponse SpiResult = _api.WriteCmdFifoData(qspiCmdParams, 0, new byte[] { StatusReg1 }, true, true);
                    if (SpiResult.Fail)
                    {
                        throw new ViperExceptions.ViperException(ErrorCodes.SPI_Write_Failure, $"Failed to Program Status Register Byte 1 - Status:0x{SpiResult.ResponseValue:X8} - {SpiResult.ResponseString}");
                    }

                    // Byte 2 uses its own write command (49) and is written after byte 1. A
                    // failure on byte 1 throws before byte 2 is touched.
                    qspiCmdParams = new SQspiCommandParameters(
                                            "Write Status Register Byte 2",
                                            49, // CmdValue = 49 - Write Status Register Byte 2
                                            1,
                                            0x1, 0x1, 0, 0, 0,
                                            /*     Transaction Auxiliary   */
                                            5,      //LSbBitIndex
                                            6,      //MSbBitIndex
                                            0xfffffffc, //TransactionMask
                                            0,      //TransactionValue
                                             0xffffffff);   //DeviceIndexMask 


                    SpiResult = _api.WriteCmdFifoData(qspiCmdParams, 0, new byte[] { StatusReg2 }, true, true);
                    if (SpiResult.Fail)
                    {
                        throw new ViperExceptions.ViperException(ErrorCodes.SPI_Write_Failure, $"Failed to Program Status Register Byte 2 - Status:0x{SpiResult.ResponseValue:X8} - {SpiResult.ResponseString}");
                    }
                    // Runs only after both bytes were written without an SPI failure, so it checks
                    // the combined result.
                    VerifyStatusRegister();
                    break;

                case JobOperation.eVerify:
                    Logger.Info("   DUT{0} - Verify Only - Device Register ", _parms.DutId);

                    VerifyStatusRegister();
                    break;

                // Overwrites the configured values with the raw, unmasked register contents. If
                // the device reports bits outside the mask, a later Validate will reject these
                // values.
                case JobOperation.eReadback:
                    SQspiCommandParameters qspiCmdparams = new SQspiCommandParameters(
                                            "Read Status Register",
                                            0x05,
                                            0x1,
                                            0x1, 0x1, 0, 0, 0);
                    byte[] readData;
                    _api.ReadDataFifo(qspiCmdparams, 0,
                                               1, 2, out readData);

                    Logger.Info($"Read - Status Register Byte 1: 0x{readData[0]:X}");
                    StatusReg1 = readData[0];

                    Logger.Info($"Read - Status Register Byte 2: 0x{readData[1]:X}");
                    StatusReg2 = readData[1];
                    break;
            }
        }



        /// <summary>
        /// Reads both status bytes with command 0x05 and compares them with StatusReg1 and
        /// StatusReg2. Throws on the first mismatch.
        /// </summary>
        private void VerifyStatusRegister()
        {
            SQspiCommandParameters qspiCmdparams = new SQspiCommandParameters(
                                           "Read Status Register",
                                           0x05,
                                           0x1,
                                           0x1, 0x1, 0, 0, 0
                                          );
            byte[] readData;
            _api.ReadDataFifo(qspiCmdparams, 0,
                                       1, 2, out readData);

            // Isolate only the bits that we care about.
            byte Byte1 = (byte)(readData[0] & _parms.At25StatusRegisterMask[0]);
            byte Byte2 = (byte)(readData[1] & _parms.At25StatusRegisterMask[1]);

            // The register is masked but the configured value is not. A configured bit outside the
            // mask can never match, which is why Validate rejects such values.
            if (StatusReg1 != Byte1)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.SPI_InvalidReadResult, $"Status Register Byte 1 - Bit:[7-0] - Expected:0x{StatusReg1:X} - Actual:0x{Byte1:X}");
            }
            if (StatusReg2 != Byte2)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.SPI_InvalidReadResult, $"Status Register Byte 2 - Bit:[7-0] - Expected:0x{StatusReg2:X} - Actual:0x{Byte2:X}");
            }
            // The values are recorded only after both bytes match, so a failed verify leaves the
            // previous contents in place.
            _parms.StatusRegisterAfterProgramming[0] = Byte1;
            _parms.StatusRegisterAfterProgramming[1] = Byte2;
        }


        /// <summary>
        /// Returns true when at least one error was added, not when the settings are valid. Both
        /// bytes are always checked, so both errors can be reported together.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool hasError = false;

            // A value passes only if it sets no bit outside the usable mask, because OR-ing it
            // into the mask must leave the mask unchanged. With mask 0x3C, value 0x14 gives 0x3C
            // and passes, while 0x44 gives 0x7C and is rejected.
            if ((StatusReg1 | _parms.At25StatusRegisterMask[0]) != _parms.At25StatusRegisterMask[0])
            {
                errors.Add(new DriverValidationError(DriverValidationErrors.OUTSIDE_RANGE,
                    $"Invalid value in Status Register Byte 1 - Value:0x{StatusReg1:X2} - Usable bit Mask:0x{_parms.At25StatusRegisterMask[0]:X2} "));
                hasError = true;
            }
            if ((StatusReg2 | _parms.At25StatusRegisterMask[1]) != _parms.At25StatusRegisterMask[1])
            {
                errors.Add(new DriverValidationError(DriverValidationErrors.OUTSIDE_RANGE,
                    $"Invalid value in Status Register Byte 2 - Value:0x{StatusReg2:X2} - Usable bit Mask:0x{_parms.At25StatusRegisterMask[1]:X2} "));
                hasError = true;
            }
            return hasError;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        //======= Serial Communication Functions ==============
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
