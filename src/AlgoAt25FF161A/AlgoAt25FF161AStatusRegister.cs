using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using ViperExceptions;
using AlgoFoundation;
using AlgoApi;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace AlgoAdeAt25.AlgoAt25FF161A
{
  /// <summary>
  /// Writes the five status registers from configurable values, then checks them back against the
  /// masks. Which steps run depends on JobOperation.
  /// </summary>
  [Serializable()]
  public class AlgoAt25FF161AStatusRegister5Bytes: IRun, IOperation
  {
    #region Constructor

    public AlgoAt25FF161AStatusRegister5Bytes(IAlgoApi api, AlgoAt25AlgorithmSettings parameter)
    {
      _api = api;
      _parms = parameter;
      Enabled = true;
      // Index 0 holds register 1's default. The array needs at least five entries or construction
      // throws.
      StatusReg1 = _parms.At25StatusRegisterDefault[0];
      StatusReg2 = _parms.At25StatusRegisterDefault[1];
      StatusReg3 = _parms.At25StatusRegisterDefault[2];
      StatusReg4 = _parms.At25StatusRegisterDefault[3];
      StatusReg5 = _parms.At25StatusRegisterDefault[4];      
    }

    #endregion

    #region Public properties

    public bool Optional
    {
      get
      {
        return true;
      }
    }

    public string Name
    {
      get { return "Device Register Setup"; }
    }

    public bool ModifiesDevice
    {
      get { return true; }
    }

    public bool RunSerial
    {
      get
      {
        return false;
      }
    }    

    #endregion

    #region Public configurable properties

    [Configurable(name:   "Status Register 1 (Bit: 7-0)",
              permission: ConfigurationAccess.ReadWrite,
              description: @"See Notes for more info... ",
              uiPresentation: ConfigurationPresentation.Hex)]
    public byte StatusReg1 { get; set; }

    [Configurable(name: "Status Register 2 (Bit: 7-0)",
              permission: ConfigurationAccess.ReadWrite,
              description: @"See Notes for more info... ",
              uiPresentation: ConfigurationPresentation.Hex)]
    public byte StatusReg2 { get; set; }


    [Configurable(name: "Status Register 3 (Bit: 7-0)",
              permission: ConfigurationAccess.ReadWrite,
              description: @"See Notes for more info... ",
              uiPresentation: ConfigurationPresentation.Hex)]
    public byte StatusReg3 { get; set; }

    [Configurable(name: "Status Register 4 (Bit: 7-0)",
              permission: ConfigurationAccess.ReadWrite,
              description: @"See Notes for more info... ",
              uiPresentation: ConfigurationPresentation.Hex)]
    public byte StatusReg4 { get; set; }

    [Configurable(name: "Status Register 5 (Bit: 7-0)",
              permission: ConfigurationAccess.ReadWrite,
              description: @"See Notes for more info... ",
              uiPresentation: ConfigurationPresentation.Hex)]
    public byte StatusReg5 { get; set; }
    
    #endregion

    #region METHODS    
    public void Run()
    {
        // JobOperation values not listed here leave the device untouched.
        switch (_parms.JobOperation)
        {
            case JobOperation.JobTypeProgramVerify:
                {
                    Logger.Info("   DUT{0} - Programming and Verify - Device Register", _parms.DutId);

                    // Write to Volatile Register Status 3
                    SQspiCommandParameters writeCommand = new SQspiCommandParameters("Write Status Register 3", 0x71, 1, 1, 1, 0, 0, 0, 0x5, 6, uint.MaxValue - 3, 0, uint.MaxValue);
                    // The register number goes in the high byte and the value in the low byte,
                    // sent as 2 bytes. Register 3 with 0x20 gives 0x0320.
                    spiApiResponse response = _api.WriteRegister( writeCommand,0x300u + StatusReg3 , 2);
                    if (response.Fail)
                    {
                        // Insert Fail Description below in formated string 
                        // Display hex response code in 8 hex digits {0:X8} 
                        throw new ViperException(ErrorCodes.ILead, string.Format(" Failed to write Status Register 3 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
                    }
                     
                    // Write to Volatile Register Status 4
                    writeCommand = new SQspiCommandParameters("Write Status Register 4", 0x71, 1, 1, 1, 0, 0, 0, 0x5, 6, uint.MaxValue - 3, 0, uint.MaxValue);
                    response = _api.WriteRegister(writeCommand, 0x400u + StatusReg4, 2);
                    if (response.Fail)
                    {
                        // Insert Fail Description below in formated string 
                        // Display hex response code in 8 hex digits {0:X8} 
                        throw new ViperException(ErrorCodes.ILead, string.Format(" Failed to write Status Register 4 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
                    }


                    // Write to Volatile Register Status 5
                    writeCommand = new SQspiCommandParameters("Write Status Register 5", 0x71, 1, 1, 1, 0, 0, 0, 0x5, 6, uint.MaxValue - 3, 0, uint.MaxValue);
                    response = _api.WriteRegister(writeCommand, 0x500u + StatusReg5, 2);
                    if (response.Fail)
                    {
                        // Insert Fail Description below in formated string 
                        // Display hex response code in 8 hex digits {0:X8} 
                        throw new ViperException(ErrorCodes.ILead, string.Format(" Failed to write Status Register 5 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
                    }



                    // Write to Volatile Register Status 1
                    writeCommand = new SQspiCommandParameters("Write Status Register 1", 0x71, 1, 1, 1, 0, 0, 0, 0x5, 6, uint.MaxValue - 3, 0, uint.MaxValue);
                    // Registers 1 and 2 are written last. The FootNotes place the Status Register
                    // Protect bits in them, and setting protection before registers 3-5 could
                    // block those writes.
                    response = _api.WriteRegister(writeCommand, 0x100u + StatusReg1, 2);
                    if (response.Fail)
                    {
                        // Insert Fail Description below in formated string 
                        // Display hex response code in 8 hex digits {0:X8} 
                        throw new ViperException(ErrorCodes.ILead, string.Format(" Failed to write Status Register 1 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
                    }

                    // Write to Volatile Register Status 2
                    writeCommand = new SQspiCommandParameters("Write Status Register 2", 0x71, 1, 1, 1, 0, 0, 0, 0x5, 6, uint.MaxValue - 3, 0, uint.MaxValue);
                    response = _api.WriteRegister(writeCommand, 0x200u + StatusReg2, 2);
                    if (response.Fail)
                    {
                        // Insert Fail Description below in formated string 
                        // Display hex response code in 8 hex digits {0:X8} 
                        throw new ViperException(ErrorCodes.ILead, string.Format(" Failed to write Status Register 2 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
                    }
                                        
                    // Reading back right after the writes makes a value the device did not take
                    // fail the job here.
                    VerifyStatusRegister();                                       

                    break;
                }

            case JobOperation.JobTypeVerify:
                {
                    VerifyStatusRegister();
                    break;
                }

            // On the emergency ramp path the registers are only read and logged, with no write and
            // no compare.
            case JobOperation.JobTypeNone:
                {
                    ReadStatusRegister();
                    break;
                }

        }
    }

    #endregion

    #region PRIVATE METHODS

    /// <summary>
    /// Logs registers 1-5 without comparing, so unexpected values never stop the run.
    /// </summary>
    private void ReadStatusRegister()
    {
        // Reading Status Register 1 
        apiResponseDetails response = _api.ReadSpecialMemory(new byte[] { 0x65, 0x1, 0x0 }, 1, 10, 8, 1);

        // Print data byte values to console
        Logger.Info(_api.CreateStringFromBuffer("Status Register 1 value from device: ", response.ResponseData));


        // Reading Status Register 2 
        response = _api.ReadSpecialMemory(new byte[] { 0x65, 0x2, 0x0 }, 1, 10, 8, 1);

        // Print data byte values to console
        Logger.Info(_api.CreateStringFromBuffer("Status Register 2 value from device: ", response.ResponseData));

        // Reading Status Register 3 
        response = _api.ReadSpecialMemory(new byte[] { 0x65, 0x3, 0x0 }, 1, 10, 8, 1);

        // Print data byte values to console
        Logger.Info(_api.CreateStringFromBuffer("Status Register 3 value from device: ", response.ResponseData));


        // Reading Status Register 4 
        response = _api.ReadSpecialMemory(new byte[] { 0x65, 0x4, 0x0 }, 1, 10, 8, 1);

        // Print data byte values to console
        Logger.Info(_api.CreateStringFromBuffer("Status Register 4 value from device: ", response.ResponseData));

        // Reading Status Register 5 
        response = _api.ReadSpecialMemory(new byte[] { 0x65, 0x5, 0x0 }, 1, 10, 8, 1);

        // Print data byte values to console
        Logger.Info(_api.CreateStringFromBuffer("Status Register 5 value from device: ", response.ResponseData));
    }

    /// <summary>
    /// Stops at the first mismatch; later registers are not read. Only mask bits are compared, so
    /// bits outside the mask are ignored. Register 2 read as 0x1A with mask 0x43 gives 0x02, which
    /// matches the default 0x02. The message shows the raw byte, so Actual can hold bits Expected
    /// never has.
    /// </summary>
    private void VerifyStatusRegister()
    {
        // Reading Status Register 1 
        apiResponseDetails response = _api.ReadSpecialMemory(new byte[] { 0x65, 0x1, 0x0 }, 1, 10, 8, 1);

        // Print data byte values to console
        Logger.Info(_api.CreateStringFromBuffer("Status Register 1 value from device: ", response.ResponseData));

        // Verify Status Register 1 value with the data: 
        if (StatusReg1 != (response.ResponseData[0] & _parms.At25StatusRegisterMask[0]))
        {
            // Display hex expected value in 1 hex digits {0:X} and response data in 1 hex digits {1:X}
            throw new ViperException(ErrorCodes.VerifyFail, string.Format("Status Register 1 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg1, response.ResponseData[0]));
        }


        // Reading Status Register 2 
        response = _api.ReadSpecialMemory(new byte[] { 0x65, 0x2, 0x0 }, 1, 10, 8, 1);

        // Print data byte values to console
        Logger.Info(_api.CreateStringFromBuffer("Status Register 2 value from device: ", response.ResponseData));

        // Verify Status Register 2 value with the data: 
        if (StatusReg2 != (response.ResponseData[0] & _parms.At25StatusRegisterMask[1]))
        {
            // Display hex expected value in 1 hex digits {0:X} and response data in 1 hex digits {1:X}
            throw new ViperException(ErrorCodes.VerifyFail, string.Format("Status Register 2 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg2, response.ResponseData[0]));
        }

        // Reading Status Register 3 
        response = _api.ReadSpecialMemory(new byte[] { 0x65, 0x3, 0x0 }, 1, 10, 8, 1);

        // Print data byte values to console
        Logger.Info(_api.CreateStringFromBuffer("Status Register 3 value from device: ", response.ResponseData));

        // Verify Status Register 3 value with the data: 
        if (StatusReg3 != (response.ResponseData[0] & _parms.At25StatusRegisterMask[2]))
        {
            // Display hex expected value in 1 hex digits {0:X} and response data in 1 hex digits {1:X}
            throw new ViperException(ErrorCodes.VerifyFail, string.Format("Status Register 3 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg3, response.ResponseData[0]));
        }

        // Reading Status Register 4 
        response = _api.ReadSpecialMemory(new byte[] { 0x65, 0x4, 0x0 }, 1, 10, 8, 1);

        // Print data byte values to console
        Logger.Info(_api.CreateStringFromBuffer("Status Register 4 value from device: ", response.ResponseData));

        // Verify Status Register 4 value with the data: 
        if (StatusReg4 != (response.ResponseData[0] & _parms.At25StatusRegisterMask[3]))
        {
            // Display hex expected value in 1 hex digits {0:X} and response data in 1 hex digits {1:X}
            throw new ViperException(ErrorCodes.VerifyFail, string.Format("Status Register 4 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg4, response.ResponseData[0]));
        }

        // Reading Status Register 5 
        response = _api.ReadSpecialMemory(new byte[] { 0x65, 0x5, 0x0 }, 1, 10, 8, 1);

        // Print data byte values to console
        Logger.Info(_api.CreateStringFromBuffer("Status Register 5 value from device: ", response.ResponseData));

        // Verify Status Register 5 value with the data: 
        if (StatusReg5 != (response.ResponseData[0] & _parms.At25StatusRegisterMask[4]))
        {
            // Display hex expected value in 1 hex digits {0:X} and response data in 1 hex digits {1:X}
            throw new ViperException(ErrorCodes.VerifyFail, string.Format("Status Register 5 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg5, response.ResponseData[0]));
        }

    }

    #endregion

    #region Driver Validation and Testing Methods

    /// <summary>
    /// Returns true when any value is rejected. It adds one error per bad register rather than
    /// stopping at the first.
    /// </summary>
    public bool Validate(Collection<DriverValidationError> errors)
    {
      // A value passes only if every set bit lies inside its mask. With mask 0xFC, 0x80 passes,
      // but 0x01 fails because 0x01 | 0xFC = 0xFD, which differs from the mask.
      bool fail = false;

        // Verify Status value with the register mask
        if ((StatusReg1 | _parms.At25StatusRegisterMask[0]) != _parms.At25StatusRegisterMask[0])
        {
            errors.Add(new DriverValidationError((int)ErrorCodes.InvalidData, string.Format("Invalid value in Status Register 1 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg1, _parms.At25StatusRegisterMask[0])));
            fail = true;
        }
        // Verify Status value with the register mask
        if ((StatusReg2 | _parms.At25StatusRegisterMask[1]) != _parms.At25StatusRegisterMask[1])
        {
            errors.Add(new DriverValidationError((int)ErrorCodes.InvalidData, string.Format("Invalid value in Status Register 2 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg2, _parms.At25StatusRegisterMask[1])));
            fail = true;
        }
        // Verify Status value with the register mask
        if ((StatusReg3 | _parms.At25StatusRegisterMask[2]) != _parms.At25StatusRegisterMask[2])
        {
            errors.Add(new DriverValidationError((int)ErrorCodes.InvalidData, string.Format("Invalid value in Status Register 3 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg3, _parms.At25StatusRegisterMask[2])));
            fail = true;
        }
        // Verify Status value with the register mask
        if ((StatusReg4 | _parms.At25StatusRegisterMask[3]) != _parms.At25StatusRegisterMask[3])
        {
            errors.Add(new DriverValidationError((int)ErrorCodes.InvalidData, string.Format("Invalid value in Status Register 4 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg4, _parms.At25StatusRegisterMask[3])));
            fail = true;
        }
        // Verify Status value with the register mask
        if ((StatusReg5 | _parms.At25StatusRegisterMask[4]) != _parms.At25StatusRegisterMask[4])
        {
            errors.Add(new DriverValidationError((int)ErrorCodes.InvalidData, string.Format("Invalid value in Status Register 5 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg5, _parms.At25StatusRegisterMask[4])));
            fail = true;
        }

        ((AlgoAt25FF161A)(_parms.Ref)).StatusRegister1Value = StatusReg1;
        ((AlgoAt25FF161A)(_parms.Ref)).StatusRegister2Value = StatusReg2;
        
        // The two copies above run whether or not the checks passed. _parms.Ref must be an
        // AlgoAt25FF161A, or the cast throws.
        return fail;
    }

        /// <summary>
        /// Test, GetData, PutData, Get and Put do nothing here and return false or null.
        /// </summary>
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

        /// <summary>
        /// Set true by the constructor. ConstructOperationQueue skips this operation when it is
        /// false, except on an emergency ramp.
        /// </summary>
        public bool Enabled { get; set; }
        #endregion

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    // privates
    private IAlgoApi _api;
    private AlgoAt25AlgorithmSettings _parms;

  }


    /// <summary>
    /// Same steps as the five-register operation, with register 6 added. Init uses it only when
    /// SixthStatusRegEnable is set, and it needs six-entry default and mask arrays.
    /// </summary>
    [Serializable()]
    public class AlgoAt25FF161AStatusRegister6Bytes : IRun, IOperation
    {
        #region Constructor

        public AlgoAt25FF161AStatusRegister6Bytes(IAlgoApi api, AlgoAt25AlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            Enabled = true;
            StatusReg1 = _parms.At25StatusRegisterDefault[0];
            StatusReg2 = _parms.At25StatusRegisterDefault[1];
            StatusReg3 = _parms.At25StatusRegisterDefault[2];
            StatusReg4 = _parms.At25StatusRegisterDefault[3];
            StatusReg5 = _parms.At25StatusRegisterDefault[4];
            // Index 5 throws if the default array has only five entries.
            StatusReg6 = _parms.At25StatusRegisterDefault[5];
        }

        #endregion

        #region Public properties

        public bool Optional
        {
            get
            {
                return true;
            }
        }

        public string Name
        {
            get { return "Device Register Setup"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get
            {
                return false;
            }
        }

        #endregion

        #region Public configurable properties

        [Configurable(name: "Status Register 1 (Bit: 7-0)",
                  permission: ConfigurationAccess.ReadWrite,
                  description: @"See Notes for more info... ",
                  uiPresentation: ConfigurationPresentation.Hex)]
        public byte StatusReg1 { get; set; }

        [Configurable(name: "Status Register 2 (Bit: 7-0)",
                  permission: ConfigurationAccess.ReadWrite,
                  description: @"See Notes for more info... ",
                  uiPresentation: ConfigurationPresentation.Hex)]
        public byte StatusReg2 { get; set; }


        [Configurable(name: "Status Register 3 (Bit: 7-0)",
                  permission: ConfigurationAccess.ReadWrite,
                  description: @"See Notes for more info... ",
                  uiPresentation: ConfigurationPresentation.Hex)]
        public byte StatusReg3 { get; set; }

        [Configurable(name: "Status Register 4 (Bit: 7-0)",
                  permission: ConfigurationAccess.ReadWrite,
                  description: @"See Notes for more info... ",
                  uiPresentation: ConfigurationPresentation.Hex)]
        public byte StatusReg4 { get; set; }

        [Configurable(name: "Status Register 5 (Bit: 7-0)",
                  permission: ConfigurationAccess.ReadWrite,
                  description: @"See Notes for more info... ",
                  uiPresentation: ConfigurationPresentation.Hex)]
        public byte StatusReg5 { get; set; }

        [Configurable(name: "Status Register 6 (Bit: 7-0)",
                  permission: ConfigurationAccess.ReadWrite,
                  description: @"See Notes for more info... ",
                  uiPresentation: ConfigurationPresentation.Hex)]
        public byte StatusReg6 { get; set; }

        #endregion

        #region METHODS    
        public void Run()
        {
            // JobOperation values not listed here leave the device untouched.
            switch (_parms.JobOperation)
            {
                case JobOperation.JobTypeProgramVerify:
                    {
                        Logger.Info("   DUT{0} - Programming and Verify - Device Register ", _parms.DutId);

                        // Write to Volatile Register Status 3
                        SQspiCommandParameters writeCommand = new SQspiCommandParameters("Write Status Register 3", 0x71, 1, 1, 1, 0, 0, 0, 0x5, 6, uint.MaxValue - 3, 0, uint.MaxValue);
                        // The register number goes in the high byte and the value in the low byte,
                        // sent as 2 bytes. Register 3 with 0x20 gives 0x0320.
                        spiApiResponse response = _api.WriteRegister(writeCommand, 0x300u + StatusReg3, 2);
                        if (response.Fail)
                        {
                            throw new ViperException(ErrorCodes.ILead, string.Format(" Failed to write Status Register 3 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
                        }

                        // Write to Volatile Register Status 4
                        writeCommand = new SQspiCommandParameters("Write Status Register 4", 0x71, 1, 1, 1, 0, 0, 0, 0x5, 6, uint.MaxValue - 3, 0, uint.MaxValue);
                        response = _api.WriteRegister(writeCommand, 0x400u + StatusReg4, 2);
                        if (response.Fail)
                        {
                            // Insert Fail Description below in formated string 
                            // Display hex response code in 8 hex digits {0:X8} 
                            throw new ViperException(ErrorCodes.ILead, string.Format(" Failed to write Status Register 4 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
                        }


                        // Write to Volatile Register Status 5
                        writeCommand = new SQspiCommandParameters("Write Status Register 5", 0x71, 1, 1, 1, 0, 0, 0, 0x5, 6, uint.MaxValue - 3, 0, uint.MaxValue);
                        response = _api.WriteRegister(writeCommand, 0x500u + StatusReg5, 2);
                        if (response.Fail)
                        {
                            // Insert Fail Description below in formated string 
                            // Display hex response code in 8 hex digits {0:X8} 
                            throw new ViperException(ErrorCodes.ILead, string.Format(" Failed to write Status Register 5 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
                        }

                        // Write to Volatile Register Status 6
                        writeCommand = new SQspiCommandParameters("Write Status Register 6", 0x71, 1, 1, 1, 0, 0, 0, 0x5, 6, uint.MaxValue - 3, 0, uint.MaxValue);
                        // Register 6 is written along with registers 3-5, before registers 1 and
                        // 2.
                        response = _api.WriteRegister(writeCommand, 0x600u + StatusReg6, 2);
                        if (response.Fail)
                        {
                            // Insert Fail Description below in formated string 
                            // Display hex response code in 8 hex digits {0:X8} 
                            throw new ViperException(ErrorCodes.ILead, string.Format(" Failed to write Status Register 6 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
                        }

                        // Write to Volatile Register Status 1
                        writeCommand = new SQspiCommandParameters("Write Status Register 1", 0x71, 1, 1, 1, 0, 0, 0, 0x5, 6, uint.MaxValue - 3, 0, uint.MaxValue);
                        // Registers 1 and 2 go last because the FootNotes place the Status
                        // Register Protect bits in them. Setting protection earlier could block
                        // the other writes.
                        response = _api.WriteRegister(writeCommand, 0x100u + StatusReg1, 2);
                        if (response.Fail)
                        {
                            // Insert Fail Description below in formated string 
                            // Display hex response code in 8 hex digits {0:X8} 
                            throw new ViperException(ErrorCodes.ILead, string.Format(" Failed to write Status Register 1 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
                        }

                        // Write to Volatile Register Status 2
                        writeCommand = new SQspiCommandParameters("Write Status Register 2", 0x71, 1, 1, 1, 0, 0, 0, 0x5, 6, uint.MaxValue - 3, 0, uint.MaxValue);
                        response = _api.WriteRegister(writeCommand, 0x200u + StatusReg2, 2);
                        if (response.Fail)
                        {
                            // Insert Fail Description below in formated string 
                            // Display hex response code in 8 hex digits {0:X8} 
                            throw new ViperException(ErrorCodes.ILead, string.Format(" Failed to write Status Register 2 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
                        }

                        // Reading back right after the writes makes a value the device did not
                        // take fail the job here.
                        VerifyStatusRegister();

                        break;
                    }

                case JobOperation.JobTypeVerify:
                    {
                        VerifyStatusRegister();
                        break;
                    }

                // On the emergency ramp path the registers are only read and logged, with no write
                // and no compare.
                case JobOperation.JobTypeNone:
                    {
                        ReadStatusRegister();
                        break;
                    }

            }
        }

        #endregion

        #region PRIVATE METHODS

        /// <summary>
        /// Logs registers 1-6 without comparing, so unexpected values never stop the run.
        /// </summary>
        private void ReadStatusRegister()
        {
            // Reading Status Register 1 
            apiResponseDetails response = _api.ReadSpecialMemory(new byte[] { 0x65, 0x1, 0x0 }, 1, 10, 8, 1);

            // Print data byte values to console
            Logger.Info(_api.CreateStringFromBuffer("Status Register 1 value from device: ", response.ResponseData));


            // Reading Status Register 2 
            response = _api.ReadSpecialMemory(new byte[] { 0x65, 0x2, 0x0 }, 1, 10, 8, 1);

            // Print data byte values to console
            Logger.Info(_api.CreateStringFromBuffer("Status Register 2 value from device: ", response.ResponseData));

            // Reading Status Register 3 
            response = _api.ReadSpecialMemory(new byte[] { 0x65, 0x3, 0x0 }, 1, 10, 8, 1);

            // Print data byte values to console
            Logger.Info(_api.CreateStringFromBuffer("Status Register 3 value from device: ", response.ResponseData));


            // Reading Status Register 4 
            response = _api.ReadSpecialMemory(new byte[] { 0x65, 0x4, 0x0 }, 1, 10, 8, 1);

            // Print data byte values to console
            Logger.Info(_api.CreateStringFromBuffer("Status Register 4 value from device: ", response.ResponseData));

            // Reading Status Register 5 
            response = _api.ReadSpecialMemory(new byte[] { 0x65, 0x5, 0x0 }, 1, 10, 8, 1);

            // Print data byte values to console
            Logger.Info(_api.CreateStringFromBuffer("Status Register 5 value from device: ", response.ResponseData));

            // Reading Status Register 6 
            response = _api.ReadSpecialMemory(new byte[] { 0x65, 0x6, 0x0 }, 1, 10, 8, 1);

            // Print data byte values to console
            Logger.Info(_api.CreateStringFromBuffer("Status Register 6 value from device: ", response.ResponseData));

        }

        /// <summary>
        /// Stops at the first mismatch, comparing only mask bits. Register 6 uses mask index 5,
        /// 0x3F in Init, so bits 6 and 7 read back are ignored. The message shows the raw byte
        /// read.
        /// </summary>
        private void VerifyStatusRegister()
        {
            // Reading Status Register 1 
            apiResponseDetails response = _api.ReadSpecialMemory(new byte[] { 0x65, 0x1, 0x0 }, 1, 10, 8, 1);

            // Print data byte values to console
            Logger.Info(_api.CreateStringFromBuffer("Status Register 1 value from device: ", response.ResponseData));

            // Verify Status Register 1 value with the data: 
            if (StatusReg1 != (response.ResponseData[0] & _parms.At25StatusRegisterMask[0]))
            {
                // Display hex expected value in 1 hex digits {0:X} and response data in 1 hex digits {1:X}
                throw new ViperException(ErrorCodes.VerifyFail, string.Format("Status Register 1 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg1, response.ResponseData[0]));
            }


            // Reading Status Register 2 
            response = _api.ReadSpecialMemory(new byte[] { 0x65, 0x2, 0x0 }, 1, 10, 8, 1);

            // Print data byte values to console
            Logger.Info(_api.CreateStringFromBuffer("Status Register 2 value from device: ", response.ResponseData));

            // Verify Status Register 2 value with the data: 
            if (StatusReg2 != (response.ResponseData[0] & _parms.At25StatusRegisterMask[1]))
            {
                // Display hex expected value in 1 hex digits {0:X} and response data in 1 hex digits {1:X}
                throw new ViperException(ErrorCodes.VerifyFail, string.Format("Status Register 2 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg2, response.ResponseData[0]));
            }

            // Reading Status Register 3 
            response = _api.ReadSpecialMemory(new byte[] { 0x65, 0x3, 0x0 }, 1, 10, 8, 1);

            // Print data byte values to console
            Logger.Info(_api.CreateStringFromBuffer("Status Register 3 value from device: ", response.ResponseData));

            // Verify Status Register 3 value with the data: 
            if (StatusReg3 != (response.ResponseData[0] & _parms.At25StatusRegisterMask[2]))
            {
                // Display hex expected value in 1 hex digits {0:X} and response data in 1 hex digits {1:X}
                throw new ViperException(ErrorCodes.VerifyFail, string.Format("Status Register 3 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg3, response.ResponseData[0]));
            }

            // Reading Status Register 4 
            response = _api.ReadSpecialMemory(new byte[] { 0x65, 0x4, 0x0 }, 1, 10, 8, 1);

            // Print data byte values to console
            Logger.Info(_api.CreateStringFromBuffer("Status Register 4 value from device: ", response.ResponseData));

            // Verify Status Register 4 value with the data: 
            if (StatusReg4 != (response.ResponseData[0] & _parms.At25StatusRegisterMask[3]))
            {
                // Display hex expected value in 1 hex digits {0:X} and response data in 1 hex digits {1:X}
                throw new ViperException(ErrorCodes.VerifyFail, string.Format("Status Register 4 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg4, response.ResponseData[0]));
            }

            // Reading Status Register 5 
            response = _api.ReadSpecialMemory(new byte[] { 0x65, 0x5, 0x0 }, 1, 10, 8, 1);

            // Print data byte values to console
            Logger.Info(_api.CreateStringFromBuffer("Status Register 5 value from device: ", response.ResponseData));

            // Verify Status Register 5 value with the data: 
            if (StatusReg5 != (response.ResponseData[0] & _parms.At25StatusRegisterMask[4]))
            {
                // Display hex expected value in 1 hex digits {0:X} and response data in 1 hex digits {1:X}
                throw new ViperException(ErrorCodes.VerifyFail, string.Format("Status Register 5 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg5, response.ResponseData[0]));
            }

            // Reading Status Register 6 
            response = _api.ReadSpecialMemory(new byte[] { 0x65, 0x6, 0x0 }, 1, 10, 8, 1);

            // Print data byte values to console
            Logger.Info(_api.CreateStringFromBuffer("Status Register 6 value from device: ", response.ResponseData));

            // Verify Status Register 6 value with the data: 
            if (StatusReg6 != (response.ResponseData[0] & _parms.At25StatusRegisterMask[5]))
            {
                // Display hex expected value in 1 hex digits {0:X} and response data in 1 hex digits {1:X}
                throw new ViperException(ErrorCodes.VerifyFail, string.Format("Status Register 6 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg6, response.ResponseData[0]));
            }
        }

        #endregion

        #region Driver Validation and Testing Methods

        /// <summary>
        /// Returns true when any value is rejected, adding one error per bad register.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // A value passes only if every set bit lies inside its mask. For register 6 with mask
            // 0x3F, 0x40 fails because 0x40 | 0x3F = 0x7F.
            bool fail = false;

            // Verify Status value with the register mask
            if ((StatusReg1 | _parms.At25StatusRegisterMask[0]) != _parms.At25StatusRegisterMask[0])
            {
                errors.Add(new DriverValidationError((int)ErrorCodes.InvalidData, string.Format("Invalid value in Status Register 1 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg1, _parms.At25StatusRegisterMask[0])));
                fail = true;
            }
            // Verify Status value with the register mask
            if ((StatusReg2 | _parms.At25StatusRegisterMask[1]) != _parms.At25StatusRegisterMask[1])
            {
                errors.Add(new DriverValidationError((int)ErrorCodes.InvalidData, string.Format("Invalid value in Status Register 2 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg2, _parms.At25StatusRegisterMask[1])));
                fail = true;
            }
            // Verify Status value with the register mask
            if ((StatusReg3 | _parms.At25StatusRegisterMask[2]) != _parms.At25StatusRegisterMask[2])
            {
                errors.Add(new DriverValidationError((int)ErrorCodes.InvalidData, string.Format("Invalid value in Status Register 3 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg3, _parms.At25StatusRegisterMask[2])));
                fail = true;
            }
            // Verify Status value with the register mask
            if ((StatusReg4 | _parms.At25StatusRegisterMask[3]) != _parms.At25StatusRegisterMask[3])
            {
                errors.Add(new DriverValidationError((int)ErrorCodes.InvalidData, string.Format("Invalid value in Status Register 4 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg4, _parms.At25StatusRegisterMask[3])));
                fail = true;
            }
            // Verify Status value with the register mask
            if ((StatusReg5 | _parms.At25StatusRegisterMask[4]) != _parms.At25StatusRegisterMask[4])
            {
                errors.Add(new DriverValidationError((int)ErrorCodes.InvalidData, string.Format("Invalid value in Status Register 5 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg5, _parms.At25StatusRegisterMask[4])));
                fail = true;
            }
            // Verify Status value with the register mask
            if ((StatusReg6 | _parms.At25StatusRegisterMask[5]) != _parms.At25StatusRegisterMask[5])
            {
                errors.Add(new DriverValidationError((int)ErrorCodes.InvalidData, string.Format("Invalid value in Status Register 6 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg6, _parms.At25StatusRegisterMask[5])));
                fail = true;
            }

            ((AlgoAt25FF161A)(_parms.Ref)).StatusRegister1Value = StatusReg1;
            ((AlgoAt25FF161A)(_parms.Ref)).StatusRegister2Value = StatusReg2;

            // Registers 1 and 2 are copied to the owning driver even when checks failed.
            // _parms.Ref must be an AlgoAt25FF161A, or the cast throws.
            return fail;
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

        /// <summary>
        /// Set true by the constructor. ConstructOperationQueue skips this operation when it is
        /// false, except on an emergency ramp.
        /// </summary>
        public bool Enabled { get; set; }
        #endregion

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        // privates
        private IAlgoApi _api;
        private AlgoAt25AlgorithmSettings _parms;

    }
}
