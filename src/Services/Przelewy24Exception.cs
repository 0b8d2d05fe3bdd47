using System;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Services;

public class Przelewy24Exception(string message, Exception inner) : Exception(message, inner)
{
    public Przelewy24Exception(int status, string message) : this(message, null)
    {
        Status = status;
    }

    public Przelewy24Exception(int status, string message, int? code, string rawBody) : this(status, message)
    {
        Code = code;
        RawBody = rawBody;
    }

    /// <summary>
    /// HTTP status of the failed call; 0 where no HTTP status exists.
    /// </summary>
    public int Status { get; }

    /// <summary>Przelewy24 error code, if any; otherwise null.</summary>
    public int? Code { get; }

    /// <summary>Raw response body.</summary>
    public string RawBody { get; }

    /// <summary>401 or 403.</summary>
    public bool IsUnauthorized => Status is 401 or 403;

    /// <summary>404: not found.</summary>
    public bool IsNotFound => Status == 404;

    /// <summary>400: validation failed.</summary>
    public bool IsValidation => Status == 400;

    /// <summary>409: conflict.</summary>
    public bool IsConflict => Status == 409;

    /// <summary>
    /// No HTTP status (0) or a server error (500 and above).
    /// </summary>
    public bool IsTransport => Status == 0 || Status >= 500;
}
