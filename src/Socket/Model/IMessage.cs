/*
 * A socket message that names its Channel and has a text form.
 */
namespace PrintServer.Socket.Model
{

  public interface IMessage
  {

    string Channel { get; set; }

    string ToString();
  }
}
