/*
 * Message-only exception with no extra data beyond the base Exception.
 */
namespace PrintServer.IPP.Exceptions;

public class IppValidateException(string message) : Exception(message);
