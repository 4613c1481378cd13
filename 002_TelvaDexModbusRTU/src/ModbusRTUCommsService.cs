/*
 * Polls a list of Modbus registers over a serial port and slips in one-off reads and writes that
 * callers queue. Three System.Threading timers pass control from one to the next. The wait timer
 * holds the per-register gap and then sends the next request, taking a queued manual item before
 * the next polled register. The poll timer then collects the reply in two stages: first the
 * header, which gives the function code and body length, then the rest, which is checked and
 * decoded before control returns to the wait timer. Each callback disarms its own timer on entry.
 * After more than three consecutive failures the comm-error flag is set, and a reconnect timer
 * disconnects and calls start again.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Linq;



namespace TelvaDex.ModbusRTU
{
    public class ModbusRTUCommsService 
    {
        /// <summary>
        /// Guards _commError, which the timer callbacks write and checkForCommError reads from the
        /// caller's thread.
        /// </summary>
        private object _commErrorObject = new object();
        private int _commErrorCount = 0;
        /// <summary>
        /// Starts true, so checkForCommError reports an error until start has connected
        /// successfully.
        /// </summary>
        private bool _commError = true;
        /// <summary>
        /// Counts consecutive timeouts and wrong replies. Once it is above 3, the next poll sets
        /// the comm error and arms reconnect. Several catch blocks set it straight to 4 to force
        /// that path, and a complete reply resets it to 0.
        /// </summary>
        private int _failedReadAttempts = 0;
        private object _filedReadAttemptsObject = new object();
        /// <summary>
        /// While true, the callbacks do not re-arm the poll or wait timers. stop and TryReConnect
        /// set it, and start clears it.
        /// </summary>
        private bool _threadingTimerForceStop = false;
        public ModbusRTUComms _modbusRTUComms = new ModbusRTUComms();
        public List<ModbusRegisterInfo> _modbusRegisters = new List<ModbusRegisterInfo>();
        public object _modbusRegistersLockObject = new object();
        /// <summary>
        /// Index into _modbusRegisters of the register being polled. SendNextReadRegisterRequest
        /// advances it just before each polled send and wraps it to 0 after the last entry.
        /// </summary>
        int _currentRegisterCount = 0;
        byte[] _firstThreeBytes = new byte[3];
        /// <summary>
        /// Set once the reply header has been read and its function code and length decoded. Every
        /// finished, failed or timed-out exchange clears it so that the next reply starts with a
        /// fresh header read.
        /// </summary>
        bool _firstBytesRead = false;
        /// <summary>
        /// The poll timer checks the port every 10 ms while a reply is awaited. The wait timer (20
        /// ms) checks whether the gap before the next send has passed.
        /// </summary>
        int _pullTimerInterval = 10;
        int _waitTimerInterval = 20;
        /// <summary>
        /// Extra milliseconds slept in readData on top of each register's own messageDelay.
        /// </summary>
        public int _messageReadDelay = 0;
        public object _responseBytesLockObject = new object();
        /// <summary>
        /// Accumulates the current reply across several polls, header first and then the rest. Both
        /// send paths clear it before sending.
        /// </summary>
        public List<byte> _responseBytes = new List<byte>();
        /// <summary>
        /// Holds the length of the last complete reply, written under _debugStringLock.
        /// </summary>
        public string _debugString = "";
        public object _debugStringLock = new object();
        /// <summary>
        /// Time after the last send with no complete reply before the exchange counts as timed out.
        /// The IsAscii setter changes it.
        /// </summary>
        int _responseTimeout = 500;
        public bool _isAscii = false;
        /// <summary>
        /// These two values size the frame. Binary framing uses 2 check bytes and a 3-byte header;
        /// text framing uses 1 and 7. Keep them in step with IsAscii.
        /// </summary>
        int _numOfCheckBytes = 2;
        int _firstBytesLength = 3;
        /// <summary>
        /// Setting IsAscii keeps the check-byte count, header length and timeout consistent with
        /// the framing, and passes the mode on to _modbusRTUComms. start sets it on every call.
        /// </summary>
        public bool IsAscii
        {
            get { return _isAscii; }
            set
            {
                _isAscii = value;
                if (_isAscii)
                {
                    _numOfCheckBytes = 1;
                    _firstBytesLength = 7;
                    _modbusRTUComms.IsASCII = true;                    
                    _responseTimeout = 1500;
                }
                else
                {
                    _numOfCheckBytes = 2;
                    _firstBytesLength = 3;
                    _modbusRTUComms.IsASCII = false;
                    _responseTimeout = 500;
                }
            }
        }
        /// <summary>
        /// Queue of one-off requests. The head item is the one in flight while _manualFlag is set.
        /// Finished or failed items move to _manualRetunList until getManualReturnList drains it.
        /// </summary>
        public List<ModbusRegisterInfo> _manualSendList = new List<ModbusRegisterInfo>();
        public List<ModbusRegisterInfo> _manualRetunList = new List<ModbusRegisterInfo>();
        public object _manualListLock = new object();
        /// <summary>
        /// True while the exchange in progress belongs to the head of the manual queue rather than
        /// to a polled register.
        /// </summary>
        private bool _manualFlag = false;
        /// <summary>
        /// The register most recently sent. readNumberOfMessageBytes checks it to avoid taking the
        /// header's count byte as the body length for write replies.
        /// </summary>
        ModbusRegisterInfo _currentRegister = new ModbusRegisterInfo();

        /// <summary>
        /// Poll timer: while a reply is pending it runs ReadValuesModbusRTU every
        /// _pullTimerInterval.
        /// </summary>
        System.Threading.Timer _threadingTimer;
        /// <summary>
        /// Reconnect timer: armed at 1 s when a connect fails or the failure count passes 3.
        /// </summary>
        System.Threading.Timer _reconnectTimer;
        System.Threading.Timer _waitTimer;   //wait timer between messages sent.    



        /// <summary>
        /// Number of body bytes expected after the header, not counting the check bytes. For reads
        /// it comes from the reply header; for manual writes it is set when the request is sent.
        /// </summary>
        int _currentNumberOfBytesToRead = 0;
        /// <summary>
        /// Function code taken from the reply header and compared with the code expected for the
        /// register type.
        /// </summary>
        int _currentFunctionCode = 0;
        /// <summary>
        /// Time of the last send, used by the response timeout. _waitTimeStart marks the start of
        /// the wait before the next send.
        /// </summary>
        DateTime _lastSent;
        DateTime _waitTimeStart;

        /// <summary>
        /// Holds the port settings that start fills in and passes to _modbusRTUComms.connect.
        /// </summary>
        public SerialPort _serialPort;


        /// <summary>
        /// All three timers are created disarmed (due time and period -1), so nothing runs until
        /// start arms one.
        /// </summary>
        public ModbusRTUCommsService()
        {            
            _threadingTimer = new System.Threading.Timer(threadingTimerCallbackobject, null ,-1, -1);
            _reconnectTimer = new System.Threading.Timer(recconnectTimerCallbackobject, null, -1, -1);
            _waitTimer = new System.Threading.Timer(waitTimerCallbackobject, null, -1, -1);
            _serialPort = new SerialPort();
        }


        /// <summary>
        /// Applies the port settings and framing, then tries to connect. On success it arms the
        /// wait timer, which sends the first request. On failure it arms the reconnect timer at 1
        /// s. TryReConnect also calls it with the previous settings.
        /// </summary>
        public void start(string serialPortName,int baudRate, Parity parity, StopBits stopBits, int dataBits, bool isAscii)
        {

            _serialPort.PortName = serialPortName;
            _serialPort.BaudRate = baudRate;
            _serialPort.Parity = parity;
            _serialPort.StopBits = stopBits;
            _serialPort.DataBits = dataBits;
            if (isAscii)
            {
                this.IsAscii = true;
            }
            else
            {
                this.IsAscii = false;
            }
            _threadingTimerForceStop = false;
            // The flag is raised before the attempt, so checkForCommError reports an error while
            // the connect is still in progress.
            lock (_commErrorObject)
            {
                _commError = true;

            }
            
            try
            {
                _modbusRTUComms.connect(_serialPort);
                lock (_commErrorObject)
                {
                    _commError = false;

                }
            }
           
            catch
            {
                lock (_commErrorObject)
                {
                    _commError = true;
                }
                // Retries every second through TryReConnect until a connect succeeds.
                _reconnectTimer.Change(1000, 1000);
            }
            bool tempCom;
            lock (_commErrorObject)
            {
                tempCom = _commError;
            }
            // The message cycle starts only after a successful connect; otherwise the reconnect
            // timer drives the next attempt.
            if (!tempCom)
            {
                _waitTimeStart = DateTime.Now;
                _waitTimer.Change(_waitTimerInterval, _waitTimerInterval);
            }
        }

        /// <summary>
        /// Returns the comm-error flag read under its lock. It is true before start, during a
        /// connect attempt, and after four consecutive failures.
        /// </summary>
        public bool checkForCommError()
        {
            bool retval;
            lock (_commErrorObject)
            {
                retval = _commError;
            }
            return retval;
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
        /// Tears the link down and starts it again with the same settings. The outer check skips
        /// everything once stop or an earlier pass has set the force-stop flag, and start clears
        /// that flag again. Any manual item in flight is returned as failed instead of being
        /// resent.
        /// </summary>
        private void TryReConnect()
        {
            _reconnectTimer.Change(-1, -1);
            if (!_threadingTimerForceStop)
            {
                _threadingTimer.Change(-1, -1);
                _reconnectTimer.Change(-1, -1);

                // Setting force-stop first keeps the other callbacks from re-arming their timers
                // while the port is being reopened.
                _threadingTimerForceStop = true;
                // Port name and baud rate are kept in locals. Parity, stop bits and data bits are
                // read straight from _serialPort in the start call.
                string tempPortName = _serialPort.PortName;
                int tempBaudRate = _serialPort.BaudRate;
                // Cleared so that the first poll after reconnecting reads a new header instead of
                // continuing the interrupted reply.
                _firstBytesRead = false;

                #region Manual Tread Related
                // Only the head of the queue can be in flight. It is marked GeneralError and moved
                // to the return list so the caller still gets an answer for it.
                if (_manualFlag)  //write that was interrupted when comm error occurred
                {
                    ModbusRegisterInfo oldRegister;

                    lock (_manualListLock)
                    {
                        if (_manualSendList.Count > 0)
                        {
                            oldRegister = _manualSendList[0];
                            oldRegister.CommError = true;
                            oldRegister.ModbusRegisterErrorType = ModbusRegisterInfo.CommErrorType.GeneralError;
                            _manualRetunList.Add(oldRegister);
                            _manualSendList.RemoveAt(0);
                        }
                    }
                }
                #endregion
                _manualFlag = false;
                _modbusRTUComms.disconnect();
                // Both counters restart at zero so that the new connection is not taken straight
                // back to reconnect by earlier failures.
                _commErrorCount = 0;
                _failedReadAttempts = 0;
                start(tempPortName, tempBaudRate, _serialPort.Parity, _serialPort.StopBits, _serialPort.DataBits, _isAscii);
            }            
        }
        /// <summary>
        /// Stops polling and waits one second so callbacks already in progress can finish before
        /// the timers are disposed and the port is closed. New disarmed timers replace them so
        /// that start can run again.
        /// </summary>
        public void stop()
        {
            _threadingTimerForceStop = true;

            _threadingTimer.Change(-1, -1);
            _waitTimer.Change(-1, -1);
            // The reconnect timer is disarmed but not replaced, so a later start can still arm it
            // after a failed connect.
            _reconnectTimer.Change(-1, -1);
            Thread.Sleep(1000);
            _threadingTimer.Dispose();
            _waitTimer.Dispose();
            _threadingTimer = new System.Threading.Timer(threadingTimerCallbackobject, null, -1, -1);
            _waitTimer = new System.Threading.Timer(waitTimerCallbackobject, null, -1, -1);
            _modbusRTUComms.disconnect();
        }

        //used only for manual writes to the reg's
        public void addManualRegister(string name, byte deviceAddress, Int16 registerAddress, ModbusRegisterInfo.ModbusRegisterType registerType, ModbusRegisterInfo.ModbusDataValueType dataValueType, int MessageDelay, int NumberOfRegisters, int ByteOffset, int numOfAsciiChars, int messageWaitTime, uint internalID, double writeValue)
        {
            ModbusRegisterInfo tempRegInfo = new ModbusRegisterInfo();
            tempRegInfo.Name = name;
            tempRegInfo.DeviceAddress = deviceAddress;
            tempRegInfo.RegisterAddress = registerAddress;
            tempRegInfo.registerValue = 0;
            tempRegInfo.RegisterType = registerType;
            tempRegInfo.DataValueType = dataValueType;
            tempRegInfo.messageDelay = MessageDelay;
            tempRegInfo.ByteOffset = ByteOffset;
            // The count is narrowed to Int16. In the default unchecked context a value above 32767
            // wraps to a negative number.
            tempRegInfo.NumberOfRegisters = (Int16)NumberOfRegisters;
            tempRegInfo.numOfAsciiChars = numOfAsciiChars;
            tempRegInfo.messageWaitTime = messageWaitTime;
            tempRegInfo.InternalID = internalID;
            tempRegInfo.ValueToWrite = writeValue;

            // Takes the register lock and then the manual lock, the same order ReadValuesModbusRTU
            // uses.
            lock (_modbusRegistersLockObject)
            {
                lock (_manualListLock)
                {
                    _manualSendList.Add(tempRegInfo);
                }
            }
        }
        //used for manual messages
        public void addManualRegister(ModbusRegisterInfo RegInfo)
        {
            lock (_modbusRegistersLockObject)
            {
                lock (_manualListLock)
                {
                    _manualSendList.Add(RegInfo);
                }
            }
        }
        //used from the manual requests list
        public List<ModbusTransferValues> getManualReturnList()
        {
            List<ModbusTransferValues> tempList = new List<ModbusTransferValues>();
            ModbusTransferValues tempRegValues;

            lock (_manualListLock)
            {
                foreach (ModbusRegisterInfo regInfo in _manualRetunList)
                {
                    tempRegValues = new ModbusTransferValues();
                    
                    { 
                        lock (_manualListLock)
                        {
                            tempRegValues.registerValue = regInfo.registerValue;
                            tempRegValues.CommError = regInfo.CommError;
                            tempRegValues.UpdateCount = regInfo.UpdateCount;
                            tempRegValues.CommErrorTypeEnum = regInfo.ModbusRegisterErrorType;
                            tempRegValues.AsciiValue = regInfo.AsciiValue;
                            tempRegValues.errorInfo = regInfo.errorInfo;
                            tempRegValues.internalID = regInfo.InternalID;
                            tempRegValues.RegisterType = regInfo.RegisterType;
                        }
                    }
                    tempList.Add(tempRegValues);
                }
                _manualRetunList.Clear();    //still in the lock        
            }
            return tempList;
        }

        /// <summary>
        /// Appends a register to the poll cycle. Registers are polled in the order they were added,
        /// and that order is also the index used by getRegisterValuesUsingIndex.
        /// </summary>
        public void addModbusRTUReadRegister(string name, byte deviceAddress, Int16 registerAddress, ModbusRegisterInfo.ModbusRegisterType registerType, ModbusRegisterInfo.ModbusDataValueType dataValueType, int MessageDelay,
                 int NumberOfRegisters, int ByteOffset, int numOfAsciiChars, int messageWaitTime)
        {
            ModbusRegisterInfo tempRegInfo = new ModbusRegisterInfo();
            tempRegInfo.Name = name;
            tempRegInfo.DeviceAddress = deviceAddress;
            tempRegInfo.RegisterAddress = registerAddress;
            tempRegInfo.registerValue = 0;
            tempRegInfo.RegisterType = registerType;
            tempRegInfo.DataValueType = dataValueType;
            tempRegInfo.messageDelay = MessageDelay;
            tempRegInfo.ByteOffset = ByteOffset;
            tempRegInfo.NumberOfRegisters = (Int16)NumberOfRegisters;
            tempRegInfo.numOfAsciiChars = numOfAsciiChars;
            tempRegInfo.messageWaitTime = messageWaitTime;

            lock (_modbusRegistersLockObject)
            {
                _modbusRegisters.Add(tempRegInfo);
            }
        }
        /// <summary>
        /// Returns a copy of the register at that position, taken under the register lock. An index
        /// outside the list makes List throw ArgumentOutOfRangeException.
        /// </summary>
        public ModbusTransferValues getRegisterValuesUsingIndex(int indexNum)
        {
            ModbusTransferValues regValues;
            regValues = new ModbusTransferValues();


            lock (_modbusRegistersLockObject)
            {
                regValues.registerValue = _modbusRegisters[indexNum].registerValue;
                regValues.CommError = _modbusRegisters[indexNum].CommError;
                regValues.UpdateCount = _modbusRegisters[indexNum].UpdateCount;
                regValues.CommErrorTypeEnum = _modbusRegisters[indexNum].ModbusRegisterErrorType;
                regValues.AsciiValue = _modbusRegisters[indexNum].AsciiValue;
                regValues.errorInfo = _modbusRegisters[indexNum].errorInfo;
                regValues.internalID = _modbusRegisters[indexNum].InternalID;
                regValues.RegisterType = _modbusRegisters[indexNum].RegisterType;
            }
            return regValues;
        }
        /// <summary>
        /// Finds the first register whose name matches exactly and copies only its value, error
        /// flag and update count. With no match it returns a fresh ModbusTransferValues with
        /// default fields.
        /// </summary>
        public ModbusTransferValues getRegisterValue(string registerName)
        {
            ModbusTransferValues regValues;
            regValues = new ModbusTransferValues();

            lock (_modbusRegistersLockObject)
            {
                foreach (ModbusRegisterInfo regInfo in _modbusRegisters)
                {
                    if (regInfo.Name == registerName)
                    {
                        regValues.registerValue = regInfo.registerValue;
                        regValues.CommError = regInfo.CommError;
                        regValues.UpdateCount = regInfo.UpdateCount;
                        break;
                    }
                }
            }
            return regValues;
        }


        /// <summary>
        /// Poll step. It picks the register this exchange belongs to and bails out to reconnect
        /// after repeated failures. Otherwise it reads the header once enough bytes are waiting and
        /// checks the function code, then hands the body to readData when all of it has arrived. If
        /// the reply is not complete it either times the exchange out or polls again.
        /// </summary>
        private void ReadValuesModbusRTU()
        {
            // Disarmed on entry, so the same step does not run again until one of the paths below
            // re-arms a timer.
            _threadingTimer.Change(-1, -1);

            bool errorOccurred = false;

            ModbusRegisterInfo tempRegInfo;
            bool manualQue;
            lock (_modbusRegistersLockObject)
            {

                lock (_manualListLock)
                {

                    manualQue = false;
                    // A manual item is used only when the manual flag is set and the queue is not
                    // empty; otherwise it is the register at the current poll index.
                    if (_manualFlag)
                    {
                        if (_manualSendList.Count > 0)
                        {
                            tempRegInfo = _manualSendList[0];
                            manualQue = true;
                        }
                        else
                        {
                            tempRegInfo = _modbusRegisters[_currentRegisterCount];
                        }

                    }
                    else
                    {                  
                       tempRegInfo = _modbusRegisters[_currentRegisterCount];                  
                    }



                    // More than three consecutive failures (the count is 4 or more): the error
                    // flag is raised, the poll timer stays disarmed, and the reconnect timer takes
                    // over unless a stop is in progress.
                    if (_failedReadAttempts > 3)
                    {

                        lock (_commErrorObject)
                        {
                            _commError = true;

                        }
                        if (!_threadingTimerForceStop) _reconnectTimer.Change(1000, 1000);
                    }
                    else
                    {
                        int bytesToRead = 0;


                        try
                        {
                            bytesToRead = _serialPort.BytesToRead;//serial port reset causes error
                        }
                        catch
                        {
                            // Forcing the count to 4 sends the next poll down the reconnect path.
                            // This pass continues with zero bytes waiting, so it ends in the
                            // timeout check.
                            _failedReadAttempts = 4;
                            lock (_commErrorObject)
                            {
                                _commError = true;

                            }
                        }
                        // The header is read only once per exchange, and only after at least a
                        // full header's worth of bytes is waiting.
                        if ((bytesToRead >= _firstBytesLength) & (!_firstBytesRead))
                        {

                            readNumberOfMessageBytes();
                            if (_responseBytes.Count >= _firstBytesLength)
                            {
                                _firstBytesRead = true;
                                byte tempFuncCode;
                                tempFuncCode = (byte)ModbusRTUComms.ModbusFunctionCode.ReadInputRegistersRequest;   //didnt set and function failed on error side                                

                                // Expected function code by register type: input-register read by
                                // default, holding-register read, 6 or 16. A Modbus exception
                                // reply has the high bit set, so for example 0x83 never matches
                                // and is reported with the code in errorInfo.
                                if (tempRegInfo.RegisterType == ModbusRegisterInfo.ModbusRegisterType.HoldingRegister)
                                {
                                    tempFuncCode = (byte)ModbusRTUComms.ModbusFunctionCode.ReadHoldingRegistersRequest;
                                }
                                else if (tempRegInfo.RegisterType == ModbusRegisterInfo.ModbusRegisterType.WriteSingleRegister_06)
                                {
                                    tempFuncCode = 6;
                                }
                                else if (tempRegInfo.RegisterType == ModbusRegisterInfo.ModbusRegisterType.WriteMultRegisters_16)
                                {
                                    tempFuncCode = 16;
                                }

                                if (_currentFunctionCode != tempFuncCode)
                                {                                
                                    errorOccurred = true;
                                    tempRegInfo.ModbusRegisterErrorType = ModbusRegisterInfo.CommErrorType.InvalidReturnFunctionCode;
                                    tempRegInfo.errorInfo = "Returned Func Code = " + _currentFunctionCode.ToString();
                                }
                            }
                        }
                        // Waits until the bytes still needed are all in the port buffer: body plus
                        // check bytes, minus anything already read past the header. For example, a
                        // binary read of two registers has a count byte of 4 and exactly 3 bytes
                        // held, so it needs 4 + 2 - 0 = 6 bytes waiting.
                        if (bytesToRead >=((_currentNumberOfBytesToRead + _numOfCheckBytes) - ( _responseBytes.Count - _firstBytesLength)) & _firstBytesRead & !errorOccurred)
                        {
                            try
                            {
                                readData();                           
                            }
                            catch
                            {
                                _failedReadAttempts = 4;
                                // A failure inside readData forces the count to 4 and polls again,
                                // so the next poll goes to reconnect.
                                _threadingTimer.Change(_pullTimerInterval, _pullTimerInterval);
                            }
                        }
                        else
                        {
                            //unsuccessful read handler here or timeout 
                            if (!errorOccurred)
                            {
                                // Nothing complete has arrived yet. Once the delay since the
                                // request exceeds _responseTimeout (500 ms binary, 1500 ms
                                // text), the exchange is treated as timed out and the cycle moves
                                // on; before that, the poll simply runs again.
                                TimeSpan span = DateTime.Now - _lastSent;
                                double millisec = span.TotalMilliseconds;
                                if (millisec > _responseTimeout)
                                {
                                    tempRegInfo.ModbusRegisterErrorType = ModbusRegisterInfo.CommErrorType.CommTimeoutExceeded;
                                    _failedReadAttempts++;
                                    // A manual item gets one attempt only. Its error count is
                                    // pushed past the maximum so the next check marks it
                                    // CommError, and it is moved to the return list.
                                    if (manualQue)
                                    {
                                        tempRegInfo.readErrorCount = tempRegInfo.MaxErrorCount + 1;
                                        _manualRetunList.Add(tempRegInfo);
                                        _manualSendList.RemoveAt(0);
                                    }
                                    else
                                    {
                                        tempRegInfo.readErrorCount++;
                                    }
                                    // A polled register is marked CommError with value 0 only
                                    // after more than MaxErrorCount consecutive failures, and then
                                    // its count starts again at zero.
                                    if (tempRegInfo.readErrorCount > tempRegInfo.MaxErrorCount)
                                    {
                                        if (!_firstBytesRead) tempRegInfo.registerValue = 0;
                                        else tempRegInfo.registerValue = 0;
                                        tempRegInfo.CommError = true;
                                        tempRegInfo.readErrorCount = 0;
                                    }
                                    // The exchange is over: the header flag is cleared and the
                                    // wait timer restarts, so the next request goes out after the
                                    // register's gap.
                                    _firstBytesRead = false;
                                    _waitTimeStart = DateTime.Now;
                                    _waitTimer.Change(_waitTimerInterval, _waitTimerInterval);
                                    
                                }
                                else
                                {
                                    if (!_threadingTimerForceStop) _threadingTimer.Change(_pullTimerInterval, _pullTimerInterval);
                                }
                            }
                        }
                        // Wrong function code: counted like a timeout. The unread rest of the
                        // reply stays in the port buffer until the next send discards it.
                        if (errorOccurred)
                        {
                            _failedReadAttempts++;
                          

                            if (manualQue)
                            {
                                tempRegInfo.readErrorCount = tempRegInfo.MaxErrorCount + 1;
                                _manualRetunList.Add(tempRegInfo);
                                _manualSendList.RemoveAt(0);
                            }
                            else
                            {
                                tempRegInfo.readErrorCount++;
                            }
                            if (tempRegInfo.readErrorCount > tempRegInfo.MaxErrorCount)
                            {
                                tempRegInfo.registerValue = 0;
                                tempRegInfo.CommError = true;
                            }

                            _firstBytesRead = false;
                            _waitTimeStart = DateTime.Now;
                            _waitTimer.Change(_waitTimerInterval, _waitTimerInterval);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads whatever is still missing from the header. receiveFirstBytes returns a buffer, and
        /// _modbusRTUComms._bytesRead holds how many of its bytes are valid. Once the header is
        /// complete it yields the function code and, for reads, the body length. For writes the
        /// length set at send time is kept.
        /// </summary>
        public void readNumberOfMessageBytes()
        {
            lock (_modbusRegistersLockObject)
            {
                int bytesToRead = _firstBytesLength - _responseBytes.Count;
                byte[] firstBytes = _modbusRTUComms.receiveFirstBytes(bytesToRead);
                int numBytesRead = _modbusRTUComms._bytesRead;

                for (int i = 0; i < numBytesRead; i++)
                {
                    _responseBytes.Add(firstBytes[i]);
                }
                if (_responseBytes.Count >= _firstBytesLength)
                {
                    if (_isAscii)
                    {
                        byte[] funcByte = new byte[2];                    
                        byte[] byteCount = new byte[2];
                        // In text framing the function code sits at characters 3 and 4 and the
                        // byte count at 5 and 6, each converted with getBytesFromAscii. The body
                        // length is count * 2 + 2 characters; a count of 4 gives 10.
                        funcByte[0] = _responseBytes[3];
                        funcByte[1] = _responseBytes[4];                    
                        byteCount[0] = _responseBytes[5];
                        byteCount[1] = _responseBytes[6];
                        _currentFunctionCode = _modbusRTUComms.getBytesFromAscii(funcByte)[0];
                        if (_currentRegister.RegisterType != ModbusRegisterInfo.ModbusRegisterType.WriteSingleRegister_06 && _currentRegister.RegisterType != ModbusRegisterInfo.ModbusRegisterType.WriteMultRegisters_16)
                            _currentNumberOfBytesToRead = _modbusRTUComms.getBytesFromAscii(byteCount)[0] * 2 + 2;
                    }
                    else//rtu
                    {
                        // In binary framing byte 1 is the function code and byte 2 is the byte
                        // count. A count of 4 means 4 body bytes are expected before the 2 check
                        // bytes.
                        if (_currentRegister.RegisterType != ModbusRegisterInfo.ModbusRegisterType.WriteSingleRegister_06 && _currentRegister.RegisterType != ModbusRegisterInfo.ModbusRegisterType.WriteMultRegisters_16)
                            _currentNumberOfBytesToRead = _responseBytes[2];
                        _currentFunctionCode = _responseBytes[1];
                    }
                }
            }
        }
        /// <summary>
        /// Reads the rest of a reply for the current item. It sleeps the item's delay, appends
        /// whatever bytes arrive, and once the frame is complete checks it, decodes or validates it
        /// and stores the result. When called from ReadValuesModbusRTU it runs inside both locks.
        /// </summary>
        public void readData()
        {
            bool returnMsgReceievedOk = false;

            ModbusRegisterInfo tempRegInfo = new ModbusRegisterInfo();            
            bool manualQue=false;

            if (_manualFlag) manualQue = true;

           
            
            if (manualQue)
            {
                tempRegInfo = _manualSendList[0];
            }
            else
            {
                tempRegInfo = _modbusRegisters[_currentRegisterCount];
            }
            
            // The sleep blocks the timer thread while the locks are held, so callers adding
            // registers or draining results wait for it too.
            Thread.Sleep(tempRegInfo.messageDelay + _messageReadDelay);
            bool receiveSuccessful = false;
            byte[] receivedBytes = new byte[0];
            
            try
            {
                
                receivedBytes = _modbusRTUComms.receiveReadRegisterBytes();
                receiveSuccessful = true;
                // UpdateCount counts successful receives and wraps to 0 after 999. For example,
                // 999 + 1 = 1000, which becomes 0.
                tempRegInfo.UpdateCount = tempRegInfo.UpdateCount + 1;
                if (tempRegInfo.UpdateCount > 999)
                    tempRegInfo.UpdateCount = 0;               
            }
            catch
            {
                receiveSuccessful = false;
                // A failed receive raises the item's error count, and the item is marked CommError
                // once that count passes MaxErrorCount.
                tempRegInfo.readErrorCount++;
                if (tempRegInfo.readErrorCount > tempRegInfo.MaxErrorCount)
                {
                    tempRegInfo.CommError = true;
                }
            }
            for (int j = 0; j < _modbusRTUComms._bytesRead; j++)
            {

                _responseBytes.Add(receivedBytes[j]);

            }
            // The frame is complete when the bytes past the header cover the body plus the check
            // bytes. For a binary read of two registers that means 3 + 4 + 2 = 9 bytes in total.
            if ((_responseBytes.Count - _firstBytesLength >= _currentNumberOfBytesToRead + _numOfCheckBytes))
            {
                // Two copies are made: returnedBytes may be replaced by the text-decoded bytes,
                // while rawReturnedBytes keeps the frame as received for errorInfo.
                byte[] returnedBytes = _responseBytes.ToArray();
                byte[] rawReturnedBytes = _responseBytes.ToArray();
                lock (_debugStringLock)
                {
                    _debugString = "";
                    _debugString = returnedBytes.Length.ToString();
                }

                // The check runs over the whole frame as received, header included.
                bool checkByteValid = _modbusRTUComms.checkResponceCrcLrc(returnedBytes);

                if (checkByteValid)//crc check responce
                {
                    #region ASCII MODIFICATIONS
                    if (_isAscii)//the converted bytes are for case of reading more than one value
                    {
                        byte[] firstConvert = new byte[returnedBytes.Length - 3];//strips off start char, and end characters
                        Array.Copy(returnedBytes, 1, firstConvert, 0, returnedBytes.Length - 3);
                        returnedBytes = _modbusRTUComms.getBytesFromAscii(firstConvert);
                    }
                    #endregion
                    // Every reply except a write-multiple one goes through decoding, and a
                    // successful decode clears all error state on the item.
                    if (tempRegInfo.RegisterType != ModbusRegisterInfo.ModbusRegisterType.WriteMultRegisters_16)
                    {
                        if (tempRegInfo.DataValueType == ModbusRegisterInfo.ModbusDataValueType.ASCII)
                            tempRegInfo.AsciiValue = convertValueFromReturnedBytes(returnedBytes, tempRegInfo.DataValueType, tempRegInfo.ByteOffset, tempRegInfo.numOfAsciiChars);
                        else
                            tempRegInfo.registerValue = convertValueFromReturnedBytes(returnedBytes, tempRegInfo.DataValueType, tempRegInfo.ByteOffset);

                        tempRegInfo.ModbusRegisterErrorType = ModbusRegisterInfo.CommErrorType.None;
                        tempRegInfo.CommError = false;
                        tempRegInfo.readErrorCount = 0;
                        tempRegInfo.errorInfo = "";
                        // Double.MinValue is what the numeric decoder returns for a short buffer
                        // or an exception. It is reported as a conversion error while CommError
                        // stays false.
                        if (tempRegInfo.registerValue == Double.MinValue)
                            tempRegInfo.ModbusRegisterErrorType = ModbusRegisterInfo.CommErrorType.ValueConversionError;
                    }
                    else //Write Mult needs to check one more return value
                    {
                        // The write-multiple reply echoes the register count as a big-endian word
                        // at bytes 4-5, after the start address; it is compared with the count
                        // that was asked for.
                        byte[] byteH = new byte[2];
                        byteH[1] = returnedBytes[4];//high byte
                        byteH[0] = returnedBytes[5];
                        // For example, the bytes 00 0A become byteH {0A, 00}, which BitConverter
                        // reads on a little-endian host as 10 registers.
                        short sent = BitConverter.ToInt16(byteH, 0);
                        if (sent != tempRegInfo.NumberOfRegisters)
                        {
                            tempRegInfo.ModbusRegisterErrorType = ModbusRegisterInfo.CommErrorType.CouldNotWriteRegValues;
                            tempRegInfo.errorInfo = "Number of registers written = " + sent.ToString();
                        }
                    }
                }
                else
                {
                    // Bad check bytes: the value is set to Double.MinValue and the raw frame goes
                    // into errorInfo as dash-separated hex.
                    tempRegInfo.CommError = true;
                    tempRegInfo.readErrorCount++;
                    tempRegInfo.registerValue = Double.MinValue;

                    tempRegInfo.ModbusRegisterErrorType = ModbusRegisterInfo.CommErrorType.CheckByteError;
                    tempRegInfo.errorInfo = BitConverter.ToString(rawReturnedBytes);
                    
                }
                // A finished manual item leaves the head of the queue for the return list. A
                // polled register is written back into its slot.
                if (manualQue)
                {
                    _manualRetunList.Add(tempRegInfo);
                    _manualSendList.RemoveAt(0);
                }
                else
                {
                    _modbusRegisters[_currentRegisterCount] = tempRegInfo;
                }        
                // Success resets the header flag and the failure count for the next exchange.
                _firstBytesRead = false;
                _failedReadAttempts = 0;
                returnMsgReceievedOk = true;                
            }

            if (!_threadingTimerForceStop)
            {
                // An incomplete frame is polled again after 10 ms. A complete one starts the wait
                // before the next send.
                if (!returnMsgReceievedOk)
                    _threadingTimer.Change(_pullTimerInterval, _pullTimerInterval);     //go back            
                else 
                {
                    _waitTimeStart = DateTime.Now;
                    _waitTimer.Change(_waitTimerInterval, _waitTimerInterval);
                }
            }
           
        }
        /// <summary>
        /// Wait step: both timers are disarmed. It sends the next request once the time since
        /// _waitTimeStart reaches the messageWaitTime of the register at the current index, which
        /// is the one just handled because the index moves only when sending. With messageWaitTime
        /// 100 it checks every 20 ms until 100 ms have passed.
        /// </summary>
        private void waitBeforeNextMessage()
        {
            _waitTimer.Change(-1, -1);
            _threadingTimer.Change(-1, -1);
            TimeSpan span = DateTime.Now - _waitTimeStart;
                    // With no polled register there is no wait to keep, and only a queued manual
                    // item is sent.
                    Double wait = 0;
                    if (_modbusRegisters.Count > 0) wait = Convert.ToDouble(_modbusRegisters[_currentRegisterCount].messageWaitTime);
                    double millisec = span.TotalMilliseconds;
                    // After a send, the poll timer starts looking for the reply every 10 ms.
                    // Before the wait has passed, the wait timer checks again.
                    if (millisec >= wait && (_modbusRegisters.Count > 0 || _manualSendList.Count > 0))
                    {
                        SendNextReadRegisterRequest();
                        if (!_threadingTimerForceStop) _threadingTimer.Change(_pullTimerInterval, _pullTimerInterval);
                    }
                    else
                    {
                        if (!_threadingTimerForceStop) _waitTimer.Change(_waitTimerInterval, _waitTimerInterval);
                    }                        
        }
        
        /// <summary>
        /// Chooses what to send next: the head of the manual queue if there is one, otherwise the
        /// next polled register in round-robin order. With three registers the index runs 1, 2, 0,
        /// 1, …; the index starts at 0 and is advanced before the send, so with more than one
        /// register the first poll after start goes to index 1.
        /// </summary>
        private void SendNextReadRegisterRequest()
        {
            bool readRegister = false;

            lock (_manualListLock)
            {
                if (_manualSendList.Count > 0)
                {
                    readRegister = true;                    
                }
            }
            if (readRegister)
            {//send whats been requested
                // The flag is set before sending, so the poll step and readData read the reply
                // into the manual item.
                lock (_manualListLock) { _manualFlag = true; }
                sendManualItemInstead();
            }
            else//not a manual so just do the loop
            {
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
                        // The reply buffer and both port buffers are cleared so that leftovers
                        // from a late or rejected reply are not read as the new header.
                        _responseBytes.Clear();
                        _modbusRTUComms._serialPort.DiscardInBuffer();
                        _modbusRTUComms._serialPort.DiscardOutBuffer();
                        _modbusRTUComms.sendReadHoldingRegisterRequest3(_modbusRegisters[_currentRegisterCount].DeviceAddress,
                                                                        _modbusRegisters[_currentRegisterCount].RegisterAddress,
                                                                        _modbusRegisters[_currentRegisterCount].NumberOfRegisters,
                                                                        _modbusRegisters[_currentRegisterCount].RegisterType);
                        _currentRegister = _modbusRegisters[_currentRegisterCount];
                        _lastSent = DateTime.Now;
                    }
                    catch
                    {
                        // A failed send forces the failure count to 4 and leaves _lastSent
                        // unchanged, so the next poll goes to reconnect.
                        _failedReadAttempts = 4;
                    }
                }
                // Cleared so that the reply is matched with the polled register.
                lock (_manualListLock) { _manualFlag = false; }
            }
        }
        /// <summary>
        /// Sends the head of the manual queue. Writes first convert ValueToWrite to bytes by data
        /// type. If that conversion yields null, the item goes straight to the return list as a
        /// conversion error and nothing is sent. For a write-single, the expected body length is
        /// the frame size returned by the send minus header and check bytes; for example, 8 in
        /// binary framing gives 8 - 3 - 2 = 3.
        /// </summary>
        private void sendManualItemInstead()
        {
            lock (_manualListLock)
            {
                _responseBytes.Clear();
                _modbusRTUComms._serialPort.DiscardInBuffer();
                _modbusRTUComms._serialPort.DiscardOutBuffer();
                if (_manualSendList[0].RegisterType == ModbusRegisterInfo.ModbusRegisterType.WriteSingleRegister_06 || _manualSendList[0].RegisterType == ModbusRegisterInfo.ModbusRegisterType.WriteMultRegisters_16)
                {
                    ValueConversion vc = new ValueConversion();
                    byte[] temp = vc.ConvertValueToBytes(_manualSendList[0].DataValueType, _manualSendList[0].ValueToWrite);
                    if (temp != null)
                    {
                        if (_manualSendList[0].RegisterType == ModbusRegisterInfo.ModbusRegisterType.WriteSingleRegister_06)
                        {
                            int numBytes = _modbusRTUComms.writeHoldingRegister2(_manualSendList[0].DeviceAddress, _manualSendList[0].RegisterAddress, temp);
                            _currentRegister = _manualSendList[0];
                            _currentNumberOfBytesToRead = numBytes - _firstBytesLength - _numOfCheckBytes;
                        }
                        else
                        {
                            int numBytes = _modbusRTUComms.writeMultipleRegisters(_manualSendList[0].DeviceAddress, _manualSendList[0].RegisterAddress, _manualSendList[0].NumberOfRegisters, temp);
                            _currentRegister = _manualSendList[0];
                            // The reply is 8 bytes in binary framing and 17 characters in text
                            // framing; the body length leaves out the header and the check count.
                            if (IsAscii)
                                _currentNumberOfBytesToRead =  16 - _firstBytesLength;
                            else
                                _currentNumberOfBytesToRead = 6 - _firstBytesLength;
                        }
                    }
                    else
                    {
                        _manualSendList[0].CommError = true;
                        _manualSendList[0].ModbusRegisterErrorType = ModbusRegisterInfo.CommErrorType.ValueConversionError;
                        _manualRetunList.Add(_manualSendList[0]);
                        _manualSendList.RemoveAt(0);
                        // Clearing the flag returns the cycle to the polled registers.
                        _manualFlag = false;
                    }

                }
                else
                {
                        // Any other register type is sent as a read request for the queued item.
                        _modbusRTUComms.sendReadHoldingRegisterRequest3(_manualSendList[0].DeviceAddress,
                                                                  _manualSendList[0].RegisterAddress,
                                                                  _manualSendList[0].NumberOfRegisters,
                                                                  _manualSendList[0].RegisterType);
                    _currentRegister = _manualSendList[0];
                }

                _lastSent = DateTime.Now;
            }
        }

        
        /// <summary>
        /// Returns numberOfChars bytes as ASCII text, starting at index 3 plus byteOffset, past
        /// address, function code and byte count. For example, data 41 42 43 44 with offset 0 and 4
        /// characters gives "ABCD". A buffer that is too short or an exception gives an empty
        /// string.
        /// </summary>
        private string convertValueFromReturnedBytes(byte[] ReturnedBytes, ModbusRegisterInfo.ModbusDataValueType dataValueType, int byteOffset, int numberOfChars)
        {
            string retVal = "";
            // If the offset would run past the end, no data bytes are taken rather than producing
            // a negative array length.
            if (ReturnedBytes.Length - 3 - byteOffset <= 0) { byteOffset = ReturnedBytes.Length - 3; }

            byte[] returnedBytes = new byte[ReturnedBytes.Length - 3 - byteOffset];//strips off addr, function code and checkbytes

            for (int i = 0; i < ReturnedBytes.Length - 3 - byteOffset; i++)
            {
                returnedBytes[i] = ReturnedBytes[i + 3 + byteOffset];
            }

            try
            {
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.ASCII)
                {
                    if (returnedBytes.Length >= numberOfChars)
                    {
                        byte[] valBytes = new byte[numberOfChars];
                        for (int i = 0; i < numberOfChars; i++)
                        {
                            valBytes[i] = returnedBytes[i];
                        }
                        retVal = System.Text.Encoding.ASCII.GetString(valBytes);
                    }
                }
                
            }
            catch
            {
            }
            return retVal;

        }



        /// <summary>
        /// Decodes a number from the reply starting at index 3 plus byteOffset. Each type needs a
        /// minimum number of bytes and otherwise yields Double.MinValue, as does any exception or a
        /// type none of the branches matches. Multi-byte values arrive big-endian and are reversed
        /// for BitConverter. For example, Int16 data FF 38 gives -200.
        /// </summary>
        private double convertValueFromReturnedBytes(byte[] ReturnedBytes, ModbusRegisterInfo.ModbusDataValueType dataValueType, int byteOffset)
        {
            // An offset that runs past the end is pulled back to leave zero data bytes, so every
            // type then returns Double.MinValue. For example, a 9-byte frame with offset 10 gives
            // 9 - 3 - 10 = -4, so the offset becomes 6.
            if (ReturnedBytes.Length - 3 - byteOffset <= 0) { byteOffset = ReturnedBytes.Length - 3; }

            byte[] returnedBytes = new byte[ReturnedBytes.Length - 3 - byteOffset];//strips off addr, function code and checkbytes

            for (int i = 0; i < ReturnedBytes.Length - 3 - byteOffset; i++)
            {
                returnedBytes[i] = ReturnedBytes[i + 3 + byteOffset];
            }
            
            double retVal = Double.MinValue;
            try
            {
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Bool)
                {
                    if (returnedBytes.Length >= 1)
                    {
                        // BitConverter.ToBoolean is true for any nonzero first byte, so the result
                        // is 1.0 or 0.0.
                        bool tempBool = BitConverter.ToBoolean(returnedBytes, 0);
                        retVal = Convert.ToDouble(tempBool);
                    }
                    else
                    {
                        retVal = Double.MinValue;
                    }
                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Byte)
                {
                    if (returnedBytes.Length >= 1)
                    {
                        byte tempByte = returnedBytes[0];
                        retVal = Convert.ToDouble(tempByte);
                    }
                    else
                    {
                        retVal = Double.MinValue;
                    }
                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.DoubleFloat)
                {
                    if (returnedBytes.Length >= 8)
                    {
                        byte[] temp = new byte[8];
                        for (int i = 0; i < 8; i++)
                        {
                            temp[i] = returnedBytes[i];
                        }
                        temp = changeBytesToNetworkOrder(temp);
                        retVal = BitConverter.ToDouble(temp, 0);
                    }
                    else
                    {
                        retVal = Double.MinValue;
                    }
                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Int16)
                {
                    if (returnedBytes.Length >= 2)
                    {
                        byte[] temp = new byte[2];
                        temp[0] = returnedBytes[0];//high byte
                        temp[1] = returnedBytes[1];//low byte
                        temp = changeBytesToNetworkOrder(temp);
                        retVal = BitConverter.ToInt16(temp, 0);
                    }
                    else
                    {
                        retVal = Double.MinValue;
                    }
                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Int32)
                {
                    if (returnedBytes.Length >= 4)
                    {                        
                        byte[] temp = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            temp[i] = returnedBytes[i];
                        }
                        temp = changeBytesToNetworkOrder(temp);
                        retVal = BitConverter.ToInt32(temp,0);
                    }
                    else
                    {
                        retVal = Double.MinValue;
                    } 
                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Int32Swapped)
                {
                    if (returnedBytes.Length >= 4)
                    {
                        byte[] temp = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            temp[i] = returnedBytes[i];
                        }
                        temp = changeBytesToNetworkOrder(temp);
                        // The swapped types exchange the two 16-bit words after the byte reversal,
                        // so the first register holds the low word. For example, 00 01 00 02
                        // reverses to 02 00 01 00, swaps to 01 00 02 00 and reads as 131073.
                        byte[] tempSwapped = new byte[4];
                        tempSwapped[0] = temp[2];
                        tempSwapped[1] = temp[3];
                        tempSwapped[2] = temp[0];
                        tempSwapped[3] = temp[1];

                        retVal = BitConverter.ToInt32(tempSwapped, 0);
                    }
                    else
                    {
                        retVal = Double.MinValue;
                    }
                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Int64)
                {
                    if (returnedBytes.Length >= 8)
                    {
                        byte[] temp = new byte[8];
                        for (int i = 0; i < 8; i++)
                        {
                            temp[i] = returnedBytes[i];
                        }
                        temp = changeBytesToNetworkOrder(temp);
                        retVal = BitConverter.ToInt64(temp, 0);
                    }
                    else
                    {
                        retVal = Double.MinValue;
                    }
                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Sbyte)
                {
                    if (returnedBytes.Length >= 1)
                    {
                        // Taken as two's complement, so bytes above 127 are negative.
                        sbyte tempSbyte = unchecked((sbyte)returnedBytes[0]);
                        retVal = tempSbyte;
                    }
                    else
                    {
                        retVal = Double.MinValue;
                    }
                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.SingleFloat)
                {
                    if (returnedBytes.Length >= 4)
                    {
                        byte[] temp = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            temp[i] = returnedBytes[i];
                        }
                        temp = changeBytesToNetworkOrder(temp);
                        retVal = BitConverter.ToSingle(temp,0);
                    }
                    else
                    {
                        retVal = Double.MinValue;
                    }
                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.SingleFloatSwapped)
                {
                    if (returnedBytes.Length >= 4)
                    {
                        byte[] temp = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            temp[i] = returnedBytes[i];
                        }
                        temp = changeBytesToNetworkOrder(temp);
                        // Same word exchange as Int32Swapped: the first register holds the low
                        // half of the float.
                        byte[] tempSwapped = new byte[4];
                        tempSwapped[0] = temp[2];
                        tempSwapped[1] = temp[3];
                        tempSwapped[2] = temp[0];
                        tempSwapped[3] = temp[1];
                        retVal = BitConverter.ToSingle(tempSwapped,0);
                    }
                    else
                    {
                        retVal = Double.MinValue;
                    }
                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.UInt16)
                {
                    if (returnedBytes.Length >= 2)
                    {
                        byte[] temp = new byte[2];
                        temp[0] = returnedBytes[0];//higher byte
                        temp[1] = returnedBytes[1];//lower byte
                        temp = changeBytesToNetworkOrder(temp);

                        retVal = BitConverter.ToUInt16(temp, 0);
                    }
                    else
                    {
                        retVal = Double.MinValue;
                    }
                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.UInt32)
                {
                    if (returnedBytes.Length >= 4)
                    {
                        byte[] temp = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            temp[i] = returnedBytes[i];
                        }
                        temp = changeBytesToNetworkOrder(temp);

                        retVal = BitConverter.ToUInt32(temp,0);
                    }
                    else
                    {
                        retVal = Double.MinValue;
                    } 
                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.UInt32Swapped)
                {
                    if (returnedBytes.Length >= 4)
                    {
                        byte[] temp = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            temp[i] = returnedBytes[i];
                        }
                        temp = changeBytesToNetworkOrder(temp);
                        // Same word exchange as Int32Swapped, read as unsigned, so a top bit set
                        // in the second register gives a large positive value.
                        byte[] tempSwapped = new byte[4];
                        tempSwapped[0] = temp[2];
                        tempSwapped[1] = temp[3];
                        tempSwapped[2] = temp[0];
                        tempSwapped[3] = temp[1];
                        retVal = BitConverter.ToUInt32(tempSwapped, 0);
                    }
                    else
                    {
                        retVal = Double.MinValue;
                    }
                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.UInt64)
                {
                    if (returnedBytes.Length >= 8)
                    {
                        byte[] temp = new byte[8];
                        for (int i = 0; i < 8; i++)
                        {
                            temp[i] = returnedBytes[i];
                        }
                        temp = changeBytesToNetworkOrder(temp);

                        retVal = BitConverter.ToUInt64(temp,0);
                    }
                    else
                    {
                        retVal = Double.MinValue;
                    } 
                }
                
            }
            catch
            {
                retVal = Double.MinValue;
            }
            return retVal;
        }

        /// <summary>
        /// Reverses the byte order on little-endian hosts. For example, 01 02 becomes 02 01, which
        /// BitConverter.ToInt16 reads as 258. Big-endian hosts get the input back unchanged.
        /// </summary>
        private byte[] changeBytesToNetworkOrder(byte[] byteArray)
        {
            byte[] returnArray = byteArray;
            if (BitConverter.IsLittleEndian)
                returnArray = byteArray.Reverse().ToArray(); //this is legal c#
            return returnArray;

        }

    }
}
