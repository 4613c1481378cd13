#!/usr/bin/python3
"""Stand-in for the Modbus device that AltaDex and the TelvaDex.ModbusRTU library talk to.

It is not the device: a plain Modbus slave (unit 1) on Debian's pymodbus, whose registers are
memory that reads return and writes change (functions 1 to 6 and 16). Only registers 0-3
start with text, the identity that AltaDex shows: hardware, firmware and serial number.

  device.py rtu|ascii LINK   serial, on one end of a socat pseudo-terminal pair whose other end
                             is linked at LINK (the port name the program opens)
  device.py tcp PORT         Modbus TCP on 127.0.0.1:PORT

Run it with /usr/bin/python3; it stops, with its socat, on SIGTERM or SIGINT.
"""
import os
import signal
import subprocess
import sys
import time

from pymodbus.datastore import ModbusSequentialDataBlock, ModbusServerContext, ModbusSlaveContext
from pymodbus.server import StartSerialServer, StartTcpServer
from pymodbus.transaction import ModbusAsciiFramer, ModbusRtuFramer

IDENTITY = "H2" + "F5" + "A123"


def context():
    registers = [0] * 1000
    for i in range(0, len(IDENTITY), 2):
        registers[i // 2] = ord(IDENTITY[i]) << 8 | ord(IDENTITY[i + 1])
    memory = ModbusSequentialDataBlock(0, registers)
    inputs = ModbusSequentialDataBlock(0, [0] * 1000)
    coils = ModbusSequentialDataBlock(0, [0] * 1000)
    store = ModbusSlaveContext(hr=memory, ir=memory, di=inputs, co=coils, zero_mode=True)
    return ModbusServerContext(slaves={1: store}, single=False)


def main():
    mode, where = sys.argv[1], sys.argv[2]
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    if mode == "tcp":
        StartTcpServer(context=context(), address=("127.0.0.1", int(where)))
        return
    own_end = os.path.abspath(where) + ".device"
    socat = subprocess.Popen(["socat", "pty,raw,echo=0,link=" + own_end,
                              "pty,raw,echo=0,link=" + os.path.abspath(where)])
    try:
        while not (os.path.exists(own_end) and os.path.exists(where)):
            time.sleep(0.05)
        framer = ModbusAsciiFramer if mode == "ascii" else ModbusRtuFramer
        StartSerialServer(context=context(), framer=framer, port=own_end, baudrate=9600)
    finally:
        socat.terminate()


if __name__ == "__main__":
    main()
