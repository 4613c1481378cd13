/*
 * Polls a list of Modbus registers over TCP on a background timer and keeps each register's latest
 * value and error state for callers to fetch. start connects and arms a 100 ms poll timer; if the
 * connect fails, it arms a reconnect timer that calls start again, and stop disarms both timers
 * and closes the connection. Each poll pass reads every register in turn under
 * _modbusRegistersLockObject, decodes the reply with TcpByteValueConverter and stores the result
 * in that ModbusRegisterInfo. The getters copy values out under the same lock. _commError reflects
 * only whether the last connect succeeded, not whether reads are working.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace TelvaDex.ModbusRTU
{
    public class ModbusTCPCommsService : global::ModbusRTU.IOiModbusCommService
    {
        /// <summary>
        /// Poll timer; its callback runs ReadValuesModbusTCP.
        /// </summary>
        private System.Threading.Timer _threadingTimer;
        //thread timer specifically for reconnecting right now
        private System.Threading.Timer _reconnectTimer;
        private DateTime _lastSent;
        /// <summary>
        /// Replaced by a fresh object on every start, so code holding the old reference keeps a
        /// closed connection.
        /// </summary>
        public ModbusTCPComms _modbusTCPComms = new ModbusTCPComms();
        public List<ModbusRegisterInfo> _modbusRegisters = new List<ModbusRegisterInfo>();
        public object _modbusRegistersLockObject = new object();
        private Int32 _currentRegisterCount = 0;
        public object _responseBytesLockObject = new object();
        public List<Byte> _responseBytes = new List<Byte>();
        
        //This object and integer allow us to keep track of comm errors
        private object _commErrorObject = new object();
        private int _commErrorCount = 0;
        
        private System.Threading.Timer _waitTimer;
        private DateTime _waitTimeStart;
        /// <summary>
        /// Starts true, so checkForCommError reports an error until the first connect succeeds.
        /// </summary>
        private Boolean _commError = true;
        /// <summary>
        /// Counts every failed register read across all passes; nothing in this class resets it.
        /// </summary>
        private int _failedReadAttempts = 0;
        private object _failedReadAttemptsObject = new object();
        /// <summary>
        /// Set by stop and cleared by start; the poll pass and TryReConnect check it so they do not
        /// re-arm timers after a stop.
        /// </summary>
        private bool _threadingTimerForceStop = false;
        //address and port last given to start, used again by TryReConnect
        private string _ipAddress;
        private Int32 _port;


        public ModbusTCPCommsService()
        {
            // Both timers are created with infinite due time and period, so nothing runs until
            // start arms one of them.
            _threadingTimer = new System.Threading.Timer(
                new System.Threading.TimerCallback(threadingTimerCallbackobject),
                null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

            _reconnectTimer = new System.Threading.Timer(
                new System.Threading.TimerCallback(recconnectTimerCallbackobject),
                null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }

        
        public void start(string IPAddress, Int32 Port)
        {

            // Closes the previous connection before the comms object is replaced.
            _modbusTCPComms.Close();
            _modbusTCPComms = new ModbusTCPComms();
            _ipAddress = IPAddress;
            _port = Port;

            // Cleared here so that a start after stop can again re-arm the poll and reconnect
            // timers.
            _threadingTimerForceStop = false;
            lock (_commErrorObject)
            {
                // The flag is raised before connecting, so readers see an error for the whole
                // attempt and not a stale success.
                _commError = true;
            }
            try
            {
                _modbusTCPComms.Connect(IPAddress, Port);
                lock (_commErrorObject)
                {
                    _commError = false;
                }
                // The first pass runs after 100 ms, and each pass disarms and re-arms the timer
                // itself, so passes do not overlap.
                _threadingTimer.Change(100, 100);
            }
            catch
            {
                lock (_commErrorObject)
                {
                    _commError = true;
                }
                // Reconnect attempts are scheduled every second; TryReConnect stops this timer on
                // entry, so each attempt is a one-shot.
                _reconnectTimer.Change(1000, 1000);
            }
         
        }

        /// <summary>
        /// Reads the shared flag under its lock, since start may change it from a reconnect timer
        /// thread.
        /// </summary>
        public Boolean checkForCommError()
        {
            Boolean returnVal = false;
            lock (_commErrorObject)
            {
                returnVal = _commError;
            }
            return returnVal;
        }

        




        public void stop()
        {
            // The flag is set before the timers are disarmed, so a pass already running does not
            // re-arm the poll timer when it ends.
            _threadingTimerForceStop = true;
            _threadingTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            _reconnectTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            _modbusTCPComms.Close();
        }



        /// <summary>
        /// Registers are appended, so the index getRegisterValuesUsingIndex expects is the position
        /// in the order of calls here; protocolID stays at its default of 0.
        /// </summary>
        public void addModbusReadRegister(string name, byte deviceAddress, Int16 registerAddress, ModbusRegisterInfo.ModbusRegisterType registerType, ModbusRegisterInfo.ModbusDataValueType dataValueType, int MessageDelay, int NumberOfRegisters, int ByteOffset, int numOfAsciiChars, int messageWaitTime)
        {
            ModbusRegisterInfo modbusRegister = new ModbusRegisterInfo();

            modbusRegister.Name = name;
            modbusRegister.DeviceAddress = deviceAddress;
            modbusRegister.RegisterAddress = registerAddress;
            modbusRegister.registerValue = 0;
            modbusRegister.RegisterType = registerType;
            modbusRegister.DataValueType = dataValueType;
            modbusRegister.messageDelay = MessageDelay;
            modbusRegister.ByteOffset = ByteOffset;
            modbusRegister.NumberOfRegisters = (Int16)NumberOfRegisters;
            modbusRegister.numOfAsciiChars = numOfAsciiChars;
            modbusRegister.messageWaitTime = messageWaitTime;

            lock (_modbusRegistersLockObject)
            {
                _modbusRegisters.Add(modbusRegister);
            }

        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException from the list when indexNum is negative or not below
        /// the number of added registers.
        /// </summary>
        public ModbusTransferValues getRegisterValuesUsingIndex(int indexNum)
        {
            ModbusTransferValues returnVal = new ModbusTransferValues();
            lock (_modbusRegistersLockObject)
            {
                returnVal.registerValue = _modbusRegisters[indexNum].registerValue;
                returnVal.CommError = _modbusRegisters[indexNum].CommError;
                returnVal.UpdateCount = _modbusRegisters[indexNum].UpdateCount;
                returnVal.CommErrorTypeEnum = _modbusRegisters[indexNum].ModbusRegisterErrorType;
                returnVal.AsciiValue = _modbusRegisters[indexNum].AsciiValue;
                
            }

            return returnVal;
        }

        /// <summary>
        /// Takes the first register whose name matches and copies only its value, CommError and
        /// UpdateCount; when no name matches, none of these are set on the returned object.
        /// </summary>
        public ModbusTransferValues getRegisterValue(string registerName )
        {
            ModbusTransferValues returnVal = new ModbusTransferValues();
            lock (_modbusRegistersLockObject)
            {

                foreach (ModbusRegisterInfo modbusReg in _modbusRegisters)
                {
                    if (modbusReg.Name == registerName)
                    {
                        returnVal.registerValue = modbusReg.registerValue;
                        returnVal.CommError = modbusReg.CommError;
                        returnVal.UpdateCount = modbusReg.UpdateCount;
                        break;
                    }

                }


            }
            return returnVal;
        }

        private void threadingTimerCallbackobject(object state)
        {
            ReadValuesModbusTCP();
           
        }



        private void recconnectTimerCallbackobject(object state)
        {
            TryReConnect();
        }

        /// <summary>
        /// The periodic reconnect timer is disarmed first so it cannot fire again while start runs;
        /// start re-arms it if this connect also fails.
        /// </summary>
        private void TryReConnect()
        {
            _reconnectTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            if (!_threadingTimerForceStop)
            {
                start(_ipAddress, _port);
            }
        }

        private void ReadValuesModbusTCP()
        {
            // The timer is stopped during the pass and re-armed after it unless stop() was called.
            _threadingTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

            for (int i = 0; i < _modbusRegisters.Count; i++)
            {

                // The lock is held for each register's network round trip, which can last up to
                // the 1 s receive timeout, so getters may block that long.
                lock (_modbusRegistersLockObject)
                {
                    Byte[] returnBytes = new Byte[0];
                    try
                    {

                        //read all the registers each time
                        Int16 transactionID = 0;
                        // The transaction ID is the register's index, and it falls back to 0 once
                        // the index reaches Int16.MaxValue.
                        if (i < Int16.MaxValue)
                        {
                            transactionID = (Int16)i;
                        }


                        // Reply buffer size; for 2 registers it is 11 + 8 = 19 bytes, and the
                        // converter takes data from byte 9 on.
                        Int16 resposeLength = (Int16)(11 + (4 * _modbusRegisters[i].NumberOfRegisters));

                        returnBytes = _modbusTCPComms.ReadRegisters(transactionID,
                                                                    _modbusRegisters[i].protocolID,
                                                                    _modbusRegisters[i].DeviceAddress,
                                                                    _modbusRegisters[i].RegisterAddress,
                                                                    _modbusRegisters[i].NumberOfRegisters,
                                                                    resposeLength,
                                                                    _modbusRegisters[i].RegisterType);


                        // A register counts as good once ReadRegisters returns; the converter
                        // gives double.MinValue or an empty string instead of throwing, so a reply
                        // that is too short still clears the error here.
                        _modbusRegisters[i].CommError = false;
                        _modbusRegisters[i].readErrorCount = 0;

                        TcpByteValueConverter converter = new TcpByteValueConverter();
                        // ASCII registers go through the string overload with their character
                        // count, and every other type uses the numeric overload.
                        if (_modbusRegisters[i].DataValueType == ModbusRegisterInfo.ModbusDataValueType.ASCII)
                        {
                            _modbusRegisters[i].AsciiValue = converter.convertValueFromReturnedBytes(returnBytes,
                                                                                                     _modbusRegisters[i].DataValueType,
                                                                                                     _modbusRegisters[i].ByteOffset,
                                                                                                     _modbusRegisters[i].numOfAsciiChars,
                                                                                                     TcpByteValueConverter.ModbusProtocolType.ModbusTcpMessage);
                        }
                        else
                        {
                            _modbusRegisters[i].registerValue = converter.convertValueFromReturnedBytes(returnBytes,
                                                                                                        _modbusRegisters[i].DataValueType,
                                                                                                        _modbusRegisters[i].ByteOffset,
                                                                                                        TcpByteValueConverter.ModbusProtocolType.ModbusTcpMessage);
                        }


                     

                    }

                    catch
                    {
                        // Any exception, whether a timeout, a closed connection or a null client,
                        // ends up here; it neither reconnects nor changes _commError.
                        _failedReadAttempts++;
                        _modbusRegisters[i].CommError = true;
                        _modbusRegisters[i].registerValue = 0;
                        _modbusRegisters[i].AsciiValue = "?";
                        // The per-register count stops at Int32.MaxValue rather than wrapping
                        // negative.
                        if (_modbusRegisters[i].readErrorCount != Int32.MaxValue)
                            _modbusRegisters[i].readErrorCount++;
                    }
                }
                
            }
            // The poll timer is re-armed only when stop has not been called during the pass.
            if (!_threadingTimerForceStop) _threadingTimer.Change(100, 100);
        }





        public void start()
        {
        }
    }
}
