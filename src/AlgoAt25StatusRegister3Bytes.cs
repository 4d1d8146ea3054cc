/*
 * Writes, verifies or reads back three status register bytes of a serial flash device over SPI.
 * The branch taken depends on the job operation in the shared settings object. The constructor
 * seeds the three configurable register bytes from the settings defaults, and Validate checks each
 * against its writable-bit mask. Program writes registers 1, 2 and 3 in turn, then reads all three
 * back through the masked comparison that Verify uses. Read replaces the three properties with the
 * device bytes, and any write or verify failure throws at the first register that fails.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
      
namespace AlgoAdeAt25
{
      #region Algorithm Operation 

      /// <summary>
      /// StatusReg1 to StatusReg3 hold the desired bytes between Validate and Run, and a Read job
      /// overwrites them with what the device reports.
      /// </summary>
      [Serializable]
      public class AlgoAt25StatusRegister3Bytes : IRun, IOperation
      {
            #region Constructors
            /// <summary>
            /// Stdoperation constructor
            /// </summary>
            /// <param name="api">Algorithm object</param>
            /// <param name="parameter">Algorithm parameter</param>
            public AlgoAt25StatusRegister3Bytes(
                  IAlgoApi api,
                  AlgoAt25AlgorithmSettings parameter)
            {
                  _api = api;
                  _parms = parameter;
                  
                  Enabled           = true;

                  // The defaults array must have at least three entries, one per register, or
                  // construction throws IndexOutOfRangeException.
                  StatusReg1        = _parms.At25StatusRegisterDefault[0];
                  StatusReg2        = _parms.At25StatusRegisterDefault[1];
                  StatusReg3        = _parms.At25StatusRegisterDefault[2];
              }
            #endregion

            #region IRun 

            public void Run()
            {
                  // JobOperation is read when Run is called, so the same instance follows whatever
                  // job the settings hold then. Any other value falls through and nothing is done.
                  switch (_parms.JobOperation)
                  {
                        case JobOperation.JobOperationProgram:
                              Logger.Info($"   DUT{_parms.DutId} - Programming and Verify - Device Register ");

                              //Status Register1
                              var ssParms       = new SQspiCommandParameters(name: "Write Status Register1", spiCommandInstruction: 0x01, 1,1,1,1, wDummyCycles: 0, rDummyCycles: 0, 5, 6, 0xFFFFFFFC, 0, uint.MaxValue);
                              // Each register has its own write instruction: 0x01 here, then 0x31
                              // and 0x11 below. They are issued in register order.
                              spiApiResponse resultApi = _api.WriteRegister(ssParms, StatusReg1, 1);

                              // A failed write throws before the next register is written, so
                              // registers after the failing one keep their previous device values.
                              if (resultApi.Fail)
                              {
                                    throw new ViperException(ErrorCodes.FailedProgram, $" Failed to write Status Register 1 - Status:0x{resultApi.ResponseValue:X8} - {resultApi.ResponseString}  ");
                              }

                              //Status Register2
                              ssParms           = new SQspiCommandParameters(name: "Write Status Register2", spiCommandInstruction: 0x31, 1,1,1,1, wDummyCycles: 0, rDummyCycles: 0, 5, 6, 0xFFFFFFFC, 0, uint.MaxValue);
                              resultApi         = _api.WriteRegister(ssParms, StatusReg2, 1);

                              if (resultApi.Fail)
                              {
                                    throw new ViperException(ErrorCodes.FailedProgram, $" Failed to write Status Register 2 - Status:0x{resultApi.ResponseValue:X8} - {resultApi.ResponseString}  ");
                              }

                              //Status Register3
                              ssParms           = new SQspiCommandParameters(name: "Write Status Register3", spiCommandInstruction: 0x11, 1,1,1,1, wDummyCycles: 0, rDummyCycles: 0, 5, 6, 0xFFFFFFFC, 0, uint.MaxValue);
                              // Register 3 uses instruction 0x11 and is written last, after
                              // registers 1 and 2 have succeeded.
                              resultApi         = _api.WriteRegister(ssParms, StatusReg3, 1);

                              // Read-back verification runs only once all three writes succeed; a
                              // mismatch there throws FailedVerify rather than FailedProgram.
                              if (resultApi.Fail)
                              {
                                    throw new ViperException(ErrorCodes.FailedProgram, $" Failed to write Status Register 3 - Status:0x{resultApi.ResponseValue:X8} - {resultApi.ResponseString}  ");
                              }
                              
                              //Validation
                              VerifyStatusRegister();
                              
                              break;
                        
                        // Unlike Program, this branch logs nothing before checking; it issues no
                        // writes and compares the device bytes with the properties.
                        case JobOperation.JobOperationVerify:
                              //Validation
                              VerifyStatusRegister();

                              break;
                        
                        case JobOperation.JobOperationRead:
                              
                              // Read instructions are 0x05, 0x35 and 0x15 for registers 1, 2 and
                              // 3, and the first byte of each response is stored.
                              var resultRead = _api.ReadSpecialData(0x05, 1, 10);
                              Logger.Info(_api.CreateStringFromBuffer("Read - Status Register1: ", resultRead.ResponseData));
                        
                              // The unmasked device byte is stored, so bits outside the writable
                              // mask also appear in the property after a Read job.
                              StatusReg1 = resultRead.ResponseData[0];

                              resultRead = _api.ReadSpecialData(0x35, 1, 10);
                              Logger.Info(_api.CreateStringFromBuffer("Read - Status Register2: ", resultRead.ResponseData));
                        
                              StatusReg2 = resultRead.ResponseData[0];
                              
                              resultRead = _api.ReadSpecialData(0x15, 1, 10);
                              Logger.Info(_api.CreateStringFromBuffer("Read - Status Register3: ", resultRead.ResponseData));
                        
                              StatusReg3 = resultRead.ResponseData[0];
                              
                              break;
                  }
            }

            /// <summary>
            /// Registers are checked in order 1, 2, 3, and the first mismatch throws, so later
            /// registers are not read. For example, device byte 0x5A with mask 0x0F gives 0x0A,
            /// which passes only if the expected byte is 0x0A.
            /// </summary>
            private void VerifyStatusRegister()
            {
                  // The & promotes to int; the cast keeps resultRead a byte so it can be
                  // reassigned for registers 2 and 3.
                  var resultRead    = (byte) (_api.ReadSpecialData(0x05, 1, 10).ResponseData[0] & _parms.At25StatusRegisterMask[0]); // Mask Unalterable status bits
                  if (StatusReg1 != resultRead)
                  {
                        throw new ViperException(ErrorCodes.FailedVerify, $"Status Register1 - Bit:[7-0] - Expected:0x{StatusReg1:X} - Actual:0x{resultRead:X} ");
                  }

                  resultRead  = (byte) (_api.ReadSpecialData(0x35, 1, 10).ResponseData[0] & _parms.At25StatusRegisterMask[1]); // Mask Unalterable status bits
                  if (StatusReg2 != resultRead)
                  {
                        throw new ViperException(ErrorCodes.FailedVerify, $"Status Register2 - Bit:[15-8] - Expected:0x{StatusReg2:X} - Actual:0x{resultRead:X} ");
                  }
                  
                  // Register 3's mask comes from index 2, so the mask array needs three entries or
                  // this throws IndexOutOfRangeException.
                  resultRead  = (byte) (_api.ReadSpecialData(0x15, 1, 10).ResponseData[0] & _parms.At25StatusRegisterMask[2]); // Mask Unalterable status bits
                  if (StatusReg3 != resultRead)
                  {
                        throw new ViperException(ErrorCodes.FailedVerify, $"Status Register3 - Bit:[23-16] - Expected:0x{StatusReg3:X} - Actual:0x{resultRead:X} ");
                  }
            }

            #endregion
            
            #region IOperation 
            
            /// <summary>
            /// A true return means at least one error was added. A value is rejected when it sets
            /// any bit outside its mask. With mask 0x84, value 0x04 gives 0x84 and passes, while
            /// 0x05 gives 0x85 and fails. All three registers are checked, so every invalid
            /// register is reported in one call.
            /// </summary>
            public bool Validate(Collection<DriverValidationError> errors)
            {
                  var ret = false;

                  {
                        if ((StatusReg1 | _parms.At25StatusRegisterMask[0]) != _parms.At25StatusRegisterMask[0])
                        {
                              errors.Add(new DriverValidationError(DriverValidationError.UnsupportedValue, $"Invalid value in Status Register 1 - Value:0x{StatusReg1:X2} - Usable bit Mask:0x{_parms.At25StatusRegisterMask[0]:X2} "));
                              ret = true;
                        }
                  
                        if ((StatusReg2 | _parms.At25StatusRegisterMask[1]) != _parms.At25StatusRegisterMask[1])
                        {
                              errors.Add(new DriverValidationError(DriverValidationError.UnsupportedValue, $"Invalid value in Status Register 2 - Value:0x{StatusReg2:X2} - Usable bit Mask:0x{_parms.At25StatusRegisterMask[1]:X2} "));
                              ret = true;
                        }
                  
                        // Rejecting bits outside the mask here keeps VerifyStatusRegister from
                        // comparing against a value the masked read-back can never equal.
                        if ((StatusReg3 | _parms.At25StatusRegisterMask[2]) != _parms.At25StatusRegisterMask[2])
                        {
                              errors.Add(new DriverValidationError(DriverValidationError.UnsupportedValue, $"Invalid value in Status Register 3 - Value:0x{StatusReg3:X2} - Usable bit Mask:0x{_parms.At25StatusRegisterMask[2]:X2} "));
                              ret = true;
                        }
                  }
                  
                  return ret;
            }

            /// <summary>
            /// There is no device-level test; this always reports no errors.
            /// </summary>
            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                  return false;
            }
            #endregion
            #region OtherFunction

            /// <summary>
            /// These data exchange members return null for any input.
            /// </summary>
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
            #endregion
   
            #region Properties
            [Configurable(
                  "Status Register 1 (Bit: 7-0)",
                  
                  Access        = ConfigurationAccess.Custom, // Read only or read/write depends on what user select
                  Description   = "See Notes for more info... ",
                  Presentation  = ConfigurationPresentation.Hex)]
            public byte StatusReg1
            {
                  get;
                  set;
            }

            [Configurable(
                  "Status Register 2 (Bit: 15-8)",
                  
                  Access        = ConfigurationAccess.Custom, // Read only or read/write depends on what user select
                  Description   = "See Notes for more info... ",
                  Presentation  = ConfigurationPresentation.Hex)]
            public byte StatusReg2
            {
                  get;
                  set;
            }
            
            /// <summary>
            /// This holds the byte for the third register: written and verified in Program and
            /// Verify jobs, and replaced by the device byte in Read jobs.
            /// </summary>
            [Configurable(
                  "Status Register 3 (Bit: 23-16)",
                  
                  Access        = ConfigurationAccess.Custom, // Read only or read/write depends on what user select
                  Description   = "See Notes for more info... ",
                  Presentation  = ConfigurationPresentation.Hex)]
            public byte StatusReg3
            {
                  get;
                  set;
            }

            /// <summary>
            /// Indicates if operation is mandatory or not.
            /// </summary>
            public bool Optional
            {
                  get { return true; }
            }

            /// <summary>
            /// Gets the name of this Operation.
            /// </summary>
            /// <returns>String of Operation name</returns>
            public string Name
            {
                  get { return $"Device Register Setup"; }
            }

            /// <summary>
            /// This operation needs to write your device.
            /// </summary>
            public bool ModifiesDevice
            {
                  // This reports true for every job type, including Verify and Read, which issue
                  // no writes here.
                  get { return true; }
            }


            /// <summary>
            /// If this operation not support multithreading then FALSE.
            /// </summary>
            public bool RunSerial
            {
                  get { return false; }
            }

            /// <summary>
            /// Determines if this IRun should be executed.
            /// </summary>
            public bool Enabled { get; set; }

            #endregion

            #region Variable

            /// <summary>
            /// The logger is static, so one instance is shared by every instance of this class.
            /// </summary>
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            
            /// <summary>
            /// All device reads and writes in Run and VerifyStatusRegister use this API object.
            /// </summary>
            private IAlgoApi                      _api;
            /// <summary>
            /// The settings supply JobOperation, DutId and the masks, which are read on each call.
            /// The defaults are consulted only by the constructor.
            /// </summary>
            private AlgoAt25AlgorithmSettings _parms;
            
            #endregion
      }
      #endregion
}
