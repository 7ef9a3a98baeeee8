/*
 * Entry point that takes a whole ASP.NET Core HttpContext and handles it asynchronously.
 */
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;

namespace PrintServer.IPP
{

  public interface IIppRequestHandler
  {

    Task Handle(HttpContext request);
  }
}
