/*
 * Polls a list of Modbus registers over one serial port, using three thread-pool timers that hand
 * control to each other. The wait timer waits out the current register's pause, sends a read
 * request for the next register and arms the poll timer, which collects the three-byte reply
 * header, then the payload and two CRC bytes, decodes the value into that register's entry and
 * hands back to the wait timer. Once more than three failures pile up without a good read between
 * them, polling halts and the reconnect timer reconnects through start. Callers read snapshots
 * under the register lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;

namespace TelvaDex.ModbusRTU
{
    public class ModbusRTUCommsService2
    {
        //properties
        public string _serialPortName
        {
            get;
            set;
        }

        /// <summary>
        /// Like the port name above, this and the parity and stop bits are read only by start,
        /// which copies them onto the port, so a change takes effect at the next start.
        /// </summary>
        public int _baudRate
        {
            get;
            set;
        }

        public Parity _parity
        {
            get;
            set;
        }

        public StopBits _stopBits
        {
            get;
            set;
        }

        //locks
        private object _commErrorObject = new object();
        private int _commErrorCount = 0;
        /// <summary>
        /// Starts true and stays true until a connect in start succeeds; it is read and written
        /// only under _commErrorObject.
        /// </summary>
        private bool _commError = true;
        /// <summary>
        /// Failures since the last good read, shared across all registers; ReadValuesModbusRTU
        /// halts polling once it exceeds 3, and error paths set it straight to 4 to force that.
        /// </summary>
        private int _failedReadAttempts = 0;
        private object _filedReadAttemptsObject = new object();
        //Threading
        private System.Threading.Timer _threadingTimer;
        /// <summary>
        /// All three timers are created disarmed; each callback first disarms its own timer and
        /// re-arms one of them on the way out, so normally only one of the poll and wait timers is
        /// running.
        /// </summary>
        private System.Threading.Timer _reconnectTimer;
        /// <summary>
        /// Fires every _waitTimerInterval ms to check whether the pause before the next request is
        /// over.
        /// </summary>
        private System.Threading.Timer _waitTimer;

        /// <summary>
        /// Checked before most re-arming of the poll and wait timers, and by TryReConnect, which
        /// does nothing while it is true; stop and TryReConnect set it, start clears it.
        /// </summary>
        private bool _threadingTimerForceStop = false;

        //comms
        public ModbusRTUComms _modbusRTUComms = new ModbusRTUComms();

        //list of registers
        public List<ModbusRegisterInfo> _modbusRegisters = new List<ModbusRegisterInfo>();
        /// <summary>
        /// Guards the register list and also serializes the serial reads, the request send and
        /// changes to _responseBytes.
        /// </summary>
        public Object _modbusRegistersLockObject = new Object();
        /// <summary>
        /// Index of the register whose request is outstanding; SendNextReadRegisterRequest advances
        /// it before each send.
        /// </summary>
        private int _currentRegisterCount = 0;
        private byte[] _firstThreeBytes = new byte[3];
        /// <summary>
        /// True once the three header bytes of the current reply are in _responseBytes; cleared
        /// when a cycle ends.
        /// </summary>
        private bool _firstBytesRead = false;
        /// <summary>
        /// Payload length taken from the header's byte-count field, not counting the two CRC bytes.
        /// </summary>
        private int _currentNumberOfBytesToRead;
        private int _currentFunctionCode;
        /// <summary>
        /// Poll timer period while a reply is awaited.
        /// </summary>
        private int _pullTimerInterval = 10; //milliseconds
        private int _waitTimerInterval = 20;//milliseconds
        
        //response Bytes
        private DateTime _lastSent;
        /// <summary>
        /// Together with _lastSent, marks the start of the pause before the next request; _lastSent
        /// starts the 500 ms reply timeout.
        /// </summary>
        private DateTime _waitTimeStart;
        /// <summary>
        /// Extra milliseconds added to every register's own messageDelay before its payload is
        /// read.
        /// </summary>
        public int _messageReadDelay = 0;

        public object _responseBytesLockObject = new Object();
        /// <summary>
        /// Bytes of the reply being received, header first; cleared before each request.
        /// </summary>
        public List<Byte> _responseBytes = new List<Byte>();

        /// <summary>
        /// Configured by start and handed to _modbusRTUComms.connect; BytesToRead is read from it
        /// directly.
        /// </summary>
        public SerialPort _serialPort;


        /// <summary>
        /// Sets default settings and creates the timers with due time -1, so nothing runs until
        /// start.
        /// </summary>
        public ModbusRTUCommsService2()
        {
            _serialPortName = "COM 1";
            _baudRate = 9600;
            _parity = Parity.None;
            _stopBits = StopBits.One;
            _threadingTimer = new System.Threading.Timer(threadingTimerCallbackobject, null, -1, -1);
            _reconnectTimer = new System.Threading.Timer(recconnectTimerCallbackobject, null, -1, -1);
            _waitTimer = new System.Threading.Timer(waitTimerCallbackobject, null, -1, -1);
            _serialPort = new SerialPort();
        }

        //public methods
        public void start()
        {
            //set serial port
            _serialPort.PortName = _serialPortName;
            _serialPort.BaudRate = _baudRate;
            _serialPort.Parity = _parity;
            _serialPort.StopBits = _stopBits;
            // Eight data bits are fixed; they are not among the settable properties.
            _serialPort.DataBits = 8;


            // Cleared first so the callbacks started below may re-arm their timers after a
            // reconnect or stop.
            _threadingTimerForceStop = false;
            // Reported as an error until connect succeeds, so checkForCommError is true for the
            // whole attempt.
            lock (_commErrorObject)
            {
                _commError = true;
            }
            //then start read thread
            try
            {
                // Any exception from connect sends control to the reconnect timer, which first
                // fires after one second.
                _modbusRTUComms.connect(_serialPort);
                lock (_commErrorObject)
                {
                    _commError = false;
                }
            }
            catch
            {
                //start timer. 
                lock (_commErrorObject)
                {
                    _commError = true;
                }
                // TryReConnect disarms this timer first, so the 1000 ms period acts as a one-shot
                // that each failed attempt re-arms.
                _reconnectTimer.Change(1000, 1000);

            }

          

            bool tempCommError;
            lock (_commErrorObject)
            {
                tempCommError = _commError;
            }

            // Only a connected port starts the cycle: the wait timer begins with the current
            // register's pause, measured from now.
            if (tempCommError == false)
            {
                //start threat
                _waitTimeStart = System.DateTime.Now;
                _waitTimer.Change(_waitTimerInterval, _waitTimerInterval);

            }
            
        }

        /// <summary>
        /// Returns the flag read under its lock; it is true before the first connect succeeds,
        /// after a connect failure, after the failure count passes three and after BytesToRead
        /// throws.
        /// </summary>
        public bool checkForCommError()
        {
            bool tempCommError;
           
                lock (_commErrorObject)
                {
                    tempCommError = _commError;
                }



            
            return tempCommError;
        }

        private void threadingTimerCallbackobject(object state)
        {

            ReadValuesModbusRTU();

        }

        private void recconnectTimerCallbackobject(object state)
        {
            TryReConnect();
        }

        private void waitTimerCallbackobject(object state)
        {
            waitBeforeNextMessage();


        }

        /// <summary>
        /// Runs on the reconnect timer. Setting the stop flag before disconnecting keeps poll and
        /// wait callbacks that check it from re-arming, and start clears it again; after stop the
        /// flag is already true, so a late tick does nothing.
        /// </summary>
        private void TryReConnect()
        {
            //stop timer
            _reconnectTimer.Change(-1, -1);

            if (_threadingTimerForceStop == false)
            {
                //stop timer
                _threadingTimer.Change(-1, -1);
                _reconnectTimer.Change(-1, -1);
                _threadingTimerForceStop = true;

                //try to restart connection
                String storedPortName = _serialPort.PortName;
                int storedBaudRate = _serialPort.BaudRate;

                // Reply parsing state and failure counters are reset for a fresh cycle;
                // _currentRegisterCount is kept, so polling resumes after the register that was
                // current.
                _firstBytesRead = false;
                _modbusRTUComms.disconnect();
                _commErrorCount = 0;
                _failedReadAttempts = 0;

                // If start fails again it re-arms the reconnect timer, so attempts repeat every
                // second until one connects or stop is called.
                start();
            }
        }

        public void stop()
        {
            // Set first so that a callback running during the disarming below does not re-arm a
            // timer on its checked paths.
            _threadingTimerForceStop = true;
            _threadingTimer.Change(-1, -1);
            _waitTimer.Change(-1, -1);
            _reconnectTimer.Change(-1, -1);
            // Gives a callback already running time to finish before the timers are disposed; new
            // disarmed ones replace them so that start can run again.
            System.Threading.Thread.Sleep(1000);
            // The reconnect timer is only disarmed here, not disposed or replaced.
            _threadingTimer.Dispose();
            _waitTimer.Dispose();
            _threadingTimer = new System.Threading.Timer(threadingTimerCallbackobject, null, -1, -1);
            _waitTimer = new System.Threading.Timer(waitTimerCallbackobject, null, -1, -1);
            _modbusRTUComms.disconnect();
        }

        /// <summary>
        /// Appends a register; list order is polling order and the new entry starts with value 0.
        /// NumberOfRegisters must fit Int16, at most 32767, since it is cast down.
        /// </summary>
        public void addModbusRTUReadRegister(String name, byte deviceAddress, Int16 registerAddress, ModbusRegisterInfo.ModbusRegisterType registerType, ModbusRegisterInfo.ModbusDataValueType dataValueType, Int32 MessageDelay, Int32 NumberOfRegisters, Int32 ByteOffset, Int32 numOfAsciiChars, Int32 messageWaitTime)
        {
            ModbusRegisterInfo registerInfo = new ModbusRegisterInfo();
            registerInfo.Name = name;
            registerInfo.DeviceAddress = deviceAddress;
            registerInfo.RegisterAddress = registerAddress;
            registerInfo.registerValue = 0;
            registerInfo.RegisterType = registerType;
            registerInfo.DataValueType = dataValueType;
            registerInfo.messageDelay = MessageDelay;
            registerInfo.ByteOffset = ByteOffset;
            registerInfo.NumberOfRegisters = (Int16)NumberOfRegisters;
            registerInfo.numOfAsciiChars = numOfAsciiChars;
            registerInfo.messageWaitTime = messageWaitTime;

            lock (_modbusRegistersLockObject)
            {
                //additional code for thread safety
                _modbusRegisters.Add(registerInfo);
            }
        }

        /// <summary>
        /// Copies five fields of the entry at indexNum while holding the register lock; an index
        /// outside 0 to Count-1 makes the list indexer throw ArgumentOutOfRangeException.
        /// </summary>
        public ModbusTransferValues getRegisterValuesUsingIndex(int indexNum)
        {
            ModbusTransferValues transferValues = new ModbusTransferValues();

            lock (_modbusRegistersLockObject)
            {
                transferValues.registerValue = _modbusRegisters[indexNum].registerValue;
                transferValues.CommError = _modbusRegisters[indexNum].CommError;
                transferValues.UpdateCount = _modbusRegisters[indexNum].UpdateCount;
                transferValues.CommErrorTypeEnum = _modbusRegisters[indexNum].ModbusRegisterErrorType;
                transferValues.AsciiValue = _modbusRegisters[indexNum].AsciiValue;
            }
            
            return transferValues;
        }

        /// <summary>
        /// Linear search by exact, case-sensitive name; with duplicate names the first added wins.
        /// Only value, error flag and update count are copied, and an unknown name returns the new
        /// ModbusTransferValues unchanged.
        /// </summary>
        public ModbusTransferValues getRegisterValue(String registerName)
        {
            ModbusTransferValues transferValues = new ModbusTransferValues();

            lock (_modbusRegistersLockObject)
            {
                foreach (ModbusRegisterInfo register in _modbusRegisters)
                {
                    if (register.Name == registerName)
                    {
                        transferValues.registerValue = register.registerValue;
                        transferValues.CommError = register.CommError;
                        transferValues.UpdateCount = register.UpdateCount;
                        
                        
                        break;
                    }
                }
            }
            
            return transferValues;
        }

        //private methods

        private void ReadValuesModbusRTU()
        {
            // Poll timer callback body. The timer is disarmed on entry, and each exit path below
            // re-arms the poll, wait or reconnect timer, or none once stopped, so each pass
            // decides what runs next.
            _threadingTimer.Change(-1, -1);

            bool readNext = false;

            // More than three failures since the last good read: flag the comm error and stop
            // polling, leaving the reconnect timer to take over unless stop was called. Example:
            // after four timeouts in a row the count is 4, so the first poll after the fifth
            // request returns here.
            if (_failedReadAttempts > 3)
            {
                //shutdown thread, set comm error to true
                lock (_commErrorObject)
                {
                    _commError = true;
                }

                //restart
                if (_threadingTimerForceStop != true)
                    _reconnectTimer.Change(1000, 1000);

                
                return;
            }

            //read from serial port
            int bytesToRead = 0;
            // A throwing BytesToRead, as on a closed port, forces the count to 4 and leaves
            // bytesToRead at 0, so this pass goes on to the timeout check with no bytes and a
            // later pass halts.
            try
            {
                lock (_modbusRegistersLockObject)
                {
                    bytesToRead = _serialPort.BytesToRead;
                }

            }
            catch
            {
                _failedReadAttempts = 4;

                lock (_commErrorObject)
                {
                    _commError = true;
                }
            }


            // The header is requested once at least three bytes are waiting.
            if ((bytesToRead >= 3) && (_firstBytesRead == false))
            {
                //read device address, function code and number of expected bytes
                this.readNumberOfMessageBytes();

                // Set only when all three header bytes are held; if fewer arrived they stay in
                // _responseBytes and a later pass asks for the rest before any payload is read.
                if (_responseBytes.Count >= 3)
                {
                    _firstBytesRead = true;

                    // The reply must echo the request's function code, an input or holding
                    // register read according to the register type.
                    Int16 ExpectedFunctionCode = (int)ModbusRTUComms.ModbusFunctionCode.ReadInputRegistersRequest;
                    if (_modbusRegisters[_currentRegisterCount].RegisterType == ModbusRegisterInfo.ModbusRegisterType.HoldingRegister)
                    {
                        ExpectedFunctionCode = (int)ModbusRTUComms.ModbusFunctionCode.ReadHoldingRegistersRequest;
                    }

                    // On a mismatch the rest of the reply is not read; the readNext branch below
                    // counts a failure and moves on, and the input buffer is discarded before the
                    // next request.
                    if (_currentFunctionCode != ExpectedFunctionCode)
                    {
                        readNext = true;
                        _modbusRegisters[_currentRegisterCount].ModbusRegisterErrorType = ModbusRegisterInfo.CommErrorType.InvalidReturnFunctionCode;
                        
                    }

                }
            }

            // Bytes still needed are the payload count plus two CRC bytes, less payload bytes
            // already collected past the header. Example: a 2-register reply has byte count 4, so
            // 6 bytes follow the header; with 2 already held (Count 5), 4 more must be waiting.
            if ((bytesToRead >= (_currentNumberOfBytesToRead + 2 - (_responseBytes.Count - 3))) && (_firstBytesRead == true) && (readNext == false))
            {
                try
                {
                    readData();

                }
                catch
                {
                    // Any exception escaping readData forces the failure count to 4; the poll
                    // re-armed here then halts on its next pass and hands over to the reconnect
                    // timer.
                    _failedReadAttempts = 4;

                    _threadingTimer.Change(_pullTimerInterval, _pullTimerInterval);
                }
            }
            else if (readNext == false)
            {
                //look for timeout error
                TimeSpan tempSpan = System.DateTime.Now - _lastSent;
                // Too few bytes yet: keep polling unless 500 ms have passed since the request went
                // out.
                double milliseconds = tempSpan.TotalMilliseconds;


                if (milliseconds > 500) // if cycle is longer than 500 milliseconds, there is a problem
                {
                    // A timeout counts against both the shared failure count and this register's
                    // readErrorCount; when the latter exceeds MaxErrorCount the register reports
                    // CommError with value 0 and its count restarts. Example: with MaxErrorCount
                    // 2, the third timeout without a good read sets CommError.
                    _modbusRegisters[_currentRegisterCount].ModbusRegisterErrorType = ModbusRegisterInfo.CommErrorType.CommTimeoutExceeded;
                    _failedReadAttempts++;
                    _modbusRegisters[_currentRegisterCount].readErrorCount++;
                    if (_modbusRegisters[_currentRegisterCount].readErrorCount > _modbusRegisters[_currentRegisterCount].MaxErrorCount)
                    {
                        if (_firstBytesRead == false)
                            _modbusRegisters[_currentRegisterCount].registerValue = 0;
                        else
                            _modbusRegisters[_currentRegisterCount].registerValue = 0;

                        _modbusRegisters[_currentRegisterCount].CommError = true;
                        _modbusRegisters[_currentRegisterCount].readErrorCount = 0;
                    }
                    // The partial reply is abandoned and the wait timer starts this register's
                    // pause, after which the next register is requested.
                    _firstBytesRead = false;
                    _waitTimeStart = System.DateTime.Now;
                    _waitTimer.Change(_waitTimerInterval, _waitTimerInterval);
                }
                else
                {
                    // Still within 500 ms: poll again in _pullTimerInterval ms unless stopped.
                    if (_threadingTimerForceStop != true)
                        _threadingTimer.Change(_pullTimerInterval, _pullTimerInterval);
                }

            }
            else if (readNext == true)
            {
                // Wrong function code counts against the shared and per-register failure counts as
                // a timeout does; once readErrorCount exceeds MaxErrorCount, each further mismatch
                // keeps CommError set with value 0.
                _failedReadAttempts++;

                _modbusRegisters[_currentRegisterCount].readErrorCount++;
                if (_modbusRegisters[_currentRegisterCount].readErrorCount > _modbusRegisters[_currentRegisterCount].MaxErrorCount)
                {
                    _modbusRegisters[_currentRegisterCount].registerValue = 0;
                    _modbusRegisters[_currentRegisterCount].CommError = true;
                }
                _firstBytesRead = false;
                _waitTimeStart = System.DateTime.Now;
                _waitTimer.Change(_waitTimerInterval, _waitTimerInterval);
            }
        }

        /// <summary>
        /// Asks the comms object only for the header bytes still missing, 3 minus those held, and
        /// appends as many as its _bytesRead reports, so a short read leaves the header for a later
        /// call. In a Modbus RTU read reply byte 1 is the function code and byte 2 the payload byte
        /// count.
        /// </summary>
        public void readNumberOfMessageBytes()
        {
            lock (_modbusRegistersLockObject)
            {

                //find out number of bytes to read
                //read device address, function code and bytes to read from register
                //8 bit address, 8 bit function, 8 bit byte count
                int numofBytesToRead = 3 - _responseBytes.Count;
                byte[] ReceivedBytes = _modbusRTUComms.receiveFirstBytes(numofBytesToRead);
                int numOfBytesFromFunc = _modbusRTUComms._bytesRead;
                for (int i = 0; i < numOfBytesFromFunc; i++)
                {
                    _responseBytes.Add(ReceivedBytes[i]);
                }

                if (_responseBytes.Count >= 3)
                {
                    _currentNumberOfBytesToRead = _responseBytes[2];
                    _currentFunctionCode = _responseBytes[1];
                }

            }
        }

        /// <summary>
        /// Receives the rest of the reply and appends it; once the frame is complete it is decoded
        /// into the current register and the pause before the next request starts, otherwise the
        /// poll timer runs again.
        /// </summary>
        public void readData()
        {
            bool tempReadOK = false;

            lock (_modbusRegistersLockObject)
            {
                // Sleeps while holding the register lock, so index and name lookups from other
                // threads block for that long.
                System.Threading.Thread.Sleep(_modbusRegisters[_currentRegisterCount].messageDelay + _messageReadDelay);

                bool readSuccessful = false;
                byte[] returnBytes = new byte[0];
                try
                {
                    returnBytes = _modbusRTUComms.receiveReadRegisterBytes();
                    readSuccessful = true;
                    // UpdateCount counts successful receives and stays within 0 to 999: 999 plus
                    // one gives 1000, which is reset to 0.
                    _modbusRegisters[_currentRegisterCount].UpdateCount = _modbusRegisters[_currentRegisterCount].UpdateCount + 1;
                    if (_modbusRegisters[_currentRegisterCount].UpdateCount > 999)
                        _modbusRegisters[_currentRegisterCount].UpdateCount = 0;
                }
                catch
                {
                    // A failed receive does not end the cycle by itself: readErrorCount rises,
                    // CommError is set past MaxErrorCount, and if the frame is still short the
                    // poll timer is re-armed below.
                    readSuccessful = false;
                    _modbusRegisters[_currentRegisterCount].readErrorCount++;
                    if (_modbusRegisters[_currentRegisterCount].readErrorCount > _modbusRegisters[_currentRegisterCount].MaxErrorCount)
                    {
                        _modbusRegisters[_currentRegisterCount].CommError = true;
                    }


                }



                // Only as many bytes as _bytesRead reports are appended, so a short receive is
                // completed on a later pass.
                for (int bytesCount = 0; bytesCount < _modbusRTUComms._bytesRead; bytesCount++)
                {
                    _responseBytes.Add(returnBytes[bytesCount]);
                }

                // Complete once header, payload and two CRC bytes are held; the whole frame is
                // passed to the decoder, which skips the 3 header bytes plus ByteOffset.
                if ((_responseBytes.Count - 3) >= (_currentNumberOfBytesToRead + 2))
                {
                    byte[] tempArray = _responseBytes.ToArray();


                    bool writeRecordToRegister = true;

                    //write to list
                    if (writeRecordToRegister)
                    {
                        // ASCII registers fill AsciiValue and keep their previous registerValue;
                        // all other types fill registerValue.
                        if (_modbusRegisters[_currentRegisterCount].DataValueType == ModbusRegisterInfo.ModbusDataValueType.ASCII)
                            _modbusRegisters[_currentRegisterCount].AsciiValue = convertValueFromReturnedBytes(tempArray, _modbusRegisters[_currentRegisterCount].DataValueType, _modbusRegisters[_currentRegisterCount].ByteOffset, _modbusRegisters[_currentRegisterCount].numOfAsciiChars);
                        else
                        _modbusRegisters[_currentRegisterCount].registerValue = convertValueFromReturnedBytes(tempArray, _modbusRegisters[_currentRegisterCount].DataValueType, _modbusRegisters[_currentRegisterCount].ByteOffset);
                        // A good read clears the register's error state, and below also the shared
                        // failure count.
                        _modbusRegisters[_currentRegisterCount].CommError = false;
                        _modbusRegisters[_currentRegisterCount].readErrorCount = 0;
                        _modbusRegisters[_currentRegisterCount].ModbusRegisterErrorType = ModbusRegisterInfo.CommErrorType.None;
                    }
                    else
                    {
                        _modbusRegisters[_currentRegisterCount].CommError = true;
                        _modbusRegisters[_currentRegisterCount].readErrorCount++;
                        _modbusRegisters[_currentRegisterCount].registerValue = Double.MinValue;

                    }

                    _firstBytesRead = false;
                    _failedReadAttempts = 0;
                    tempReadOK = true;

                    
                }

            }

            // A complete frame starts the pause before the next request; an incomplete one polls
            // again for the rest.
            if (_threadingTimerForceStop != true)
            {
                if (tempReadOK == false)
                    _threadingTimer.Change(_pullTimerInterval, _pullTimerInterval);
                else
                {
                    _waitTimeStart = System.DateTime.Now;
                    _waitTimer.Change(_waitTimerInterval, _waitTimerInterval);
                }
            }

            


        }


        /// <summary>
        /// Wait timer callback body. Both timers are disarmed first, then, unless stopped, one is
        /// re-armed: the poll timer after a request is sent, or the wait timer to check again in
        /// _waitTimerInterval ms.
        /// </summary>
        private void waitBeforeNextMessage()
        {
            _waitTimer.Change(-1, -1);

            _threadingTimer.Change(-1, -1);

            TimeSpan tempTimeSpan = System.DateTime.Now - _waitTimeStart;
            // Each register sets its own pause between the end of its cycle and the next request.
            // With no register listed yet nothing is sent, and the wait timer keeps checking.
            double waitTime = Double.MaxValue;
            if (_modbusRegisters.Count > 0)
                waitTime = Convert.ToDouble(_modbusRegisters[_currentRegisterCount].messageWaitTime);
            double milliseconds = tempTimeSpan.TotalMilliseconds;

            // Example: messageWaitTime 100 with a 20 ms wait period sends after about five ticks,
            // once 100 ms have passed since _waitTimeStart.
            if (milliseconds >= waitTime)
            {
                SendNextReadRegisterRequest();
                if (_threadingTimerForceStop != true)
                    _threadingTimer.Change(_pullTimerInterval, _pullTimerInterval);
            }
            else
            {
                if (_threadingTimerForceStop != true)
                    _waitTimer.Change(_waitTimerInterval, _waitTimerInterval);
            }
        }

        /// <summary>
        /// Advances the index cyclically, then sends. Example with three registers: 0 goes to 1, 1
        /// to 2, 2 to 0; since the index starts at 0, the first request after start goes to
        /// register 1, or to register 0 when only one is listed.
        /// </summary>
        private void SendNextReadRegisterRequest()
        {
            //process next address in list
            //rotate to next.  Request as many registers as we would like starting at _modbusRegisters[_currentRegisterCount].registerAddress
            if (_currentRegisterCount < (_modbusRegisters.Count - 1))
            {
                _currentRegisterCount++;
            }
            else
            {
                _currentRegisterCount = 0;
            }

            lock (_modbusRegistersLockObject)
            {
                try
                {
                    // Bytes left from an abandoned reply are dropped from the reply buffer and
                    // both port buffers before the new request goes out.
                    _responseBytes.Clear();

                    _modbusRTUComms._serialPort.DiscardInBuffer();
                    _modbusRTUComms._serialPort.DiscardOutBuffer();

                    _modbusRTUComms.sendReadHoldingRegisterRequest(_modbusRegisters[_currentRegisterCount].DeviceAddress, _modbusRegisters[_currentRegisterCount].RegisterAddress, _modbusRegisters[_currentRegisterCount].NumberOfRegisters, _modbusRegisters[_currentRegisterCount].RegisterType );

                    // Set only after a successful send; it starts the 500 ms reply timeout checked
                    // in ReadValuesModbusRTU.
                    _lastSent = System.DateTime.Now;
                }
                catch
                {
                    // A failed send forces the failure count to 4, so the first poll pass
                    // afterwards halts polling and schedules a reconnect.
                    _failedReadAttempts = 4;
                }
            }
        }

        /// <summary>
        /// Returns the first numberOfChars bytes found ByteOffset bytes past the 3-byte header as
        /// ASCII text; the text is empty when fewer bytes are available or the type is not ASCII.
        /// </summary>
        private String convertValueFromReturnedBytes(byte[] ReturnedBytes, ModbusRegisterInfo.ModbusDataValueType dataValueType, Int32 byteOffset, Int32 numberOfChars)
        {
            String modbusRegisterValueAscii = "";
            // An offset at or past the end of the payload leaves no payload bytes to decode.
            if ((ReturnedBytes.Length - 3 - byteOffset) <= 0)
            {
                byteOffset = ReturnedBytes.Length - 3;
            }

            // The copied tail runs to the end of the frame, so it also holds the two CRC bytes.
            byte[] tempArray = new byte[ReturnedBytes.Length - 3 - byteOffset];
            for (int i = 0; i < (ReturnedBytes.Length - 3 - byteOffset); i++)
            {
                tempArray[i] = ReturnedBytes[i + 3 + byteOffset];
            }

            try
            {
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.ASCII)
                {
                    if (tempArray.Length >= numberOfChars)
                    {
                        byte[] TempOnlyGood = new byte[numberOfChars];
                        for (int i = 0; i < numberOfChars; i++)
                        {
                            TempOnlyGood[i] = tempArray[i];

                        }
                        // Encoding.ASCII turns bytes above 127 into '?'.
                        modbusRegisterValueAscii = System.Text.Encoding.ASCII.GetString(TempOnlyGood);
                    }
                }
            }
            catch
            {
                modbusRegisterValueAscii = "";

            }


            return modbusRegisterValueAscii;
        }



        /// <summary>
        /// Decodes the bytes from 3 + byteOffset to the end of the frame as dataValueType;
        /// Double.MinValue marks a value that could not be decoded, from too few bytes, an
        /// exception or a type no check below matches. Example: a 9-byte reply for two registers
        /// with offset 0 leaves a 6-byte tail, of which Int32 uses the first 4.
        /// </summary>
        private double convertValueFromReturnedBytes(byte[] ReturnedBytes, ModbusRegisterInfo.ModbusDataValueType dataValueType, Int32 byteOffset)
        {
            // An offset past the payload is clamped so the tail is empty and every type below
            // yields Double.MinValue.
            if ((ReturnedBytes.Length - 3 - byteOffset) <= 0)
            {
                byteOffset = ReturnedBytes.Length - 3;
            }
            
            byte[] tempArray = new byte[ReturnedBytes.Length - 3 - byteOffset];
            for (int i = 0; i < (ReturnedBytes.Length - 3 - byteOffset); i++)
            {
                tempArray[i] = ReturnedBytes[i + 3 + byteOffset];
            }

            double modbusRegisterValue = Double.MinValue;
            try
            {

               // Any nonzero first byte gives 1, zero gives 0.
               if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Bool)
                {
                    if (tempArray.Length >= 1)
                    {
                        Boolean tempBool = BitConverter.ToBoolean(tempArray, 0);
                        modbusRegisterValue = Convert.ToDouble(tempBool);
                    }
                    else
                    {
                        modbusRegisterValue = Double.MinValue;
                    }
                }

                // The first byte read unsigned, 0 to 255.
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Byte)
                {
                    if (tempArray.Length >= 1)
                    {
                        byte tempByte = tempArray[0];
                        modbusRegisterValue = Convert.ToDouble(tempByte);
                    }
                    else
                    {
                        modbusRegisterValue = Double.MinValue;
                    }
                }

                // DoubleFloat, Int64 and UInt64 use the first 8 bytes, four registers' worth.
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.DoubleFloat)
                {
                    if (tempArray.Length >= 8)
                    {
                        byte[] TempOnlyGood = new byte[8];
                        for (Int32 i = 0; i < 8; i++)
                        {
                            TempOnlyGood[i] = tempArray[i];
                        }
                        // Modbus sends the most significant byte first; reversing on a
                        // little-endian host lets BitConverter read it.
                        TempOnlyGood = changeBytesToNetworkOrder(TempOnlyGood);
                        modbusRegisterValue = BitConverter.ToDouble(TempOnlyGood, 0);
                    }
                    else
                    {
                        modbusRegisterValue = Double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Int16)
                {
                    if (tempArray.Length >= 2)
                    {
                        byte[] TempOnlyGood = new byte[2];
                        TempOnlyGood[0] = tempArray[0];
                        TempOnlyGood[1] = tempArray[1];

                        // Example: bytes FF FE become FE FF and read as -2, while UInt16 below
                        // reads the same bytes as 65534.
                        TempOnlyGood = changeBytesToNetworkOrder(TempOnlyGood);
                        modbusRegisterValue = BitConverter.ToInt16(TempOnlyGood, 0);
                    }
                    else
                    {
                        modbusRegisterValue = Double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Int32)
                {
                    if (tempArray.Length >= 4)
                    {
                        byte[] TempOnlyGood = new byte[4];
                        for (Int32 i = 0; i < 4; i++)
                        {
                            TempOnlyGood[i] = tempArray[i];
                        }

                        TempOnlyGood = changeBytesToNetworkOrder(TempOnlyGood);
                        modbusRegisterValue = BitConverter.ToInt32(TempOnlyGood, 0);
                    }
                    else
                    {
                        modbusRegisterValue = Double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Int64)
                {
                    if (tempArray.Length >= 8)
                    {
                        byte[] TempOnlyGood = new byte[8];
                        for (Int32 i = 0; i < 8; i++)
                        {
                            TempOnlyGood[i] = tempArray[i];
                        }

                        TempOnlyGood = changeBytesToNetworkOrder(TempOnlyGood);
                        modbusRegisterValue = BitConverter.ToInt64(TempOnlyGood, 0);
                    }
                    else
                    {
                        modbusRegisterValue = Double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Sbyte)
                {
                    if (tempArray.Length >= 1)
                    {
                        // Taken as two's complement, so bytes 0x80-0xFF are negative.
                        sbyte tempSbyte = unchecked((sbyte)tempArray[0]);
                        modbusRegisterValue = tempSbyte;
                    }
                    else
                    {
                        modbusRegisterValue = Double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.SingleFloat)
                {
                    if (tempArray.Length >= 4)
                    {
                        byte[] TempOnlyGood = new byte[4];
                        for (Int32 i = 0; i < 4; i++)
                        {
                            TempOnlyGood[i] = tempArray[i];
                        }

                        TempOnlyGood = changeBytesToNetworkOrder(TempOnlyGood);
                        modbusRegisterValue = BitConverter.ToSingle(TempOnlyGood, 0);
                    }
                    else
                    {
                        modbusRegisterValue = Double.MinValue;
                    }
                }

                // The two 16-bit registers come in the opposite order: after the reversal the
                // halves are swapped, so wire bytes w0 w1 w2 w3 are read as the value w2 w3 w0 w1,
                // the second register holding the high half.
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.SingleFloatSwapped)
                {
                    if (tempArray.Length >= 4)
                    {
                        //first change to network order
                        byte[] TempOnlyGood = new byte[4];
                        for (Int32 i = 0; i < 4; i++)
                        {
                            TempOnlyGood[i] = tempArray[i];
                        }
                        TempOnlyGood = changeBytesToNetworkOrder(TempOnlyGood);

                        //now order by [2] [3] [0] [1]
                        byte[] TempOnlyUsed = new byte[4];
                        TempOnlyUsed[0] = TempOnlyGood[2];
                        TempOnlyUsed[1] = TempOnlyGood[3];
                        TempOnlyUsed[2] = TempOnlyGood[0];
                        TempOnlyUsed[3] = TempOnlyGood[1];


                        modbusRegisterValue = BitConverter.ToSingle(TempOnlyUsed, 0);
                    }
                    else
                    {
                        modbusRegisterValue = Double.MinValue;
                    }
                }


                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.UInt16)
                {
                    if (tempArray.Length >= 2)
                    {
                        byte[] TempOnlyGood = new byte[2];
                        TempOnlyGood[0] = tempArray[0];
                        TempOnlyGood[1] = tempArray[1];

                        TempOnlyGood = changeBytesToNetworkOrder(TempOnlyGood);
                        modbusRegisterValue = BitConverter.ToUInt16(TempOnlyGood, 0);
                    }
                    else
                    {
                        modbusRegisterValue = Double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.UInt32)
                {
                    if (tempArray.Length >= 4)
                    {
                        byte[] TempOnlyGood = new byte[4];
                        for (Int32 i = 0; i < 4; i++)
                        {
                            TempOnlyGood[i] = tempArray[i];
                        }

                        TempOnlyGood = changeBytesToNetworkOrder(TempOnlyGood);
                        modbusRegisterValue = BitConverter.ToUInt32(TempOnlyGood, 0);
                    }
                    else
                    {
                        modbusRegisterValue = Double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.UInt64)
                {
                    if (tempArray.Length >= 8)
                    {
                        byte[] TempOnlyGood = new byte[8];
                        for (Int32 i = 0; i < 8; i++)
                        {
                            TempOnlyGood[i] = tempArray[i];
                        }

                        TempOnlyGood = changeBytesToNetworkOrder(TempOnlyGood);
                        modbusRegisterValue = BitConverter.ToUInt64(TempOnlyGood, 0);
                    }
                    else
                    {
                        modbusRegisterValue = Double.MinValue;
                    }
                }



            }
            catch
            {
                // An exception from any conversion gives the same Double.MinValue as a short tail.
                modbusRegisterValue = Double.MinValue;
            }

           
            return modbusRegisterValue;
        }

        /// <summary>
        /// On a big-endian host this returns the input, which is already in wire order.
        /// </summary>
        private byte[] changeBytesToNetworkOrder(byte[] byteArray)
        {

            // Reversal is its own inverse, so the same call maps host order to wire order and
            // back; the decoders above use it to turn wire order into host order. Reverse builds a
            // new array, leaving the input untouched.
            byte[] tempByteArray = byteArray;
            if (BitConverter.IsLittleEndian)
                tempByteArray = byteArray.Reverse().ToArray();

            return tempByteArray;
            
        }
    }




}
