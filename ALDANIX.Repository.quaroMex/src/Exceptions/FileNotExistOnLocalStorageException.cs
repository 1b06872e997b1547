/*
 * Exception type whose three constructors only pass an optional message and inner exception to the
 * base Exception.
 */
using System;

namespace ALDANIX.Repository.quaroMex.Exceptions;

public class FileNotExistOnLocalStorageException : Exception
{
    public FileNotExistOnLocalStorageException() { }

    public FileNotExistOnLocalStorageException(string message)
        : base(message) { }

    public FileNotExistOnLocalStorageException(string message, Exception innerException)
        : base(message, innerException) { }
}
