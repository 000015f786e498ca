/*
 * Exception that carries an HTTP status code for callers to report, defaulting to 500 Internal
 * Server Error when none is given.
 */
using System;
using System.Net;

namespace zenmerio.rdr.common
{
    public class RDRException : Exception
    {
        public HttpStatusCode HttpStatusCode { get; private set; }

        public RDRException(string msg) : base(msg)
        {
            HttpStatusCode = HttpStatusCode.InternalServerError;
        }

        public RDRException(string msg, HttpStatusCode httpStatusCode) : base(msg)
        {
            HttpStatusCode = httpStatusCode;
        }
    }
}
