/*
 * Reads an eight-byte identifier from the device with one fixed command and stores a copy in the
 * shared algorithm settings for later steps. Run sends the command through ReadSpecialMemory and
 * logs whatever came back. It then rejects a failed status or any length other than eight before
 * copying.
 */
using System;
using System.Collections.ObjectModel;

using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;

using ViperExceptions;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;


namespace AlgoAdeAt25
{
    [Serializable]
    public class AlgoAt25Read64UniqueId : IRun
    {

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        IAlgoApi _api;
        AlgoAt25AlgorithmSettings _parms;

        public bool Optional
        {
            get
            {
                return true;
            }
        }
        public String Name
        {
            get
            {
                return "Read Unique ID";
            }
        }
        public bool ModifiesDevice
        {
            get
            {
                return true;
            }
        }
        public bool RunSerial
        {
            get
            {
                return false;
            }
        }
        public bool Enabled
        {
            get;
            set;
        }

        public AlgoAt25Read64UniqueId(IAlgoApi api, AlgoAt25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        public void Run()
        {
            byte[] readUniqueIdCommand = { 0x4B, 0x00, 0x00, 0x00, 0x00 };
            apiResponseDetails resp = _api.ReadSpecialMemory(readUniqueIdCommand, 8, 4, 8, 1);

            // The log line is written before the status check, so the result of a failed read is
            // logged too.
            Logger.Info(_api.CreateStringFromBuffer("Unique ID from device: ", resp.ResponseData));

            if (resp.Status != spiApiResponseStatus.Success)
            {
                throw new ViperException(ErrorCodes.ReadUniqueIdFailed, "Read Unique ID Error !!! ");
            }
            // A response of six bytes, for example, throws with 6 in the message; only exactly
            // eight bytes pass.
            if (resp.ResponseData.Length != 8)
            {
                throw new ViperException(ErrorCodes.ReadUniqueIdFailed, String.Format("Read Unique ID Error - unexpected ID length from device - {0} !!! ", resp.ResponseData.Length));
            }
            // A new array replaces any earlier UniqueId instead of overwriting it in place, so
            // code holding the old array keeps the old value.
            _parms.UniqueId = new byte[8];
            Array.Copy(resp.ResponseData, 0, _parms.UniqueId, 0, 8);
        }

        #region Not Implemented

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
        public String Get(String msg)
        {
            return null;
        }
        public String Put(String cmd)
        {
            return null;
        }
        #endregion
    }
}
