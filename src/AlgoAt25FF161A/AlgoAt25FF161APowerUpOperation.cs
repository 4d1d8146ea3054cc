/*
 * Powers the device up and sets its clock. The constructor maps the driver's IO voltage level to
 * equal Vcc and Vio supply values. Run applies Vcc and then Vio, waits 5 ms, drives five pins
 * high, resets the command interface and applies the driver's clock speed. The operation is not
 * optional, reports that it does not modify the device, and runs serially.
 */
namespace AlgoAdeAt25.AlgoAt25FF161A
{
    using System;
    using System.Threading;
    using System.Collections.ObjectModel;
    using AlgoApi;
    using DataIO.Viper.DriverInterface.Driver;
    ///<summary>
    /// Execute Power up for AT25FF161A.
    ///</summary>
    [Serializable]
    public class AlgoAt25FF161APowerUpOperation : IRun
    {
        #region data members

        private IAlgoApi _api;
        private AlgoDioBase.StdSpiAlgorithmSettings _parms;

        #endregion data members

        #region Properties

        public float VccVoltage { get; set; }
        public float VioVoltage { get; set; }

        public bool Optional
        {
            get
            {
                return false;
            }
        }
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
        public string Name
        {
            get
            {
                return "Power Up";
            }
        }
        public bool ModifiesDevice
        {
            get
            {
                return false;
            }
        }
        public bool RunSerial
        {
            get
            {
                return true;
            }
        }
        #endregion Properties

        private bool _enabled = true;

        public AlgoAt25FF161APowerUpOperation(IAlgoApi api, AlgoDioBase.StdSpiAlgorithmSettings parameters)
        {
            _api = api;
            _parms = parameters;

            // Each listed level sets Vcc and Vio to the same value; this driver's 3.3 V setting
            // makes both 3.3f.
            switch (_parms.IoVoltage)
            {
                // 1.8V
                case VoltageLevel.Voltage_1p8V:
                    VccVoltage = 1.8f;
                    VioVoltage = 1.8f;
                    break;
                // 2.5V
                case VoltageLevel.Voltage_2p5V:
                    VccVoltage = 2.5f;
                    VioVoltage = 2.5f;
                    break;
                // 3.3V
                case VoltageLevel.Voltage_3p3V:
                    VccVoltage = 3.3f;
                    VioVoltage = 3.3f;
                    break;
            }
        }
        /// <summary>
        /// Executes the operation.
        /// </summary>
        public void Run()
        {
            _api.VccPowerUp(VccVoltage);
            _api.VioPowerUp(VioVoltage);
            // A short settle delay after both supplies are on, before the pins are driven.
            Thread.Sleep(5);
            // EX1, EX9, EX11, EX12 and EX18 are driven high. EX10, which appears in the driver's
            // pin filter, is not set here.
            _api.SetPin("EX1", true);
            _api.SetPin("EX9", true);
            _api.SetPin("EX11", true);
            _api.SetPin("EX12", true);
            _api.SetPin("EX18", true);

            // Reset the Command interface
            _api.ResetCommandInterface();

            // Set the DUTs ClockSpeed to the ClockSpeed defined for this driver.
            _api.ClockSpeed = _parms.ClockSpeed;
        }

        /// <summary>
        /// Returning false reports that no configuration change is needed.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }
        public virtual bool Test(Collection<DriverValidationError> errors) { return false; }
        public Byte[] GetData(Byte[] dat) { return null; }
        public Byte[] PutData(Byte[] dat) { return null; }
        public String Get(String msg) { return null; }
        public String Put(String cmd) { return null; }
    }
}
