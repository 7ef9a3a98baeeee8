/*
 * Exception type that adds nothing to Exception except its own name.
 */
namespace PrintServer.IPP.Exceptions;

public class UnknownTypeException(string message) : Exception(message);
