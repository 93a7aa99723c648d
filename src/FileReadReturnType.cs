/*
 * Chooses whether a file read yields a byte array or a string, stored as a 32-bit integer.
 */
using System;

public enum FileReadReturnType : Int32
{
    ByteArray,
    String,
}
