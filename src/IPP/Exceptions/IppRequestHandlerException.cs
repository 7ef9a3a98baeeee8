/*
 * Plain exception carrying only a message, adding nothing beyond Exception.
 */
namespace PrintServer.IPP.Exceptions;

public class IppRequestHandlerException(string message) : Exception(message);
