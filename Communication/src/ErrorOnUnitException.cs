namespace Communication;

using System;

public class ErrorOnUnitException : Exception
{
    protected ErrorOnUnitException()
    {
    }

    public ErrorOnUnitException(string message) : base(message)
    {
    }
}
