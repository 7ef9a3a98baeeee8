/*
 * Exception holding just a message, with no added properties or behavior.
 */
namespace PrintServer.IPP.Exceptions;

public class UnknownAttributeGroupException(string message) : Exception(message);
