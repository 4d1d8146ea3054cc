/*
 * Builds the OTP memory region of the AT25SL321 from page-sized slices and attaches the operations
 * that program, read, verify and blank-check it. The page size from the settings is passed for two
 * of the base constructor's size arguments, and otpPages gives the page count.
 */
using AlgoApi;
using DataIO.Viper.DriverBase.Driver;
using System;
using System.Collections.Generic;

namespace AlgoAdeAt25.AlgoAt25SL321
{
    /// <summary>
    /// Adesto/Renesas AT25SL321 OTP Memory Region class
    /// </summary>
    public class AlgoAt25SL321Otp : MemoryRegionV4
    {
        /// <summary>
        /// Adesto/Renesas AT25SL321 OTP Memory Region class
        /// </summary>
        public AlgoAt25SL321Otp(string name, long otpPages, IDictionary<string, string> regionFeature, IAlgoApi api,
            AlgoAt25AlgorithmSettings parameters, SQspiCommandParameters readCommand, SQspiCommandParameters writeCommand)
            : base(name, otpPages, parameters.OtpPageSize, 0, byte.MaxValue, parameters.OtpPageSize, false, 0, regionFeature)
        {
            Operations.Add(new OtpWriteOperation(api, parameters, writeCommand));
            Operations.Add(new OtpReadOperation(api, parameters, readCommand));
            Operations.Add(new OtpVerifyOperation(api, parameters, readCommand));
            // Blank check goes into its own collection, apart from the other three operations.
            BlankCheckOperation.Add(new OtpBlankCheckOperation(api, parameters, readCommand));
        }
    }
}
