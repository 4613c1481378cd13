/*
 * Exception subclass that only passes a message to the base constructor.
 */
using System;

namespace TelvaDex.ModbusRTU
{
    public class ArrayMustBeEven : Exception
    {
        public ArrayMustBeEven(String message)
            : base(message)
        {

        }
    }
}
