/*
 * Defines the library's exceptions: a base EWFException and segment-file errors carrying a file
 * name. It also defines I/O errors carrying a numeric code, verification, checksum and parse
 * errors, and a separate EWFDataError. The address constructors build one message shape: address
 * 4096, length 512 and message "bad" give "EWFException at [4096; 512]. Message=bad".
 */
using System;

namespace EWFLib.Exceptions
{
    public class EWFException : Exception
    {
        public EWFException()
        {
        }

        public EWFException(string message)
        : base(message)
        {
        }

        public EWFException(string message, Exception inner)
        : base(message, inner)
        {
        }

        public EWFException(ulong address, uint length, string message) 
            : this("EWFException at [" + address + "; " + length + "]. Message=" + message)
        {
        }
    }

    public class EWFSegmentFileException : EWFException
    {
        public readonly string FileName;

        /// <summary>
        /// Only sets FileName; the message stays the default from the parameterless base
        /// constructor.
        /// </summary>
        protected EWFSegmentFileException(string fileName)
        {
            FileName = fileName;
        }
    }

    public class EWFSegmentsUnsupportedException : EWFSegmentFileException
    {
        /// <summary>
        /// Carries an empty FileName.
        /// </summary>
        internal EWFSegmentsUnsupportedException()
            : base("")
        {
        }
    }
    
    public class EWFSegmentNotFoundException : EWFSegmentFileException
    {
        internal EWFSegmentNotFoundException(string filename)
            : base(filename)
        {
        }
    }

    public class EWFIoException : EWFException
    {
        public EWFIoException()
        {
        }

        /// <summary>
        /// The defaults allow passing only a message or only a code; the parameterless constructor
        /// above leaves Code at 0 too.
        /// </summary>
        public EWFIoException(string message = "", int code = 0)
            : base(message)
        {
            Code = code;
        }
        
        /// <summary>
        /// The code is prefixed to the message, so code 5 with message "x" ends in "Message=5 x".
        /// </summary>
        public EWFIoException(ulong address, uint length, int code, string message = "") 
            : base(address, length, code + " " + message)
        {
            Code = code;
        }
        
        /// <summary>
        /// The zlib result is stored in Code as its integer value.
        /// </summary>
        public EWFIoException(ulong address, uint length, ZlibResult zlibResult, string message = "") 
            : this(address, length, (int)zlibResult, message)
        {
        }
        
        /// <summary>
        /// Keeps the IOException's message and uses its HResult as Code; the exception itself is
        /// not attached as inner.
        /// </summary>
        public EWFIoException(System.IO.IOException e) : this(e.Message, e.HResult)
        {
        }
        
        public int Code { get; }
        /// <summary>
        /// True only when Code equals 0x70.
        /// </summary>
        public bool IsOutOfSpace => Code == 0x70;
    }

    public class EWFVerificationException : EWFException
    {
        public EWFVerificationException()
        {
        }

        public EWFVerificationException(string message)
            : base(message)
        {
        }

        public EWFVerificationException(ulong address, uint length, string message) 
            : this("EWFException at [" + address + "; " + length + "]. Message=" + message)
        {
        }
    }

    public class EWFChecksumException : EWFException
    {
        public EWFChecksumException()
        {
        }

        public EWFChecksumException(string message)
            : base(message)
        {
        }

        public EWFChecksumException(ulong address, uint length, string message) 
            : this("EWFException at [" + address + "; " + length + "]. Message=" + message)
        {
        }
    }

    public class EWFParseException : EWFException
    {
        public EWFParseException()
        {
        }

        public EWFParseException(string message)
            : base(message)
        {
        }

        public EWFParseException(ulong address, uint length, string message) 
            : this("EWFException at [" + address + "; " + length + "]. Message=" + message)
        {
        }
    }

    public class EWFXWaysEncrypted : EWFParseException
    {
        
    }
    
    public class EWFXWaysUnknown : EWFException
    {
        
    }
    
    /// <summary>
    /// Derives from Exception rather than EWFException, so a handler for EWFException does not
    /// catch it; its address form takes a ulong length and has a form without length.
    /// </summary>
    public class EWFDataError : Exception
    {
        public EWFDataError(string message) 
            : base(message)
        {
        }

        public EWFDataError(ulong address, ulong length, string message)
            : this("EWFException at [" + address + "; " + length + "]. Message=" + message)
        {
        }

        public EWFDataError(ulong address, string message)
            : this("EWFException at [" + address + "]. Message=" + message)
        {
        }
    }
}
